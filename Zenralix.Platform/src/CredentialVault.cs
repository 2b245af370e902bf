using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Zenralix.Platform;

/// <summary>
/// Windows Credential Manager, as generic credentials saved for this user on this machine. The
/// only place the saved sign-ins touch the operating system; a build off Windows compiles the
/// stand-in in <c>stubs/Credentials</c> in its place.
/// </summary>
internal static class CredentialVault
{
    private const int GenericType = 1;
    private const int PersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    public static void Write(string target, string userName, string secret)
    {
        var blob = Encoding.UTF8.GetBytes(secret);
        var memory = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, memory, blob.Length);
            var credential = new Credential
            {
                Type = GenericType,
                TargetName = target,
                UserName = userName,
                CredentialBlobSize = blob.Length,
                CredentialBlob = memory,
                Persist = PersistLocalMachine,
            };
            if (!CredWrite(ref credential, 0)) throw Failure("save", Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeHGlobal(memory);
        }
    }

    /// <summary>Null when there is no such entry.</summary>
    public static string? Read(string target)
    {
        if (!CredRead(target, GenericType, 0, out var found))
        {
            var error = Marshal.GetLastWin32Error();
            return error == ErrorNotFound ? null : throw Failure("read", error);
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(found);
            var blob = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            return Encoding.UTF8.GetString(blob);
        }
        finally
        {
            CredFree(found);
        }
    }

    /// <summary>An entry that is already gone counts as deleted.</summary>
    public static void Delete(string target)
    {
        if (!CredDelete(target, GenericType, 0) && Marshal.GetLastWin32Error() is var error and not ErrorNotFound)
            throw Failure("delete", error);
    }

    /// <summary>The targets of every entry whose name starts with <paramref name="prefix"/>.</summary>
    public static IReadOnlyList<string> Targets(string prefix)
    {
        if (!CredEnumerate(prefix + "*", 0, out var count, out var list))
        {
            var error = Marshal.GetLastWin32Error();
            return error == ErrorNotFound ? [] : throw Failure("list", error);
        }
        try
        {
            var targets = new List<string>(count);
            for (var i = 0; i < count; i++)
            {
                var credential = Marshal.PtrToStructure<Credential>(Marshal.ReadIntPtr(list, i * IntPtr.Size));
                if (credential.TargetName.StartsWith(prefix, StringComparison.Ordinal)) targets.Add(credential.TargetName);
            }
            return targets;
        }
        finally
        {
            CredFree(list);
        }
    }

    private static CredentialStoreException Failure(string what, int error) =>
        new($"Windows could not {what} a saved sign-in.", new Win32Exception(error));

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredEnumerateW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredEnumerate(string filter, int flags, out int count, out IntPtr credentials);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
