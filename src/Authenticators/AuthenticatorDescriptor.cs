namespace EvvoTra.Authenticators;

/// <summary>
/// An authenticator that was detected on the machine, before it has been opened and interrogated.
/// </summary>
public sealed record AuthenticatorDescriptor(
    string Path,
    string Manufacturer,
    string Product,
    ushort VendorId,
    ushort ProductId)
{
    /// <summary>A name consumers can show directly, e.g. "Valvavan Key 4 FIDO2".</summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Product) ? Manufacturer.Trim() : Product.Trim();

    /// <summary>Every listed device is reported as a USB authenticator.</summary>
    public string Transport => "usb";

    /// <summary>
    /// Ids print as four lowercase hex digits, e.g. 0x1050:0x0407.
    /// </summary>
    public override string ToString() =>
        $"{Product} ({Manufacturer}) 0x{VendorId:x4}:0x{ProductId:x4} [{Path}]";
}
