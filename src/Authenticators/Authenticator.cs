/*
 * Wraps one native libfido2 device handle and the static calls that find and open devices. List
 * and Open call Initialize first, so library setup happens before any native call. Each native
 * object the code allocates is freed in a finally block. These are the device-info array, the CBOR
 * info and the credential, and their contents are copied into managed arrays and strings first.
 * Instance operations check the open state, call the library and turn any nonzero return into an
 * AuthenticatorException through Check. Cancel and Dispose share one lock so a cancel never
 * touches a handle that Dispose is freeing.
 */
using System.Runtime.InteropServices;
using EvvoTra.Authenticators.Interop;

namespace EvvoTra.Authenticators;

/// <summary>
/// A connection to one FIDO authenticator. Disposing it closes and frees the native device.
/// </summary>
public sealed class Authenticator : IDisposable
{
    /// <summary>
    /// Capacity of the device-info array, so at most 16 devices are reported per List call; the
    /// same count is passed to allocation, manifest and free.
    /// </summary>
    private const int MaxDevices = 16;
    /// <summary>
    /// Compared case-insensitively in List, where a device with this path is skipped.
    /// </summary>
    private const string WindowsHelloPath = "windows://hello";

    /// <summary>
    /// Set only after fido_init has run, so later List and Open calls skip initialization.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// Native device handle owned by this object; Dispose frees it and sets it to zero, which makes
    /// a second Dispose return early.
    /// </summary>
    private nint _dev;
    /// <summary>
    /// True from construction until Dispose closes the device; ThrowIfClosed and Cancel both test
    /// it.
    /// </summary>
    private bool _open;

    // Serializes Cancel and Dispose, which may be called from another thread.
    private readonly object _handleLock = new();

    /// <summary>
    /// Only Open calls this, after fido_dev_open succeeded, so every new instance starts open and
    /// owns a live handle.
    /// </summary>
    private Authenticator(nint dev, string path)
    {
        _dev = dev;
        _open = true;
        Path = path;
    }

    public string Path { get; }

    /// <summary>Lists CTAP authenticators that are currently attached to this machine.</summary>
    public static unsafe IReadOnlyList<AuthenticatorDescriptor> List()
    {
        Initialize();

        // A zero return means allocation failed; nothing has been allocated yet, so it throws
        // without cleanup.
        var devices = NativeMethods.fido_dev_info_new(MaxDevices);
        if (devices == nint.Zero)
        {
            throw new AuthenticatorException(FidoErrorCodes.Internal, nameof(NativeMethods.fido_dev_info_new));
        }

        try
        {
            // Fills up to MaxDevices entries and reports through found how many were filled; the
            // loop below reads only that many.
            AuthenticatorException.Check(
                NativeMethods.fido_dev_info_manifest(devices, MaxDevices, out var found),
                nameof(NativeMethods.fido_dev_info_manifest));

            var result = new List<AuthenticatorDescriptor>((int)found);
            for (nuint i = 0; i < found; i++)
            {
                // An entry with no info pointer is skipped rather than failing the whole listing.
                var ptr = NativeMethods.fido_dev_info_ptr(devices, i);
                if (ptr == nint.Zero)
                {
                    continue;
                }

                // Str maps a null pointer to an empty string, so an entry without a path is
                // dropped by the length test.
                var path = Str(NativeMethods.fido_dev_info_path(ptr));
                if (path.Length == 0 ||
                    path.Equals(WindowsHelloPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Windows Hello is not a device that can be opened here.
                    continue;
                }

                // Vendor and product IDs are cast to ushort, keeping only the low 16 bits.
                result.Add(new AuthenticatorDescriptor(
                    path,
                    Str(NativeMethods.fido_dev_info_manufacturer_string(ptr)),
                    Str(NativeMethods.fido_dev_info_product_string(ptr)),
                    (ushort)NativeMethods.fido_dev_info_vendor(ptr),
                    (ushort)NativeMethods.fido_dev_info_product(ptr)));
            }

            return result;
        }
        finally
        {
            // Runs on success and on any exception, freeing the array with the same count it was
            // allocated with.
            NativeMethods.fido_dev_info_free(ref devices, MaxDevices);
        }
    }

    /// <summary>
    /// Allocates a handle and opens the device at path; the caller owns the result and must Dispose
    /// it.
    /// </summary>
    public static Authenticator Open(string path)
    {
        Initialize();

        var dev = NativeMethods.fido_dev_new();
        if (dev == nint.Zero)
        {
            throw new AuthenticatorException(FidoErrorCodes.Internal, nameof(NativeMethods.fido_dev_new));
        }

        var error = NativeMethods.fido_dev_open(dev, path);
        if (error != 0)
        {
            // The handle is freed before throwing, because no Authenticator exists yet to free it
            // later.
            NativeMethods.fido_dev_free(ref dev);
            throw new AuthenticatorException(error, $"fido_dev_open({path})");
        }

        return new Authenticator(dev, path);
    }

    public unsafe AuthenticatorInfo GetInfo()
    {
        // After Dispose this throws ObjectDisposedException instead of passing a freed handle to
        // the library.
        ThrowIfClosed();

        var cbor = NativeMethods.fido_cbor_info_new();
        if (cbor == nint.Zero)
        {
            throw new AuthenticatorException(FidoErrorCodes.Internal, nameof(NativeMethods.fido_cbor_info_new));
        }

        try
        {
            // Sends getInfo to the device and fills cbor; every later cbor accessor reads from
            // this reply.
            AuthenticatorException.Check(
                NativeMethods.fido_dev_get_cbor_info(_dev, cbor),
                nameof(NativeMethods.fido_dev_get_cbor_info));

            // Read once and used both for HasPin and to decide whether PinRetries is queried.
            var pinPresence = NativeMethods.fido_dev_has_pin(_dev);

            var options = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Options come as two parallel native arrays of equal length: an array of UTF-8 string
            // pointers and one byte per value.
            var optionsLen = NativeMethods.fido_cbor_info_options_len(cbor);
            var names = NativeMethods.fido_cbor_info_options_name_ptr(cbor);
            var values = NativeMethods.fido_cbor_info_options_value_ptr(cbor);
            for (nuint i = 0; i < optionsLen; i++)
            {
                // Element i of the name array is at i times the pointer size; on a 64-bit process,
                // i = 2 reads offset 16.
                var name = Str(Marshal.ReadIntPtr(names, (int)i * nint.Size));
                // Names that come back empty are dropped; a repeated name keeps the value read
                // last.
                if (name.Length > 0)
                {
                    // Values are one byte each, so the offset is i itself, and any nonzero byte
                    // counts as true.
                    options[name] = Marshal.ReadByte(values, (int)i) != 0;
                }
            }

            // Count turns a negative resident-key count into null. PinRetries stays null without a
            // PIN. A failing retry query throws out of GetInfo after cbor is freed.
            return new AuthenticatorInfo
            {
                Versions = StrArray(NativeMethods.fido_cbor_info_versions_ptr(cbor), NativeMethods.fido_cbor_info_versions_len(cbor)),
                Extensions = StrArray(NativeMethods.fido_cbor_info_extensions_ptr(cbor), NativeMethods.fido_cbor_info_extensions_len(cbor)),
                Options = options,
                Transports = StrArray(NativeMethods.fido_cbor_info_transports_ptr(cbor), NativeMethods.fido_cbor_info_transports_len(cbor)),
                Aaguid = Bytes(NativeMethods.fido_cbor_info_aaguid_ptr(cbor), NativeMethods.fido_cbor_info_aaguid_len(cbor)),
                FirmwareVersion = NativeMethods.fido_cbor_info_fwversion(cbor),
                RemainingResidentKeys = Count(NativeMethods.fido_cbor_info_rk_remaining(cbor)),
                IsFido2 = NativeMethods.fido_dev_is_fido2(_dev),
                HasPin = pinPresence,
                SupportsCredentialManagement = NativeMethods.fido_dev_supports_credman(_dev),
                SupportsCredProtect = NativeMethods.fido_dev_supports_cred_prot(_dev),
                SupportsPermissions = NativeMethods.fido_dev_supports_permissions(_dev),
                HasBuiltInUv = NativeMethods.fido_dev_has_uv(_dev),
                MinPinLength = (int)NativeMethods.fido_cbor_info_minpinlen(cbor),
                NewPinRequired = NativeMethods.fido_cbor_info_new_pin_required(cbor),
                PinRetries = pinPresence ? GetPinRetryCount() : null,
            };
        }
        finally
        {
            // Runs only after every field was copied into managed memory, so the returned info
            // holds no pointer into cbor.
            NativeMethods.fido_cbor_info_free(ref cbor);
        }
    }

    public int GetPinRetryCount()
    {
        ThrowIfClosed();

        // Asks the device for its PIN retry counter and throws on any nonzero status.
        AuthenticatorException.Check(
            NativeMethods.fido_dev_get_retry_count(_dev, out var retries),
            nameof(NativeMethods.fido_dev_get_retry_count));

        return retries;
    }

    public void SetPin(string newPin, string? currentPin)
    {
        ThrowIfClosed();
        // newPin must be non-empty.
        ArgumentException.ThrowIfNullOrEmpty(newPin);

        // currentPin is null when the key has no PIN yet.
        AuthenticatorException.Check(
            NativeMethods.fido_dev_set_pin(_dev, newPin, currentPin),
            nameof(NativeMethods.fido_dev_set_pin));
    }

    public void ForcePinChange(string pin)
    {
        ThrowIfClosed();
        // The PIN must be non-empty; it is passed unchanged to the library.
        ArgumentException.ThrowIfNullOrEmpty(pin);

        AuthenticatorException.Check(
            NativeMethods.fido_dev_force_pin_change(_dev, pin),
            nameof(NativeMethods.fido_dev_force_pin_change));
    }

    public void Reset()
    {
        ThrowIfClosed();

        // Describe attaches a hint about timing to a NotAllowed failure from this call.
        AuthenticatorException.Check(
            NativeMethods.fido_dev_reset(_dev),
            nameof(NativeMethods.fido_dev_reset));
    }

    /// <summary>
    /// Creates a credential and verifies its attestation unless the format is "none".
    /// </summary>
    public MakeCredentialResult MakeCredential(MakeCredentialRequest request, string? pin)
    {
        ThrowIfClosed();
        ArgumentNullException.ThrowIfNull(request);

        // The credential object is freed in the finally block below whether creation succeeds or
        // throws.
        var cred = NativeMethods.fido_cred_new();
        if (cred == nint.Zero)
        {
            throw new AuthenticatorException(FidoErrorCodes.Internal, nameof(NativeMethods.fido_cred_new));
        }

        try
        {
            // The request caches its serialized client data, so these exact bytes are both handed
            // to the library and returned in the result.
            var clientDataJson = request.ClientDataJson;

            // Each setter is checked on its own, so a failure names the exact step that was
            // rejected.
            AuthenticatorException.Check(
                NativeMethods.fido_cred_set_type(cred, request.CoseAlgorithm), nameof(NativeMethods.fido_cred_set_type));

            AuthenticatorException.Check(
                NativeMethods.fido_cred_set_clientdata(cred, clientDataJson, (nuint)clientDataJson.Length),
                nameof(NativeMethods.fido_cred_set_clientdata));

            AuthenticatorException.Check(
                NativeMethods.fido_cred_set_rp(cred, request.RelyingPartyId, request.RelyingPartyName),
                nameof(NativeMethods.fido_cred_set_rp));

            // UserId is binary, so its length is passed explicitly; no icon is sent.
            AuthenticatorException.Check(
                NativeMethods.fido_cred_set_user(
                    cred, request.UserId, (nuint)request.UserId.Length,
                    request.UserName, request.UserDisplayName, icon: null),
                nameof(NativeMethods.fido_cred_set_user));

            // The boolean ResidentKey becomes FidoOption.True or FidoOption.False.
            AuthenticatorException.Check(
                NativeMethods.fido_cred_set_rk(cred, request.ResidentKey ? FidoOption.True : FidoOption.False),
                nameof(NativeMethods.fido_cred_set_rk));

            AuthenticatorException.Check(
                NativeMethods.fido_cred_set_uv(cred, request.UserVerification),
                nameof(NativeMethods.fido_cred_set_uv));

            // May block waiting for the user; Cancel from another thread is the way to abort it.
            // pin may be null.
            AuthenticatorException.Check(
                NativeMethods.fido_dev_make_cred(_dev, cred, pin),
                nameof(NativeMethods.fido_dev_make_cred));

            // A "none" attestation carries no signature at all to check.
            var format = Str(NativeMethods.fido_cred_fmt(cred));
            // Stays false only on the "none" path, because a failed verification throws before
            // reaching the assignment below.
            var attestationVerified = false;
            if (!format.Equals("none", StringComparison.Ordinal))
            {
                // A failed verification throws, so a returned result with AttestationVerified
                // false always means "none" format. A self attestation has no certificate: its
                // signature is checked with the credential's own key.
                var self = NativeMethods.fido_cred_x5c_len(cred) == 0;
                AuthenticatorException.Check(
                    self ? NativeMethods.fido_cred_verify_self(cred) : NativeMethods.fido_cred_verify(cred),
                    self ? nameof(NativeMethods.fido_cred_verify_self) : nameof(NativeMethods.fido_cred_verify));
                attestationVerified = true;
            }

            // Every byte array is copied out here, before the finally block frees cred.
            return new MakeCredentialResult
            {
                Format = format,
                CredentialId = Bytes(NativeMethods.fido_cred_id_ptr(cred), NativeMethods.fido_cred_id_len(cred)),
                PublicKey = Bytes(NativeMethods.fido_cred_pubkey_ptr(cred), NativeMethods.fido_cred_pubkey_len(cred)),
                AuthenticatorData = Bytes(NativeMethods.fido_cred_authdata_raw_ptr(cred), NativeMethods.fido_cred_authdata_raw_len(cred)),
                Signature = Bytes(NativeMethods.fido_cred_sig_ptr(cred), NativeMethods.fido_cred_sig_len(cred)),
                AttestationCertificate = Bytes(NativeMethods.fido_cred_x5c_ptr(cred), NativeMethods.fido_cred_x5c_len(cred)),
                Aaguid = Bytes(NativeMethods.fido_cred_aaguid_ptr(cred), NativeMethods.fido_cred_aaguid_len(cred)),
                CredProtect = NativeMethods.fido_cred_prot(cred),
                AttestationVerified = attestationVerified,
                ClientDataJson = clientDataJson,
                Request = request,
            };
        }
        finally
        {
            // Frees the credential once the result has been built or an exception has left the try
            // block.
            NativeMethods.fido_cred_free(ref cred);
        }
    }

    /// <summary>
    /// Called by the static entry points before their first native call.
    /// </summary>
    private static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        // Zero leaves the library's debug output off.
        NativeMethods.fido_init(0);
        _initialized = true;
    }

    /// <summary>
    /// Converts a native UTF-8 C string, mapping a null pointer to an empty string.
    /// </summary>
    private static string Str(nint utf8) =>
        Marshal.PtrToStringUTF8(utf8) ?? string.Empty;

    /// <summary>
    /// A negative value becomes null; 5 stays 5 and -1 becomes null.
    /// </summary>
    private static int? Count(long value) => value < 0 ? null : (int)value;

    /// <summary>
    /// Copies len bytes into a new managed array; a null pointer or zero length yields an empty
    /// array.
    /// </summary>
    private static byte[] Bytes(nint ptr, nuint len)
    {
        if (ptr == nint.Zero || len == 0)
        {
            return [];
        }

        var bytes = new byte[(int)len];
        Marshal.Copy(ptr, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Reads len consecutive string pointers and converts each through Str, so null entries become
    /// empty strings.
    /// </summary>
    private static unsafe string[] StrArray(nint array, nuint len)
    {
        if (array == nint.Zero || len == 0)
        {
            return [];
        }

        var result = new string[(int)len];
        for (nuint i = 0; i < len; i++)
        {
            result[i] = Str(Marshal.ReadIntPtr(array, (int)i * nint.Size));
        }

        return result;
    }

    private void ThrowIfClosed() => ObjectDisposedException.ThrowIf(!_open, this);

    /// <summary>
    /// Aborts an operation that is blocked waiting for the user.
    /// </summary>
    public void Cancel()
    {
        // Shares the lock with Dispose, so the handle cannot be closed or freed while
        // fido_dev_cancel uses it.
        lock (_handleLock)
        {
            if (_dev != nint.Zero && _open)
            {
                NativeMethods.fido_dev_cancel(_dev);
            }
        }
    }

    /// <summary>
    /// Closes an open device, then frees the handle; a second call sees a zero handle and returns.
    /// </summary>
    public void Dispose()
    {
        lock (_handleLock)
        {
            if (_dev == nint.Zero)
            {
                return;
            }

            if (_open)
            {
                NativeMethods.fido_dev_close(_dev);
                _open = false;
            }

            NativeMethods.fido_dev_free(ref _dev);
            _dev = nint.Zero;
        }
    }
}
