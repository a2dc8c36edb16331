/*
 * Binds the native libfido2 C API for .NET and tells the runtime where to find that library on
 * each platform. The static constructor registers a resolver before any binding runs, and the
 * resolver tries a list of file names for the current operating system. Each binding uses
 * source-generated marshalling: strings go out as UTF-8, and C bools come back as one byte. Native
 * objects come in new/free pairs, and every pointer and length getter returns memory owned by its
 * parent object, so callers copy the data out before freeing that object.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace EvvoTra.Authenticators.Interop;

static partial class NativeMethods
{
    const string Lib = "fido2";
    static NativeMethods()
    {
        // A type with an explicit static constructor runs it before its first static method call,
        // so the resolver is in place before any fido_ binding loads. The runtime allows only one
        // resolver per assembly and throws if a second is registered, so no other code in this
        // assembly may set one.
        NativeLibrary.SetDllImportResolver(typeof(NativeMethods).Assembly, Resolve);
    }

    static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        // Returning IntPtr.Zero hands the load back to the runtime's default probing. That is also
        // the path on Windows, where Candidates yields nothing.
        if (name != Lib) return IntPtr.Zero;
        // Candidates is a lazy iterator, so the loop stops at the first name that loads and the
        // remaining paths are never tried.
        foreach (var candidate in Candidates())
        {
            if (NativeLibrary.TryLoad(candidate, out var handle)) return handle;
        }

        return IntPtr.Zero;
    }

    static IEnumerable<string> Candidates()
    {
        if (OperatingSystem.IsLinux())
        {
            // The versioned soname comes first because the unversioned libfido2.so link is often
            // installed only with development packages.
            yield return "libfido2.so.1";
            yield return "libfido2.so";
        }
        else if (OperatingSystem.IsMacOS())
        {
            // The bare name goes through the normal dyld search, and the two absolute paths cover
            // the Homebrew prefixes on Apple Silicon and Intel machines.
            yield return "libfido2.dylib";
            yield return "/opt/homebrew/lib/libfido2.dylib";
            yield return "/usr/local/lib/libfido2.dylib";
        }
    }
    /// <summary>
    /// libfido2 expects this call before any other function in the library.
    /// </summary>
    [LibraryImport(Lib)] internal static partial void fido_init(int flags);
    /// <summary>
    /// Returns a pointer to a static message string, which is read but never freed.
    /// </summary>
    [LibraryImport(Lib)] internal static partial IntPtr fido_strerr(int n);
    /// <summary>
    /// Allocates room for n device entries, and fido_dev_info_free must later receive the same n.
    /// </summary>
    [LibraryImport(Lib)] internal static partial IntPtr fido_dev_info_new(UIntPtr n);

    /// <summary>
    /// The handle goes by reference because the native free takes a pointer to the pointer and
    /// clears it.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "fido_dev_info_free")] internal static partial void fido_dev_info_free(ref IntPtr devlist, UIntPtr n);
    /// <summary>
    /// Fills at most ilen entries and reports the number of devices actually found through olen.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "fido_dev_info_manifest")] internal static partial int fido_dev_info_manifest(IntPtr devlist, UIntPtr ilen, out UIntPtr olen);
    /// <summary>
    /// The entry pointer is borrowed from the list and stays valid only until the list is freed.
    /// </summary>
    [LibraryImport(Lib)] internal static partial IntPtr fido_dev_info_ptr(IntPtr devlist, UIntPtr i);
    [LibraryImport(Lib)] internal static partial IntPtr fido_dev_info_path(IntPtr di);
    [LibraryImport(Lib)] internal static partial IntPtr fido_dev_info_manufacturer_string(IntPtr di);
    [LibraryImport(Lib)] internal static partial IntPtr fido_dev_info_product_string(IntPtr di);
    /// <summary>
    /// The C type is a signed 16-bit integer, so an ID of 0x8000 comes back as -32768 until it is
    /// cast to ushort.
    /// </summary>
    [LibraryImport(Lib)] internal static partial short fido_dev_info_vendor(IntPtr di);
    [LibraryImport(Lib)] internal static partial short fido_dev_info_product(IntPtr di);

    [LibraryImport(Lib, EntryPoint = "fido_dev_new")] internal static partial IntPtr fido_dev_new();
    [LibraryImport(Lib, EntryPoint = "fido_dev_free")] internal static partial void fido_dev_free(ref IntPtr dev);

    /// <summary>
    /// The path comes from fido_dev_info_path, and a return of zero means the device opened.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "fido_dev_open", StringMarshalling = StringMarshalling.Utf8)] internal static partial int fido_dev_open(IntPtr dev, string path);
    [LibraryImport(Lib) ] internal static partial int fido_dev_close(IntPtr dev);
    /// <summary>
    /// U1 matches the one-byte C bool, so the marshaller reads only that byte of the return
    /// register.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "fido_dev_is_fido2")] [return: MarshalAs(UnmanagedType.U1)] internal static partial bool fido_dev_is_fido2(IntPtr dev);
    [LibraryImport(Lib, EntryPoint = "fido_dev_has_pin")] [return: MarshalAs(UnmanagedType.U1)] internal static partial bool fido_dev_has_pin(IntPtr dev);
    [LibraryImport(Lib, EntryPoint = "fido_dev_has_uv")] [return: MarshalAs(UnmanagedType.U1)] internal static partial bool fido_dev_has_uv(IntPtr dev);
    [LibraryImport(Lib, EntryPoint = "fido_dev_supports_cred_prot")] [return: MarshalAs(UnmanagedType.U1)] internal static partial bool fido_dev_supports_cred_prot(IntPtr dev);
    [LibraryImport(Lib, EntryPoint = "fido_dev_supports_credman")] [return: MarshalAs(UnmanagedType.U1)] internal static partial bool fido_dev_supports_credman(IntPtr dev);
    [LibraryImport(Lib, EntryPoint = "fido_dev_supports_permissions")] [return: MarshalAs(UnmanagedType.U1)] internal static partial bool fido_dev_supports_permissions(IntPtr dev);
    /// <summary>
    /// A null oldPin sets a first PIN, and a non-null oldPin changes an existing one.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "fido_dev_set_pin", StringMarshalling = StringMarshalling.Utf8)] internal static partial int fido_dev_set_pin(IntPtr dev, string pin, string? oldPin);
    [LibraryImport(Lib, EntryPoint = "fido_dev_get_retry_count")] internal static partial int fido_dev_get_retry_count(IntPtr dev, out int retries);
    [LibraryImport(Lib, EntryPoint = "fido_dev_force_pin_change", StringMarshalling = StringMarshalling.Utf8)] internal static partial int fido_dev_force_pin_change(IntPtr dev, string pin);
    [LibraryImport(Lib)] internal static partial int fido_dev_reset(IntPtr dev);
    /// <summary>
    /// Aborts a request that is still pending on the device, such as one waiting for a touch.
    /// </summary>
    [LibraryImport(Lib)] internal static partial int fido_dev_cancel(IntPtr dev);

    [LibraryImport(Lib, EntryPoint = "fido_cbor_info_new")] internal static partial IntPtr fido_cbor_info_new();
    [LibraryImport(Lib, EntryPoint = "fido_cbor_info_free")] internal static partial void fido_cbor_info_free(ref IntPtr ci);
    /// <summary>
    /// Fills ci with the authenticator's getInfo response, so every fido_cbor_info getter below
    /// reads data that this call stored.
    /// </summary>
    [LibraryImport(Lib)] internal static partial int fido_dev_get_cbor_info(IntPtr dev, IntPtr ci);
    /// <summary>
    /// Points to an array of C string pointers with versions_len entries, read one IntPtr at a
    /// time.
    /// </summary>
    [LibraryImport(Lib)] internal static partial IntPtr fido_cbor_info_versions_ptr(IntPtr ci);
    [LibraryImport(Lib)] internal static partial UIntPtr fido_cbor_info_versions_len(IntPtr ci);
    [LibraryImport(Lib)] internal static partial IntPtr fido_cbor_info_extensions_ptr(IntPtr ci);
    [LibraryImport(Lib)] internal static partial UIntPtr fido_cbor_info_extensions_len(IntPtr ci);
    /// <summary>
    /// The name pointer is an array of C strings and the value pointer is a parallel array of
    /// one-byte bools, and both share options_len.
    /// </summary>
    [LibraryImport(Lib)] internal static partial IntPtr fido_cbor_info_options_name_ptr(IntPtr ci);
    [LibraryImport(Lib)] internal static partial IntPtr fido_cbor_info_options_value_ptr(IntPtr ci);
    [LibraryImport(Lib)] internal static partial UIntPtr fido_cbor_info_options_len(IntPtr ci);
    [LibraryImport(Lib, EntryPoint = "fido_cbor_info_new_pin_required")] [return: MarshalAs(UnmanagedType.U1)] internal static partial bool fido_cbor_info_new_pin_required(IntPtr ci);
    [LibraryImport(Lib)] internal static partial ulong fido_cbor_info_minpinlen(IntPtr ci);
    [LibraryImport(Lib)] internal static partial ulong fido_cbor_info_fwversion(IntPtr ci);
    [LibraryImport(Lib)] internal static partial long fido_cbor_info_rk_remaining(IntPtr ci); // -1 if unknown
    [LibraryImport(Lib)] internal static partial IntPtr fido_cbor_info_transports_ptr(IntPtr ci);
    [LibraryImport(Lib)] internal static partial UIntPtr fido_cbor_info_transports_len(IntPtr ci);

    [LibraryImport(Lib)] internal static partial IntPtr fido_cbor_info_aaguid_ptr(IntPtr ci);
    [LibraryImport(Lib)] internal static partial UIntPtr fido_cbor_info_aaguid_len(IntPtr ci);

    [LibraryImport(Lib, EntryPoint = "fido_cred_new")] internal static partial IntPtr fido_cred_new();
    [LibraryImport(Lib, EntryPoint = "fido_cred_free")] internal static partial void fido_cred_free(ref IntPtr cred);
    /// <summary>
    /// Takes a COSE algorithm identifier, such as -7 for ES256.
    /// </summary>
    [LibraryImport(Lib)] internal static partial int fido_cred_set_type(IntPtr cred, int coseAlg);
    /// <summary>
    /// libfido2 hashes these bytes with SHA-256 to form the clientDataHash, and len must equal
    /// data.Length.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "fido_cred_set_clientdata")] internal static partial int fido_cred_set_clientdata(IntPtr cred, byte[] data, UIntPtr len);
    [LibraryImport(Lib, EntryPoint = "fido_cred_set_rp", StringMarshalling = StringMarshalling.Utf8)] internal static partial int fido_cred_set_rp(IntPtr cred, string id, string name);
    [LibraryImport(Lib)] internal static partial int fido_cred_set_rk(IntPtr cred, FidoOption rk);
    [LibraryImport(Lib, EntryPoint = "fido_cred_set_user", StringMarshalling = StringMarshalling.Utf8)] internal static partial int fido_cred_set_user(IntPtr cred, byte[] userId, UIntPtr userIdLen, string name, string displayName, string? icon);
    [LibraryImport(Lib)] internal static partial int fido_cred_set_uv(IntPtr cred, FidoOption uv);
    /// <summary>
    /// A null pin makes the request without a PIN, and the call blocks while the authenticator
    /// waits for user presence.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "fido_dev_make_cred", StringMarshalling = StringMarshalling.Utf8)] internal static partial int fido_dev_make_cred(IntPtr dev, IntPtr cred, string? pin);
    [LibraryImport(Lib)] internal static partial int fido_cred_verify(IntPtr cred);
    /// <summary>
    /// Checks a self-attestation signature using the credential's own public key instead of a
    /// certificate.
    /// </summary>
    [LibraryImport(Lib)] internal static partial int fido_cred_verify_self(IntPtr cred);
    /// <summary>
    /// Each ptr/len pair points into memory owned by cred, so the bytes are copied out before
    /// fido_cred_free.
    /// </summary>
    [LibraryImport(Lib)] internal static partial IntPtr fido_cred_id_ptr(IntPtr cred);
    [LibraryImport(Lib)] internal static partial UIntPtr fido_cred_id_len(IntPtr cred);
    [LibraryImport(Lib)] internal static partial IntPtr fido_cred_pubkey_ptr(IntPtr cred);
    [LibraryImport(Lib)] internal static partial UIntPtr fido_cred_pubkey_len(IntPtr cred);
    /// <summary>
    /// Returns the authenticator data without its CBOR byte-string wrapper, which lets the
    /// attestation encoder wrap it exactly once.
    /// </summary>
    [LibraryImport(Lib)] internal static partial IntPtr fido_cred_authdata_raw_ptr(IntPtr cred);
    [LibraryImport(Lib)] internal static partial UIntPtr fido_cred_authdata_raw_len(IntPtr cred);
    [LibraryImport(Lib)] internal static partial IntPtr fido_cred_sig_ptr(IntPtr cred);
    [LibraryImport(Lib)] internal static partial UIntPtr fido_cred_sig_len(IntPtr cred);
    /// <summary>
    /// The length is zero when the statement carries no certificate, and the attestation encoder
    /// checks for that case.
    /// </summary>
    [LibraryImport(Lib)] internal static partial IntPtr fido_cred_x5c_ptr(IntPtr cred);
    [LibraryImport(Lib)] internal static partial UIntPtr fido_cred_x5c_len(IntPtr cred);
    [LibraryImport(Lib)] internal static partial IntPtr fido_cred_aaguid_ptr(IntPtr cred);
    [LibraryImport(Lib)] internal static partial UIntPtr fido_cred_aaguid_len(IntPtr cred);
    /// <summary>
    /// Returns the format string as a C string, which the attestation encoder uses to pick its
    /// statement layout.
    /// </summary>
    [LibraryImport(Lib)] internal static partial IntPtr fido_cred_fmt(IntPtr cred);
    [LibraryImport(Lib)] internal static partial int fido_cred_prot(IntPtr cred);               // FIDO_CRED_PROT_*
} // class NativeMethods
