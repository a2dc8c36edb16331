namespace EvvoTra.Communication.Contracts;

/// <summary>
/// Canonical list of error codes used by the service layer.
/// These must match exactly on every platform.
/// </summary>
public static class ValvavanErrorCode
{
    /// <summary>
    /// Values are sent as strings, so renaming one breaks every peer that compares them.
    /// </summary>
    public const string Unknown = "unknown";
    public const string ProvisioningCodeInvalid = "provisioning_code_invalid";
    public const string ProvisioningTouchTimeout = "provisioning_touch_timeout";
    public const string ProvisioningKeyLocked = "provisioning_key_locked";
    public const string ProvisioningKeyNotPresent = "provisioning_key_not_present";
    public const string ProvisioningClientBusy = "provisioning_client_busy";
    public const string ProvisioningKeyNotSupported = "provisioning_key_not_supported";
}
