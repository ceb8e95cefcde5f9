/*
 * Prepares and maintains a per-user Windows client install. One class makes sure the .NET 8
 * Windows Desktop runtime is present; the other manages the current-user uninstall entry,
 * shortcuts, a lock file and rollback backups. EnsureForPackage acts only when the package carries
 * a marker file, and it downloads, hash-checks and runs the installer only when the runtime
 * folders lack it. NewRollbackPath and PruneBackups share one hidden backup folder beside the
 * install folder and the naming rule folder-name, dash, 32-digit GUID, so pruning touches only
 * folders shaped that way. Old backups are deleted strictly from their own file manifest, after
 * link, bounds and running-process checks.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;

namespace quavoro.更新公共;

public static class DesktopRuntime
{
    public const string Version = "8.0.29";
    public const string DownloadUrl = "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/8.0.29/windowsdesktop-runtime-8.0.29-win-x64.exe";
    /// <summary>
    /// Hex digest the downloaded installer must match; HasExpectedHash compares it ignoring case,
    /// so letter case here does not matter.
    /// </summary>
    public const string Sha512 = "02d272ee678f5bc8be522b0b8adaf2a3c9d35d1044d7737ea48e477928a839ad5344724b242b210afdc64775d8cf43655db58396fcf53dd185e23ba2b888ec44";

    /// <summary>
    /// Checks the location that dotnet setup records in the 64-bit registry view first, then falls
    /// back to the dotnet folder under Program Files; either location counts only if HasRuntimeAt
    /// finds both frameworks there.
    /// </summary>
    public static bool IsInstalled()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using (var installed = hklm.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64"))
            if (installed?.GetValue("InstallLocation") is string root && HasRuntimeAt(root)) return true;
        // ProgramW6432 names the 64-bit Program Files folder even in a 32-bit process, where the
        // special-folder lookup would give the x86 folder.
        var programs = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return HasRuntimeAt(Path.Combine(programs, "dotnet"));
    }

    /// <summary>
    /// A root counts only with dotnet.exe and both shared frameworks, each of which must pass
    /// HasFramework's version and file test.
    /// </summary>
    static bool HasRuntimeAt(string root)
    {
        if (string.IsNullOrEmpty(root) || !File.Exists(Path.Combine(root, "dotnet.exe"))) return false;
        return HasFramework(root, "Microsoft.WindowsDesktop.App", "PresentationFramework.dll")
            && HasFramework(root, "Microsoft.NETCore.App", "coreclr.dll");
    }

    static bool HasFramework(string root, string framework, string requiredFile)
    {
        var baseDir = Path.Combine(root, "shared", framework);
        if (!Directory.Exists(baseDir)) return false;
        foreach (var directory in Directory.GetDirectories(baseDir))
        {
            if (!System.Version.TryParse(Path.GetFileName(directory), out var installed)) continue;
            var wantedVersion = new System.Version(DesktopRuntime.Version);
            // Accepts any 8.0 patch at or above Version: 8.0.30 passes, while 8.0.28 and 9.0.0
            // fail, and a folder such as 8.0.29-rc already failed TryParse and was skipped. The
            // folder must also hold the given file, so an empty leftover version folder is not
            // taken as an install.
            if (installed.Major == 8 && installed.Minor == 0 && installed >= wantedVersion
                && File.Exists(Path.Combine(directory, requiredFile))) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns without work when the package has no marker file or the runtime is already found.
    /// Otherwise it reuses or downloads the installer, runs it and re-checks, throwing IOException
    /// on any failure so the caller can stop before touching the installed client.
    /// </summary>
    public static void EnsureForPackage(string package, Action<string> status)
    {
        var markerPath = Path.Combine(package, "client", "desktop-runtime.required");
        if (!File.Exists(markerPath)) return;
        if (IsInstalled()) return;

        status("首次安装：正在下载微软运行组件，之后的更新会复用此组件...");
        // The installer is cached per user, so a later run that finds a matching file skips the
        // download.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "quavoro", "runtime-downloads");
        Directory.CreateDirectory(downloads);
        var installer = Path.Combine(downloads, "windowsdesktop-runtime-8.0.29-win-x64.exe");
        if (!HasExpectedHash(installer))
        {
            // Downloading to a fresh random name means a partial or bad download never replaces
            // the cached installer; the finally block removes that temporary file whether or not
            // the copy happened.
            var attempt = Path.Combine(downloads, Guid.NewGuid().ToString("N") + ".download");
            try
            {
                // Adds TLS 1.2 to the enabled protocols without removing the others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient()) wc.DownloadFile(DownloadUrl, attempt);
                if (!HasExpectedHash(attempt)) throw new IOException("运行组件校验失败，请重试安装。");
                File.Copy(attempt, installer, true);
            }
            finally { if (File.Exists(attempt)) File.Delete(attempt); }
        }
        // Re-checks after either branch, so the file that is launched is always one that matched
        // the hash.
        if (!HasExpectedHash(installer)) throw new IOException("运行组件校验失败。");

        status("正在安装微软运行组件；如系统询问，请确认安装...");
        // UseShellExecute lets Windows show any elevation prompt the installer needs; /passive
        // shows progress without questions and /norestart defers any reboot.
        var start = new ProcessStartInfo { FileName = installer, Arguments = "/install /passive /norestart", UseShellExecute = true };
        using var process = Process.Start(start);
        if (process == null) throw new IOException("无法启动微软运行组件安装程序。");
        process.WaitForExit();
        // 3010 is the Windows Installer code for success with a reboot required, so it is
        // accepted, but the runtime must still be found on disk afterwards.
        if ((process.ExitCode != 0 && process.ExitCode != 3010) || !IsInstalled())
            throw new IOException("运行组件尚未安装完成，原客户端保持不变；请重试。");
    }

    static bool HasExpectedHash(string path)
    {
        if (!File.Exists(path)) return false;
        using var hasher = System.Security.Cryptography.SHA512.Create();
        using var stream = File.OpenRead(path);
        // BitConverter gives dash-separated uppercase hex pairs; removing the dashes leaves 128
        // characters for SHA-512.
        var actual = BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", "");
        return string.Equals(actual, Sha512, StringComparison.OrdinalIgnoreCase);
    }
}

public static class InstallRegistration
{
    /// <summary>
    /// Per-user uninstall entry; all registry writes here go under HKEY_CURRENT_USER.
    /// </summary>
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\quavoro";

    public static string? FindExisting()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Key);
        var path = key?.GetValue("InstallLocation") as string;
        // A registry entry is only trusted when the folder still holds quavoro.exe with matching
        // product and company metadata.
        return IsClientDirectory(path) ? Path.GetFullPath(path!) : null;
    }

    /// <summary>
    /// Returns false for null, empty, or a folder without quavoro.exe; otherwise it compares the
    /// exe's version-resource product and company names exactly, case included.
    /// </summary>
    public static bool IsClientDirectory(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var exe = Path.Combine(path, "quavoro.exe");
        if (!File.Exists(exe)) return false;
        var info = FileVersionInfo.GetVersionInfo(exe);
        return info.ProductName == "quavoro" && info.CompanyName == "quavoro";
    }

    /// <summary>
    /// Overwrites any existing values under the key, so registering a new directory replaces the
    /// previously recorded install location.
    /// </summary>
    public static void Register(string directory)
    {
        var installDirectory = Path.GetFullPath(directory);
        var mainExe = Path.Combine(installDirectory, "quavoro.exe");
        var versionSource = Path.Combine(installDirectory, "client", "quavoro.dll");
        // Older layouts without client\quavoro.dll take the displayed version from the main
        // executable.
        if (!File.Exists(versionSource)) versionSource = mainExe;
        var uninstallExe = Path.Combine(installDirectory, "卸载夏日忍界.exe");
        using var key = Registry.CurrentUser.CreateSubKey(Key)!;
        key.SetValue("DisplayName", "quavoro");
        key.SetValue("Publisher", "quavoro");
        key.SetValue("InstallLocation", installDirectory);
        key.SetValue("DisplayIcon", mainExe);
        key.SetValue("DisplayVersion", FileVersionInfo.GetVersionInfo(versionSource).ProductVersion ?? "");
        // The path is quoted so the command still works when the install path contains spaces; the
        // quiet variant appends /silent.
        var command = "\"" + uninstallExe + "\"";
        key.SetValue("UninstallString", command);
        key.SetValue("QuietUninstallString", command + " /silent");
        // NoModify and NoRepair hide those options in the Windows uninstall list, leaving only
        // uninstall.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Shortcuts pointing into the directory are removed every time. The registry entry is deleted
    /// only when it still names this directory, so removing an old copy leaves a different current
    /// install registered.
    /// </summary>
    public static void RemoveIfCurrent(string directory)
    {
        RemoveShortcuts(directory);
        string? current;
        using (var key = Registry.CurrentUser.OpenSubKey(Key))
            current = key?.GetValue("InstallLocation") as string;
        if (string.Equals(current, Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase))
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
    }

    static void RemoveShortcuts(string directory)
    {
        var target = Path.GetFullPath(directory);
        var group = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "quavoro");
        foreach (var shortcut in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "quavoro.lnk"),
            Path.Combine(group, "quavoro.lnk"), Path.Combine(group, "卸载夏日忍界.lnk")
        })
        {
            if (!File.Exists(shortcut)) continue;
            object? shell = null;
            object? link = null;
            try
            {
                // The shortcut target is read late-bound through the WScript.Shell COM object; if
                // that ProgID is missing the shortcut is left alone, and continue still runs the
                // finally block.
                var type = Type.GetTypeFromProgID("WScript.Shell");
                if (type == null) continue;
                shell = Activator.CreateInstance(type);
                link = type.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object?[] { shortcut });
                var targetPath = link!.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, link, null) as string;
                // Only shortcuts aimed at this directory's main or uninstall executable are
                // deleted, so a same-named shortcut for another install folder survives.
                if (!string.IsNullOrEmpty(targetPath) && (
                    string.Equals(Path.GetFullPath(targetPath), Path.Combine(target, "quavoro.exe"), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFullPath(targetPath), Path.Combine(target, "卸载夏日忍界.exe"), StringComparison.OrdinalIgnoreCase)))
                    File.Delete(shortcut);
            }
            finally
            {
                if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
        // The Start menu folder is removed only when empty, leaving anything else placed in it.
        if (Directory.Exists(group) && Directory.GetFileSystemEntries(group).Length == 0) Directory.Delete(group, false);
    }

    /// <summary>
    /// Throws if any process named quavoro runs from this directory's executable; copies running
    /// from other folders are ignored.
    /// </summary>
    public static void EnsureNotRunning(string directory)
    {
        var expected = Path.GetFullPath(Path.Combine(directory, "quavoro.exe"));
        foreach (var process in Process.GetProcessesByName("quavoro"))
        using (process)
        {
            string? path;
            // InvalidOperationException means the process has already exited, so it is skipped;
            // Win32Exception, such as access denied, leaves the path unknown, so the method fails
            // rather than guess.
            try { path = process.MainModule!.FileName; }
            catch (InvalidOperationException) { continue; }
            catch (System.ComponentModel.Win32Exception) { throw new IOException("无法确认客户端是否已经退出，请关闭所有游戏窗口后重试。"); }
            if (string.Equals(path, expected, StringComparison.OrdinalIgnoreCase))
                throw new IOException("此安装目录仍有游戏或登录器运行，请关闭全部相关窗口后重试；现有文件未替换。");
        }
    }

    public static string NewRollbackPath(string directory)
    {
        // Keep the previous package outside the player's visible install tree. The trailing
        // separator is trimmed so the parent is the install folder's parent, not the folder itself.
        var target = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        var parent = Path.GetDirectoryName(target)!;
        var backups = Path.Combine(parent, ".夏日忍界更新备份");
        Directory.CreateDirectory(backups);
        // Refuses a backup folder that is a reparse point, such as a junction or symlink, so
        // backups are not written through a link into another location.
        if ((File.GetAttributes(backups) & FileAttributes.ReparsePoint) != 0) throw new IOException("更新备份目录不能是链接。");
        File.SetAttributes(backups, File.GetAttributes(backups) | FileAttributes.Hidden);
        // For C:\Games\Client the result is C:\Games\ plus the hidden backup folder plus Client-
        // followed by 32 hex digits, so every backup gets a distinct name.
        return Path.Combine(backups, Path.GetFileName(target) + "-" + Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// The lock file sits in the parent folder beside the backup folder. FileShare.None makes a
    /// second open fail with IOException while the returned stream is held, so the caller must keep
    /// it open for the whole update and dispose it to release the lock.
    /// </summary>
    public static FileStream LockInstallation(string directory)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar))!;
        return new FileStream(Path.Combine(parent, ".summer-ninja-update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Deletes every backup of this install folder except keep, and does nothing when keep is null
    /// or no backup folder exists. Failures are reported through the callback rather than thrown,
    /// both per backup and for the whole pass.
    /// </summary>
    public static void PruneBackups(string directory, string? keep, Action<string> report)
    {
        var target = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        var backupRoot = Path.Combine(Path.GetDirectoryName(target)!, ".夏日忍界更新备份");
        if (!Directory.Exists(backupRoot) || keep == null) return;
        try
        {
            AssertNoLinks(backupRoot);
            var prefix = Path.GetFileName(target) + "-";
            foreach (var old in Directory.GetDirectories(backupRoot))
            {
                var name = Path.GetFileName(old);
                // For folder Client the prefix is Client-, so Client- plus 32 hex digits is a
                // candidate, while Client-copy or ClientOld- names are skipped, as is the keep
                // folder itself.
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                    !Guid.TryParseExact(name.Substring(prefix.Length), "N", out _) ||
                    string.Equals(Path.GetFullPath(old), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase)) continue;
                try { RemoveOldPackage(old); }
                catch (Exception ex) { report("保留未能安全清理的旧备份: " + ex.Message); }
            }
        }
        catch (Exception ex) { report("备份清理未完成: " + ex.Message); }
    }

    static void RemoveOldPackage(string root)
    {
        // Deletes only the files listed in the backup's own manifest and then any folders left
        // empty, so unlisted content stays, and a backup without a manifest is left whole.
        AssertNoLinks(root);
        var manifest = Path.Combine(root, "client", "package-files.txt");
        AssertNoLinks(manifest);
        if (!File.Exists(manifest)) return;
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var relative in File.ReadAllLines(manifest))
        {
            // Each manifest line must be relative, with no '..' and no drive colon, and its full
            // path must lie inside root; any bad line aborts before anything is deleted.
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains("..") || relative.Contains(":")) throw new IOException("旧备份清单路径无效");
            var full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("旧备份清单越界");
            AssertNoLinks(full);
            paths.Add(full);
        }
        // A manifest lacking the main or the uninstall executable counts as incomplete, and
        // nothing is deleted.
        if (!paths.Contains(Path.Combine(root, "quavoro.exe")) || !paths.Contains(Path.Combine(root, "卸载夏日忍界.exe"))) throw new IOException("旧备份清单不完整");
        // Also refuses while a process still runs from the backup's own executable.
        EnsureNotRunning(root);
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            if (File.Exists(path)) File.Delete(path);
            var parent = Path.GetDirectoryName(path);
            // Collects every ancestor folder of each file up to, but not including, root.
            while (parent != null && parent.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                directories.Add(parent);
                parent = Path.GetDirectoryName(parent);
            }
        }
        File.Delete(manifest);
        directories.Add(Path.Combine(root, "client"));
        directories.Add(root);
        var ordered = new List<string>(directories);
        // Sorting by descending path length deletes children before parents, e.g. root\client\data
        // before root\client before root; a folder still holding unlisted files is kept.
        ordered.Sort((a, b) => b.Length.CompareTo(a.Length));
        foreach (var directory in ordered)
        {
            if (!Directory.Exists(directory)) continue;
            if (Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory, false);
        }
    }

    static void AssertNoLinks(string path)
    {
        // Walks from the path up to the drive root and throws on the first existing entry that is
        // a reparse point, so a link anywhere above also blocks cleanup; missing entries are
        // skipped.
        for (var current = path; current != null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("拒绝清理重解析路径");
        }
    }
}

/// <summary>
/// Immutable records pairing a URL or path with an expected length in bytes and a SHA-256 string,
/// compared by value as records are.
/// </summary>
public sealed record UpdatePackage(string Url, long Bytes, string Sha256);
public sealed record UpdateFile(string Path, long Bytes, string Sha256);
