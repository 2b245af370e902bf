using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Zenralix.UpdaterService;

/// <summary>
/// Checks a downloaded artifact before anything reads or runs it. Fail-closed: every answer other
/// than <c>null</c> is the reason the artifact is refused.
/// </summary>
public static class ArtifactVerifier
{
    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2: Authenticode's own policy.</summary>
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// The app's installer: the bytes the signed manifest names, by size and SHA-256.
    /// </summary>
    public static string? Verify(string path, string sha256, long sizeBytes) => VerifyBytes(path, sha256, sizeBytes);

    /// <summary>
    /// <c>wrong_size</c> or <c>wrong_hash</c> when the file is not exactly what the signed manifest
    /// describes; the size is looked at first, so an oversized file is never hashed.
    /// </summary>
    public static string? VerifyBytes(string path, string sha256, long sizeBytes)
    {
        try
        {
            using var file = File.OpenRead(path);
            if (file.Length != sizeBytes)
                return "wrong_size";
            // The manifest's digest is signed lower-cased, so its case carries no meaning.
            return string.Equals(Convert.ToHexString(SHA256.HashData(file)), sha256, StringComparison.OrdinalIgnoreCase)
                ? null
                : "wrong_hash";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "unreadable";
        }
    }

    /// <summary>
    /// Whether <paramref name="path"/> carries a signature Windows trusts, made by exactly
    /// <paramref name="expectedSubject"/>: <c>untrusted_signature</c>, <c>wrong_publisher</c>, or
    /// <c>unverified</c> where there is no Windows to ask.
    /// </summary>
    public static string? VerifySigner(string path, string expectedSubject)
    {
        if (!OperatingSystem.IsWindows())
            return "unverified";
        if (Trust(path) != 0)
            return "untrusted_signature";
        try
        {
#pragma warning disable SYSLIB0057 // X509CertificateLoader has no reader for a signed file's signer
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            return string.Equals(signer.Subject, expectedSubject, StringComparison.Ordinal) ? null : "wrong_publisher";
        }
        catch (CryptographicException)
        {
            return "untrusted_signature";
        }
    }

    /// <summary>WinVerifyTrust over the file, no UI, the state closed again: 0 when trusted.</summary>
    static int Trust(string path)
    {
        var file = new FileInfo { Size = Marshal.SizeOf<FileInfo>(), Path = path };
        var pFile = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, pFile, false);
            var data = new TrustData
            {
                Size = Marshal.SizeOf<TrustData>(),
                UiChoice = 2, // WTD_UI_NONE
                UnionChoice = 1, // WTD_CHOICE_FILE
                File = pFile,
                StateAction = 1, // WTD_STATEACTION_VERIFY
            };
            var action = GenericVerifyV2;
            var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            data.StateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return result;
        }
        finally
        {
            Marshal.DestroyStructure<FileInfo>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FileInfo
    {
        public int Size;
        public string Path;
        public IntPtr Handle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct TrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
}
