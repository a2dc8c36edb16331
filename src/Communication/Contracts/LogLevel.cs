namespace EvvoTra.Communication.Contracts;

/// <summary>
/// Log severity.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Numbers are set explicitly so stored or transmitted values keep their meaning if members are
    /// reordered.
    /// </summary>
    Info = 0,
    Success = 1,
    Warning = 2,
    Error = 3,
    Action = 4,
}
