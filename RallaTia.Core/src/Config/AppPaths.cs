namespace RallaTia.Core.Config;

/// <summary>
/// Writable locations. The application folder on a removable drive is "portable";
/// otherwise user data goes to %LocalAppData% (never under C:\Windows).
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Set on the first read of Root, so Portable and writability are evaluated once per process.
    /// </summary>
    private static string? _root;

    /// <summary>
    /// ProcessPath can be null, and then the base directory is used.
    /// </summary>
    public static string ExeDirectory => Path.GetDirectoryName(Environment.ProcessPath)
        ?? AppContext.BaseDirectory;

    public static string LocalRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RallaTia");

    /// <summary>
    /// Portable when the exe is on a removable drive or when a portable.txt marker sits beside it.
    /// </summary>
    public static bool Portable => IsRemovable(ExeDirectory) ||
        File.Exists(Path.Combine(ExeDirectory, "portable.txt"));

    public static string Root
    {
        get
        {
            if (_root != null) return _root;
            // A portable folder that cannot be written to falls back to LocalRoot.
            _root = Portable && IsWritable(ExeDirectory) ? ExeDirectory : LocalRoot;
            Directory.CreateDirectory(_root);
            return _root;
        }
    }

    public static string Reports => Ensure("rapports");
    /// <summary>Old <c>rapports</c> folder left next to the executable, when it is not the current reports folder.</summary>
    public static IEnumerable<string> LegacyReportFolders()
    {
        var old = Path.Combine(ExeDirectory, "rapports");
        // Full paths are compared case-insensitively without trailing backslashes, so the current
        // reports folder spelled differently is not listed. Reading Reports creates that folder.
        if (Directory.Exists(old) && !string.Equals(Path.GetFullPath(old).TrimEnd('\\'),
                Path.GetFullPath(Reports).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            yield return old;
    }
    public static string Data => Ensure("donnees");
    public static string Logs => Ensure("journal");

    /// <summary>WebView2 user data folder — per-user, never under the app folder.</summary>
    public static string WebViewData =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RallaTia", "WebView2");

    /// <summary>
    /// Restore folder. Portable or non-elevated runs keep it under the app root;
    /// elevated runs use an Administrators-only folder under %ProgramData%.
    /// </summary>
    public static string Quarantine
    {
        get
        {
            // Only elevated runs use the Administrators-only folder. All other runs keep it under
            // Root.
            if (Portable || !IsElevated()) return Ensure("quarantaine");
            var q = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "RallaTia", "quarantaine");
            // The ACL is re-applied on every read of Quarantine.
            AdminOnlyDirectory(q);
            return q;
        }
    }

    /// <summary>True when the current process runs as Administrator.</summary>
    private static bool IsElevated()
    {
        using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(id)
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    /// <summary>Admin-only, non-inherited ACL, never applied to a reparse point (runs elevated only).</summary>
    private static void AdminOnlyDirectory(string dir)
    {
        var acl = new System.Security.AccessControl.DirectorySecurity();
        // Protection with no preserved inheritance drops the ACEs inherited from %ProgramData%,
        // leaving only the two rules below.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,
                                    System.Security.Principal.WellKnownSidType.LocalSystemSid })
        {
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(sid, null),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                    System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        }

        var target = new DirectoryInfo(dir);
        // Only the parent and the leaf are tested for links, not higher ancestors.
        target.Parent?.Create();   // the parent and leaf are checked below before the leaf is created or changed
        foreach (var link in new[] { target.Parent, target })
            if (link is { Exists: true } && link.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException($"« {link.FullName} » est un lien : dossier de quarantaine refusé par sécurité.");

        // A new folder is created with the ACL in one call, so it never exists with inherited
        // permissions. An existing folder has its ACL replaced.
        if (target.Exists) target.SetAccessControl(acl);
        else target.Create(acl);
    }

    private static string Ensure(string name)
    {
        var p = Path.Combine(Root, name);
        Directory.CreateDirectory(p);
        return p;
    }

    private static bool IsRemovable(string dir)
    {
        try
        {
            var root = Path.GetPathRoot(dir);
            // A relative path has an empty root and counts as not removable. DriveInfo errors also
            // give false.
            return root != null && root.Length > 0 && new DriveInfo(root).DriveType == DriveType.Removable;
        }
        catch { return false; }
    }

    private static bool IsWritable(string dir)
    {
        try
        {
            // The process id keeps concurrent instances from colliding on the same probe file.
            var test = Path.Combine(dir, $".write-test-{Environment.ProcessId}");
            File.WriteAllText(test, "");
            File.Delete(test);
            return true;
        }
        catch { return false; }
    }
}
