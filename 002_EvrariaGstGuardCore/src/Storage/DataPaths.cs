namespace Evraria.GstGuard.Core.Storage;

/// <summary>
/// Derives every path from two roots and creates nothing except through EnsureRoot. Locks, audit
/// and client data follow the shared folder; logs and the machine ID always stay local.
/// </summary>
public sealed class DataPaths
{
    /// <summary>The shared top folder inside the chosen data folder.</summary>
    public const string RootFolderName = "GSTGuard";

    /// <param name="localDataDirectory">Machine-local settings / licence / lock folder.</param>
    /// <param name="sharedFolder">
    /// Common folder shared by the whole team (a network share), or empty/null for a single-PC setup.
    /// When set, the app data lives under it; otherwise under <paramref name="machineDataDirectory"/>.
    /// </param>
    /// <param name="machineDataDirectory">
    /// Folder that holds the app data on a single-PC setup. Defaults to <paramref name="localDataDirectory"/>.
    /// </param>
    public DataPaths(string localDataDirectory, string sharedFolder, string machineDataDirectory = null)
    {
        MachineDataDirectory = machineDataDirectory ?? localDataDirectory;
        LocalDataDirectory = localDataDirectory;
        // Null, blank and trailing separators collapse, so "  S:\Team\ " becomes "S:\Team" and
        // whitespace alone means a single-PC setup.
        SharedFolder = (sharedFolder ?? "").Trim().TrimEnd('\\', '/');
    }

    public string LocalDataDirectory { get; }
    /// <summary>Shared folder root (empty when this PC uses its own data folder).</summary>
    public string SharedFolder { get; }
    /// <summary><c>True</c> when the data folder is a shared network folder.</summary>
    public bool IsShared => SharedFolder.Length > 0;

    /// <summary>Where the GSTGuard data lives for this install - the shared folder or the machine data folder.</summary>
    public string Root => Path.Combine(IsShared ? SharedFolder : MachineDataDirectory, RootFolderName);
    public string MachineDataDirectory { get; }
    /// <summary>The GSTGuard folder under the machine-local data directory.</summary>
    public string LegacyLocalRoot => Path.Combine(LocalDataDirectory, RootFolderName);

    /// <summary>Shared, whole-team data (reference data, client registry, shared locks, audit log).</summary>
    public string Common => Path.Combine(Root, "common");
    public string ClientsFile => Path.Combine(Common, "clients.json");
    public string LocksDir => Path.Combine(Common, "locks");
    public string AuditDir => Path.Combine(Common, "audit");

    /// <summary>Per-client folders (notices and portal checks).</summary>
    public string ClientsRoot => Path.Combine(Root, "clients");
    /// <summary>
    /// Keys pass through SafeSegment, so keys differing only in replaced characters share one lock
    /// file: "a/b" and "a:b" both become "a_b.lock".
    /// </summary>
    public string LockFile(string key) => Path.Combine(LocksDir, SafeSegment(key) + ".lock");
    public string ClientDir(string gstin) => Path.Combine(ClientsRoot, SafeSegment(gstin));
    public string NoticesDir(string gstin) => Path.Combine(ClientDir(gstin), "notices");
    public string NoticeDir(string gstin, string noticeId) => Path.Combine(NoticesDir(gstin), SafeSegment(noticeId));
    public string NoticeFile(string gstin, string noticeId) => Path.Combine(NoticeDir(gstin, noticeId), "notice.json");
    public string NoticeFilesDir(string gstin, string noticeId) => Path.Combine(NoticeDir(gstin, noticeId), "files");
    public string PortalDir(string gstin) => Path.Combine(ClientDir(gstin), "portal");
    public string PortalChecksDir(string gstin) => Path.Combine(PortalDir(gstin), "checks");
    public string PortalSeenFile(string gstin) => Path.Combine(PortalDir(gstin), "seen.json");

    /// <summary>
    /// Stays on the local directory even when shared, so each PC keeps its own logs and machine ID.
    /// </summary>
    public string LogDirectory => Path.Combine(LocalDataDirectory, "logs");
    public string MachineIdFile => Path.Combine(LocalDataDirectory, "machine-id");

    /// <summary>
    /// Make sure the root folder exists. For a single-PC setup it additionally grants Users modify on the
    /// machine data folder so a standard user can write there. A shared folder is used as-is. Returns
    /// <c>false</c> when a configured shared folder isn't reachable or the folder cannot be created.
    /// </summary>
    public bool EnsureRoot()
    {
        try
        {
            // The shared folder itself is never created here, only the GSTGuard folder inside it.
            if (IsShared && !Directory.Exists(SharedFolder))
                return false; // not connected / not provisioned yet
            // Permissions are adjusted only for the machine folder; a share keeps whatever access
            // it already has.
            if (!IsShared)
                EnsureAllUsersFolder(MachineDataDirectory);
            Directory.CreateDirectory(Root);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Create the all-users GSTGuard data folder and make sure Windows Users have
    /// modify access inherited by every local profile.
    /// </summary>
    public static void EnsureAllUsersFolder(string dir)
    {
        // Succeeds whether or not the folder exists, and returns its info either way.
        var di = Directory.CreateDirectory(dir);
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            var users = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
            var acl = di.GetAccessControl();
            // Looks at inherited rules too, so repeated calls don't stack duplicate Users rules
            // once one allows inheritable Modify.
            var hasUsersRule = acl.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier))
                .OfType<System.Security.AccessControl.FileSystemAccessRule>()
                .Any(r => r.IdentityReference == users
                          && r.AccessControlType == System.Security.AccessControl.AccessControlType.Allow
                          && (r.FileSystemRights & System.Security.AccessControl.FileSystemRights.Modify)
                             == System.Security.AccessControl.FileSystemRights.Modify
                          && r.InheritanceFlags.HasFlag(System.Security.AccessControl.InheritanceFlags.ObjectInherit));
            if (hasUsersRule)
                return;
            // ContainerInherit plus ObjectInherit make the rule reach subfolders and files created
            // later.
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                users,
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit
                    | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            di.SetAccessControl(acl);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException or IOException)
        {
            // Only logged: the folder exists, and the caller goes on even if other users may not
            // be able to write.
            Serilog.Log.Warning(ex, "data: could not open {Dir} to all Windows users", dir);
        }
    }

    /// <summary>Turn any text into a safe single folder/file name.</summary>
    public static string SafeSegment(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "_";
        // "27AB/CD:1" becomes "27AB_CD_1"; path separators and drive colons never survive.
        var chars = s.Select(c => char.IsLetterOrDigit(c) || c is '-' or ' ' or '.' or '&' or '_' ? c : '_');
        var cleaned = new string(chars.ToArray()).Trim();
        // "." and ".." would name the current or parent folder, so they map to "_" like empty
        // input.
        return cleaned.Length == 0 || cleaned is "." or ".." ? "_" : cleaned;
    }
}
