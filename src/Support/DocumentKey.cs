using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Dralelor.RevitPlugin.Support;

/// <summary>
/// Computes the opaque per-document key the plugin uses in place of a raw
/// model path.
///
/// It is not simply the path run through SHA-256: a plain digest of a short path
/// can be reversed by trying candidates. A secret mixed in with the path (HMAC)
/// closes that, because without the secret the digest is unguessable.
/// The secret lives in <see cref="DocumentKeySecret"/>.
/// </summary>
internal static class DocumentKey
{
    /// <summary>
    /// This is half of the 64 hex characters of a SHA-256 digest, i.e. 128 bits. It must stay at
    /// most 64 or the slice below throws.
    /// </summary>
    internal const int HexLength = 32;

    /// <summary>
    /// HMAC-SHA256(secret, UTF-8(pathName)), lowercase hex, truncated to the
    /// first <see cref="HexLength"/> characters. Null for a null or empty path.
    /// </summary>
    internal static string Compute(byte[] secret, string pathName)
    {
        // An unsaved model has no path, so it gets no key rather than one key shared by every
        // unsaved model.
        if (string.IsNullOrEmpty(pathName)) return null;

        using var hmac = new HMACSHA256(secret);
        // Bytes are taken as written, so paths that differ only in case or slash direction get
        // different keys.
        var digest = hmac.ComputeHash(Encoding.UTF8.GetBytes(pathName));
        // Example: the 32 digest bytes become 64 hex characters, and the first 32 are kept.
        return Convert.ToHexString(digest).ToLowerInvariant()[..HexLength];
    }

    /// <summary>Key for an opened model, or null when there is no path yet.</summary>
    internal static string For(string pathName)
        => Compute(DocumentKeySecret.Value, pathName);
}

/// <summary>
/// The per-installation secret that <see cref="DocumentKey"/> mixes into the hash.
///
/// Generated once with a cryptographic random generator and stored in a
/// per-user DPAPI envelope.
///
/// If the secret cannot be read back it is regenerated. The cost of that case is
/// only that keys computed before the loss no longer match keys computed after it.
/// If it cannot be stored at all, a secret for this process only is used.
/// </summary>
internal static class DocumentKeySecret
{
    internal const int SecretBytes = 32;

    /// <summary>
    /// Lazy's default mode runs LoadOrCreate at most once per process, even with concurrent first
    /// callers, so every key in a process uses one secret.
    /// </summary>
    private static readonly Lazy<byte[]> Lazy = new(
        () => LoadOrCreate(DefaultPath));

    /// <summary>
    /// The same array instance is returned on every call, so callers must not modify it.
    /// </summary>
    internal static byte[] Value => Lazy.Value;

    /// <summary>
    /// LocalApplicationData is per user and does not roam, matching the per-user DPAPI scope.
    /// </summary>
    internal static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Autodesk", "Revit", "Dralelor", "document-key.bin");

    /// <summary>
    /// Seam for tests: pass a temp path rather than touching this user's real file.
    /// </summary>
    internal static byte[] LoadOrCreate(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var blob = File.ReadAllBytes(path);
                var unprotected = Dpapi.Unprotect(blob);
                // A blob that decrypts to any length other than 32 bytes is treated the same as
                // one that fails to decrypt, such as one protected under another Windows user.
                if (unprotected is { Length: SecretBytes }) return unprotected;

                Trace.TraceWarning(
                    "[Dralelor] document-key secret unreadable; generating a new one "
                    + "(keys sent before this will not match keys sent after).");
            }

            // This runs both on first use and after an unreadable blob, which the write below then
            // overwrites.
            var secret = RandomNumberGenerator.GetBytes(SecretBytes);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // If Protect throws, nothing is written and the catch below supplies a per-process
            // secret.
            File.WriteAllBytes(path, Dpapi.Protect(secret));
            return secret;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or CryptographicException or DllNotFoundException)
        {
            // Diagnostics must degrade, not fail: still return a per-process
            // secret so the plugin keeps working, and note why.
            Trace.TraceWarning(
                $"[Dralelor] document-key secret could not be stored "
                + $"({ex.GetType().Name}); using one for this process only, so keys will "
                + "differ after a restart.");
            // Through the Lazy this runs once per process, so keys stay consistent until a
            // restart.
            return RandomNumberGenerator.GetBytes(SecretBytes);
        }
    }

    /// <summary>
    /// DPAPI (CryptProtectData / CryptUnprotectData) called directly through
    /// crypt32.dll, scoped to the current user.
    ///
    /// No entropy is supplied.
    /// </summary>
    internal static class Dpapi
    {
        // CRYPTPROTECT_UI_FORBIDDEN: never pop a dialog.
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        /// <summary>
        /// CharSet.Unicode marshals the description as the wide string CryptProtectData expects.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(
            "crypt32.dll", SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn,
            string? szDataDescr,
            nint pOptionalEntropy,
            nint pvReserved,
            nint pPromptStruct,
            int dwFlags,
            out DATA_BLOB pDataOut);

        [System.Runtime.InteropServices.DllImport(
            "crypt32.dll", SetLastError = true)]
        private static extern bool CryptUnprotectData(
            ref DATA_BLOB pDataIn,
            nint ppszDataDescr,
            nint pOptionalEntropy,
            nint pvReserved,
            nint pPromptStruct,
            int dwFlags,
            out DATA_BLOB pDataOut);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern nint LocalFree(nint hMem);

        /// <summary>
        /// A failure becomes a CryptographicException, which LoadOrCreate catches. Unprotect
        /// instead returns null, which LoadOrCreate treats as an unreadable blob.
        /// </summary>
        internal static byte[] Protect(byte[] plain) =>
            Transform(plain, protect: true)
                ?? throw new CryptographicException(
                    $"CryptProtectData failed ("
                    + $"{System.Runtime.InteropServices.Marshal.GetLastWin32Error()}).");

        internal static byte[]? Unprotect(byte[] blob)
            => Transform(blob, protect: false);

        private static byte[]? Transform(byte[] input, bool protect)
        {
            // The input is staged in native memory for the blob struct; the output
            // buffer is allocated by DPAPI and released with LocalFree after the
            // result is copied back out.
            var inPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(input.Length);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(input, 0, inPtr, input.Length);

                var blobIn = new DATA_BLOB { cbData = input.Length, pbData = inPtr };

                bool ok = protect
                    ? CryptProtectData(
                        ref blobIn, "Dralelor document key",
                        nint.Zero, nint.Zero, nint.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN, out var blobOut)
                    : CryptUnprotectData(
                        ref blobIn, nint.Zero, nint.Zero, nint.Zero, nint.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN, out blobOut);

                // On failure no output buffer was allocated, so there is nothing to free.
                if (!ok) return null;

                try
                {
                    var result = new byte[blobOut.cbData];
                    System.Runtime.InteropServices.Marshal.Copy(
                        blobOut.pbData, result, 0, blobOut.cbData);
                    return result;
                }
                finally
                {
                    // This runs only after the copy above, so the returned array never points into
                    // DPAPI memory.
                    LocalFree(blobOut.pbData);
                }
            }
            finally
            {
                // Wipe the staging copy of the secret, not just free it.
                for (int i = 0; i < input.Length; i++)
                    System.Runtime.InteropServices.Marshal.WriteByte(inPtr, i, 0);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(inPtr);
            }
        }

        /// <summary>
        /// Field order and widths mirror the native DATA_BLOB: a 32-bit count followed by a
        /// pointer.
        /// </summary>
        private struct DATA_BLOB
        {
            public int cbData;
            public nint pbData;
        }
    }
}
