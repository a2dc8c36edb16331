namespace EvvoTra.Communication;

/// <summary>
/// Result of accepting a pairing code: everything the tool needs to join the
/// session, parsed from the single string the UI displays.
/// </summary>
/// <param name="Server">e.g. company.example.</param>
/// <param name="Code">e.g. ABCD2345.</param>
public sealed record PairingConnectionInfo(string Server, string Code)
{
    /// <summary>
    /// Canonical form shown in UI and accepted by TryParse. The leading part is
    /// the server address, the trailing part is the code: there is no 'code/'
    /// or 'url:' prefix to remember.
    /// </summary>
    public const string Example = "company.example/ABCD2345";

    /// <returns>True for a non-empty address on both sides of the last separator,
    /// with an optional scheme and trailing slashes.</returns>
    public static bool TryParse(string? value, out PairingConnectionInfo? pairing)
    {
        // Cleared first so every false return leaves the out value null.
        pairing = null;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        string rest = value!.Trim();

        int scheme = rest.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
            rest = rest[(scheme + "://".Length)..];
        rest = rest.TrimEnd('/');

        // The last separator splits address from code, so a slash, or several, inside
        // the address itself (https://host/path/CODE) still parses.
        int separator = rest.LastIndexOf('/');
        // A separator at index zero means an empty address, and one at the end means an empty
        // code; both fail. With no slash at all, LastIndexOf gives -1, which is also caught here.
        if (separator <= 0 || separator == rest.Length - 1)
            return false;

        // Trimmed again because spaces around the slash, as in "host / CODE", survive the outer
        // Trim.
        string server = rest[..separator].Trim();
        string code = rest[(separator + 1)..].Trim();
        if (server.Length == 0 || code.Length == 0)
            return false;

        pairing = new PairingConnectionInfo(server, code);
        return true;
    }

    /// <summary>
    /// Round-trips through TryParse, giving the address without its scheme and the code after one
    /// slash.
    /// </summary>
    public override string ToString() => $"{Server}/{Code}";
}
