namespace EvvoTra.Communication.Contracts;

/// <summary>A log message pushed to this client.</summary>
public sealed class LogEntry
{
    /// <summary>Severity of the message.</summary>
    public LogLevel Level { get; set; }

    /// <summary>The rendered message to display on the receiving end.</summary>
    public string? Message { get; set; }
}
