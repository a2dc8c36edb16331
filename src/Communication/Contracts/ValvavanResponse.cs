using System.Text.Json.Serialization;

namespace EvvoTra.Communication.Contracts;

/// <summary>Error surface shared by every hub Response. Orca branches on the code.</summary>
public class ValvavanErrorResponse
{
    /// <summary>Machine-readable code Orca branches on.</summary>
    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; set; }

    /// <summary>Human-readable description.</summary>
    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// A Response carrying a typed payload. Succeeded is true iff no error occurred; Data is null on failure.
/// </summary>
public class ValvavanResponse<T> : ValvavanErrorResponse
{
    /// <summary>True when the operation succeeded. Defaults to false.</summary>
    [JsonPropertyName("succeeded")]
    public bool Succeeded { get; set; }

    /// <summary>The result of a successful operation; null when Succeeded is false.</summary>
    [JsonPropertyName("data")]
    public T? Data { get; set; }

    /// <summary>Builds a successful response carrying the provided data.</summary>
    /// <param name="data">The payload to surface; null only for operations that return no value.</param>
    /// <returns>A response with Succeeded set to true and no error fields populated.</returns>
    public static ValvavanResponse<T> Success(T? data)
    {
        // The error fields stay null, so callers should check Succeeded rather than ErrorCode.
        return new ValvavanResponse<T>
        {
            Succeeded = true,
            Data = data,
        };
    }

    /// <summary>Builds an error response that carries no Data payload.</summary>
    /// <param name="errorCode">Machine-readable code surfaced as ErrorCode.</param>
    /// <param name="errorMessage">Optional human-readable description.</param>
    /// <returns>A response with Succeeded set to false and the supplied error fields populated.</returns>
    public static ValvavanResponse<T> Error(string errorCode, string? errorMessage)
    {
        // Succeeded keeps its default of false and Data stays at default(T), so for value types
        // Data reads as the type's default instead of null on failure.
        return new ValvavanResponse<T>
        {
            ErrorCode = errorCode,
            ErrorMessage = errorMessage,
        };
    }
}
