using System.Security.AccessControl;
using System.Security.Principal;

namespace Zenralix.UpdaterService;

/// <summary>
/// Where the elevated updater works, and who may use it.
///
/// The directory lives under the host's own folder, which is already an elevated
/// folder: anything that can replace it could replace the service binary itself,
/// so the ACL here is about the state area, not the whole tree.
/// </summary>
public static class ServicePaths
{
    /// <summary>
    /// Every path hangs off the service's own base directory, so moving the binaries moves the
    /// state with them.
    /// </summary>
    public static string Root => Path.Combine(AppContext.BaseDirectory, "state");
    public static string Staging => Path.Combine(Root, "staging");
    public static string Journal => Path.Combine(Root, "journal.json");
    public static string PurgeLog => Path.Combine(Root, "uninstall-purge.log");
    public static string ReopenLog => Path.Combine(Root, "reopen.log");

    public static DirectorySecurity DirectoryRules()
    {
        DirectorySecurity rules = new();
        // Protecting the descriptor drops all inherited entries, so only the accounts added below
        // get access.
        rules.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (SecurityIdentifier account in PrivilegedAccounts())
        {
            // Full control is inherited by subfolders and files, so the staging area and logs
            // carry the same two-account rule.
            rules.AddAccessRule(new FileSystemAccessRule(
                account,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        return rules;
    }

    public static void Ensure()
    {
        // Root comes before Staging so the parent exists, with its rules, before the child is
        // created under it.
        foreach (string path in new[] { Root, Staging })
        {
            if (!OperatingSystem.IsWindows())
            {
                Directory.CreateDirectory(path);
                continue;
            }
            DirectorySecurity rules = DirectoryRules();
            DirectoryInfo directory = new(path);
            if (directory.Exists)
            {
                // An existing directory has its rules replaced, not merged, so access granted by
                // hand is removed on every call.
                directory.SetAccessControl(rules);
            }
            else
            {
                directory.Create(rules);
            }
        }
    }

    /// <summary>
    /// Empties the download area and nothing else.
    ///
    /// Called on every start: a staged package that never finished downloading is
    /// not worth a resume feature, and something left behind by a crash must not
    /// be the thing the next install trusts.
    /// </summary>
    public static void ClearStaging()
    {
        if (!Directory.Exists(Staging))
        {
            return;
        }

        // Only files at the top level are deleted; subdirectories are left in place.
        foreach (string file in Directory.EnumerateFiles(Staging))
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Locked by a scanner; gone on the next start.
            }
        }
    }

    /// <summary>
    /// Only LocalSystem and the built-in Administrators group are granted anything.
    /// </summary>
    private static IEnumerable<SecurityIdentifier> PrivilegedAccounts()
    {
        yield return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        yield return new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
    }
}
