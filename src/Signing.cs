/*
 * Decides whether a file carries a valid Authenticode signature by calling wintrust.dll through
 * P/Invoke. It checks the embedded signature first and, only when WinVerifyTrust reports that
 * there is none, looks up the file's SHA-256 hash in the system catalogs and verifies the matching
 * catalog instead. Verify is the entry point: it rejects blank or missing paths, consults a
 * lock-guarded cache keyed by Collector.ClaveCache, and stores whatever the uncached check
 * returns. Both checks go through one helper that makes a VERIFY call and then a CLOSE call to
 * WinVerifyTrust on a marshalled WINTRUST_DATA. Each result carries a three-state verdict, an
 * optional publisher name from the signing certificate and a short status string.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace NorviRia;

/// <summary>
/// Verificación de firma digital Authenticode mediante wintrust.dll.
///
/// Se comprueba primero la firma incrustada y, si el fichero no la lleva, la de catálogo
/// del sistema.
/// </summary>
internal static class Signing
{
    /// <summary>
    /// Signed is true when verified and false when wintrust or the catalog lookup gave a definite
    /// rejection. It is null when no verdict was reached: blank path, missing file, no catalog
    /// context, hash failure or an exception.
    /// </summary>
    public sealed record Result(bool? Signed, string? Publisher, string Status);

    /// <summary>
    /// One shared instance, returned for blank paths and for any exception caught in Verify.
    /// </summary>
    static readonly Result Desconocido = new(null, null, "no_verificado");
    /// <summary>
    /// Keys compare case-insensitively, and every access locks on the dictionary itself. This class
    /// never removes entries.
    /// </summary>
    static readonly Dictionary<string, Result> Cache = new(StringComparer.OrdinalIgnoreCase);

    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Passed for WTD_CHOICE_FILE; only the size and the path are set, so hFile and pgKnownSubject
    /// stay zero.
    /// </summary>
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /// <summary>
    /// Filled in VerificarPorCatalogo with the catalog path, the hex hash tag, the open file
    /// handle, the computed hash buffer and the admin context.
    /// </summary>
    private struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszCatalogFilePath;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszMemberTag;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszMemberFilePath;
        public nint hMemberFile;
        public nint pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public nint pcCatalogContext;
        public nint hCatAdmin;
    }

    /// <summary>
    /// Rebuilt for every call in EjecutarWinVerifyTrust; the provider writes hWVTStateData during
    /// VERIFY, and that value must come back on CLOSE.
    /// </summary>
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pInfoStruct;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    /// <summary>
    /// Receives the catalog file path as an inline buffer of 260 UTF-16 characters; cbStruct must
    /// be set before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string wszCatalogFile;
    }

    /// <summary>
    /// Option values for WinVerifyTrust and the HRESULTs that the code tells apart. The unchecked
    /// casts keep the negative 32-bit HRESULT bit patterns in int constants.
    /// </summary>
    const uint WTD_UI_NONE         = 2;
    const uint WTD_REVOKE_NONE     = 0;
    const uint WTD_CHOICE_FILE     = 1;
    const uint WTD_CHOICE_CATALOG  = 2;
    const uint WTD_STATEACTION_VERIFY = 1;
    const uint WTD_STATEACTION_CLOSE  = 2;
    const int TRUST_E_NOSIGNATURE  = unchecked((int)0x800B0100);
    const int TRUST_E_BAD_DIGEST   = unchecked((int)0x80096010);
    const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
    const int CERT_E_EXPIRED       = unchecked((int)0x800B0101);
    const int CERT_E_CHAINING      = unchecked((int)0x800B010A);
    const uint WTD_SAFER_FLAG      = 0x00000100;

    /// <summary>
    /// Returns 0 when verification succeeds, otherwise an HRESULT such as TRUST_E_NOSIGNATURE.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, nint pWVTData);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptCATAdminAcquireContext2(
        out nint phCatAdmin, nint pgSubsystem, string pwszHashAlgorithm,
        nint pStrongHashPolicy, uint dwFlags);

    /// <summary>
    /// Called twice: first with a null buffer to learn the hash size through pcbHash, then with a
    /// buffer of that size.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern bool CryptCATAdminCalcHashFromFileHandle2(nint hCatAdmin, nint hFile,
        ref uint pcbHash, nint pbHash, uint dwFlags);

    /// <summary>
    /// Returns zero when no catalog lists the hash; a non-zero handle must be released with the
    /// same admin handle.
    /// </summary>
    [DllImport("wintrust.dll")]
    static extern nint CryptCATAdminEnumCatalogFromHash(nint hCatAdmin, nint pbHash,
        uint cbHash, uint dwFlags, nint phPrevCatInfo);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern bool CryptCATCatalogInfoFromContext(nint hCatInfo,
        ref CATALOG_INFO psCatInfo, uint dwFlags);

    [DllImport("wintrust.dll")]
    static extern bool CryptCATAdminReleaseCatalogContext(nint hCatAdmin, nint hCatInfo, uint dwFlags);

    [DllImport("wintrust.dll")]
    static extern bool CryptCATAdminReleaseContext(nint hCatAdmin, uint dwFlags);

    /// <summary>
    /// Verifica vía wintrust.dll si el fichero lleva firma Authenticode válida, incrustada o
    /// de catálogo. Si no se puede comprobar, devuelve un resultado sin veredicto.
    /// </summary>
    public static Result Verify(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return Desconocido;
        try
        {
            // This result returns before the cache is touched, so a later call checks again once
            // the file exists.
            if (!File.Exists(path)) return new(null, null, "no_encontrado");

            // Cache para evitar recalcular wintrust + catálogo en cada llamada.
            var fi = new FileInfo(path);
            var key = Collector.ClaveCache(path, fi);
            // The lookup and the store take the lock separately, so verification runs outside it.
            // Two threads that miss the same key both verify, and the later write wins.
            lock (Cache)
            {
                if (Cache.TryGetValue(key, out var cached)) return cached;
            }
            var res = VerificarSinCache(path);
            // Every result is cached, including null-verdict ones such as "sin_contexto_catalogo",
            // so those are not retried for the same key.
            lock (Cache) { Cache[key] = res; }
            return res;
        }
        catch { return Desconocido; }
    }

    private static Result VerificarSinCache(string path)
    {
        // Primero la firma incrustada; si no la hay, se busca en los catálogos del sistema.
        int rc = VerificarFichero(path);
        // The publisher is read from the file itself, since the signature is embedded in it.
        if (rc == 0) return new(true, EditorDe(path), "firma_incrustada");
        // Only a missing signature leads to the catalog lookup; a bad digest or an untrusted root
        // is a definite false without consulting catalogs.
        if (rc == TRUST_E_NOSIGNATURE) return VerificarPorCatalogo(path);
        return new(false, null, Motivo(rc));
    }

    /// <summary>
    /// TRUST_E_BAD_DIGEST maps to "hash_no_coincide". An unmapped code is printed as eight
    /// uppercase hex digits of its 32-bit pattern, so a negative HRESULT appears in unsigned form
    /// after "error:0x".
    /// </summary>
    private static string Motivo(int rc)
    {
        // Distinguir hash que no coincide de raíz no confiable, firma caducada o cadena incompleta.
        return rc switch
        {
            TRUST_E_BAD_DIGEST   => "hash_no_coincide",
            CERT_E_UNTRUSTEDROOT => "raiz_no_confiable",
            CERT_E_EXPIRED       => "certificado_caducado",
            CERT_E_CHAINING      => "cadena_incompleta",
            _                    => "error:0x" + rc.ToString("X8"),
        };
    }

    /// <summary>
    /// Returns the raw HRESULT from WinVerifyTrust, where 0 means the embedded signature is valid.
    /// </summary>
    private static int VerificarFichero(string path)
    {
        var fi = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };
        // The unmanaged copy holds a marshalled string pointer for the path, which DestroyStructure
        // frees before the block itself.
        nint pFi = Marshal.AllocHGlobal((int)fi.cbStruct);
        try
        {
            // fDeleteOld is false because the freshly allocated block holds no earlier pointers to
            // free.
            Marshal.StructureToPtr(fi, pFi, fDeleteOld: false);
            return EjecutarWinVerifyTrust(WTD_CHOICE_FILE, pFi);
        }
        finally { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFi); Marshal.FreeHGlobal(pFi); }
    }

    private static Result VerificarPorCatalogo(string path)
    {
        // Every handle starts at zero so that finally releases only what was acquired before an
        // early return or an exception.
        nint hAdmin = IntPtr.Zero;
        nint hCatInfo = IntPtr.Zero;
        nint pInfo = IntPtr.Zero;
        nint pFileHash = IntPtr.Zero;
        FileStream? fs = null;
        try
        {
            if (!CryptCATAdminAcquireContext2(out hAdmin, IntPtr.Zero, "SHA256",
                    IntPtr.Zero, 0))
                return new(null, null, "sin_contexto_catalogo");

            fs = File.OpenRead(path);
            // The raw handle is borrowed from fs, which stays open until finally, after
            // WinVerifyTrust has used hMemberFile.
            nint hFile = fs.SafeFileHandle.DangerousGetHandle();

            uint cbHash = 0;
            // Size query only: the return value is ignored and only cbHash matters.
            CryptCATAdminCalcHashFromFileHandle2(hAdmin, hFile, ref cbHash, IntPtr.Zero, 0);
            if (cbHash == 0) return new(null, null, "sin_hash");

            pFileHash = Marshal.AllocHGlobal((int)cbHash);
            if (!CryptCATAdminCalcHashFromFileHandle2(hAdmin, hFile, ref cbHash, pFileHash, 0))
                return new(null, null, "sin_hash");

            // Copia del hash para construir el tag del miembro.
            byte[] hashBytes = new byte[cbHash];
            // A managed copy for the hex tag; a 32-byte SHA-256 hash gives a 64-character
            // uppercase string.
            Marshal.Copy(pFileHash, hashBytes, 0, (int)cbHash);

            hCatInfo = CryptCATAdminEnumCatalogFromHash(hAdmin, pFileHash, cbHash, 0, IntPtr.Zero);
            // The file has no embedded signature and no catalog lists it, so the verdict is a
            // definite unsigned rather than unknown.
            if (hCatInfo == IntPtr.Zero) return new(false, null, "sin_firma");

            var catInfo = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
            if (!CryptCATCatalogInfoFromContext(hCatInfo, ref catInfo, 0))
                return new(null, null, "catalogo_sin_info");

            var wtci = new WINTRUST_CATALOG_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
                pcwszCatalogFilePath = catInfo.wszCatalogFile,
                pcwszMemberFilePath = path,
                // Tag hex del miembro en el catálogo.
                pcwszMemberTag = Convert.ToHexString(hashBytes),
                hMemberFile = hFile,
                pbCalculatedFileHash = pFileHash,
                cbCalculatedFileHash = cbHash,
                hCatAdmin = hAdmin,
            };
            pInfo = Marshal.AllocHGlobal((int)wtci.cbStruct);
            // The strings in wtci become unmanaged allocations, which DestroyStructure frees in
            // finally.
            Marshal.StructureToPtr(wtci, pInfo, false);

            int rc = EjecutarWinVerifyTrust(WTD_CHOICE_CATALOG, pInfo);
            // The publisher comes from the catalog file's signer, because the member file itself
            // has no embedded signature.
            return rc == 0 ? new(true, EditorDe(catInfo.wszCatalogFile), "catalogo")
                           : new(false, null, "catalogo_invalido:0x" + rc.ToString("X8"));
        }
        catch (Exception ex) { return new(null, null, "excepcion:" + ex.GetType().Name); }
        finally
        {
            // Release order: the marshalled struct, then the stream, then the hash buffer, then
            // the catalog context before the admin context it came from.
            if (pInfo != IntPtr.Zero) { Marshal.DestroyStructure<WINTRUST_CATALOG_INFO>(pInfo); Marshal.FreeHGlobal(pInfo); }
            fs?.Dispose();
            if (pFileHash != IntPtr.Zero) Marshal.FreeHGlobal(pFileHash);
            if (hCatInfo != IntPtr.Zero && hAdmin != IntPtr.Zero)
                CryptCATAdminReleaseCatalogContext(hAdmin, hCatInfo, 0);
            if (hAdmin != IntPtr.Zero) CryptCATAdminReleaseContext(hAdmin, 0);
        }
    }

    /// <summary>
    /// eleccion is WTD_CHOICE_FILE or WTD_CHOICE_CATALOG, and pInfo must point to the matching
    /// marshalled struct, which the caller owns and frees.
    /// </summary>
    private static int EjecutarWinVerifyTrust(uint eleccion, nint pInfo)
    {
        // No UI and no revocation checking; WTD_SAFER_FLAG is passed as a provider flag.
        var wtd = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_NONE,
            dwUnionChoice = eleccion,
            pInfoStruct = pInfo,
            dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_SAFER_FLAG,
        };
        nint pWtd = Marshal.AllocHGlobal((int)wtd.cbStruct);
        try
        {
            Marshal.StructureToPtr(wtd, pWtd, fDeleteOld: false);
            int rc = WinVerifyTrust(IntPtr.Zero, ref WINTRUST_ACTION_GENERIC_VERIFY_V2, pWtd);
            // Cerrar el estado del proveedor con WTD_STATEACTION_CLOSE tras VERIFY.
            var closeData = Marshal.PtrToStructure<WINTRUST_DATA>(pWtd);
            closeData.dwStateAction = WTD_STATEACTION_CLOSE;
            Marshal.StructureToPtr(closeData, pWtd, fDeleteOld: false);
            // The result of CLOSE is ignored; callers get the VERIFY code.
            WinVerifyTrust(IntPtr.Zero, ref WINTRUST_ACTION_GENERIC_VERIFY_V2, pWtd);
            return rc;
        }
        finally { Marshal.FreeHGlobal(pWtd); }
    }

    /// <summary>Nombre del certificado que firmó <paramref name="firmado"/>. Si no se
    /// puede extraer, null. </summary>
    private static string? EditorDe(string firmado)
    {
        try
        {
            // Reads the signer certificate from the file's Authenticode signature; it throws for
            // unsigned files, and the catch below turns that into null.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(firmado));
            var nombre = cert.GetNameInfo(X509NameType.SimpleName, false);
            // Falls back to the full Subject distinguished name when the simple name is blank.
            return string.IsNullOrWhiteSpace(nombre) ? cert.Subject : nombre;
        }
        catch { return null; }
    }
}
