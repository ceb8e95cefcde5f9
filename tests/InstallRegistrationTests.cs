/*
 * Tests InstallRegistration's installation lock, the folder its rollback paths go to, and backup
 * pruning, all against temporary folders from TestFiles. The tests never create the install folder
 * itself; they only pass its path. The pruning test lays out three backups beside the install,
 * each holding the same files and its own package-files.txt list, then checks which files survive
 * and how many reports come back.
 */
using quavoro.更新公共;
using Xunit;

namespace quavoro.Tests;

public sealed class InstallRegistrationTests
{
    [Fact]
    public void LockInstallationIsExclusiveWhileHeld()
    {
        var install = Path.Combine(TestFiles.NewDirectory(), "quavoro");
        // While the using block holds the first lock, a second LockInstallation on the same path
        // must throw IOException; the Dispose inside the lambda only matters if it succeeds.
        using (InstallRegistration.LockInstallation(install))
            Assert.Throws<IOException>(() => InstallRegistration.LockInstallation(install).Dispose());
        // The using block has disposed the first lock, so locking again must now succeed, which
        // shows Dispose releases it.
        InstallRegistration.LockInstallation(install).Dispose();
    }

    [Fact]
    public void TrailingSeparatorNamesTheSameBackupFolderAndLock()
    {
        var install = Path.Combine(TestFiles.NewDirectory(), "quavoro");
        var trailing = install + Path.DirectorySeparatorChar;
        // Only the parent folders of two fresh rollback paths are compared, so a trailing
        // separator must not change where backups are placed.
        Assert.Equal(Path.GetDirectoryName(InstallRegistration.NewRollbackPath(install)),
            Path.GetDirectoryName(InstallRegistration.NewRollbackPath(trailing)));
        // A lock taken through the trailing-separator spelling must block one taken through the
        // plain spelling.
        using (InstallRegistration.LockInstallation(trailing))
            Assert.Throws<IOException>(() => InstallRegistration.LockInstallation(install).Dispose());
    }

    [Fact]
    public void PruneBackupsRemovesOnlyListedFilesOfCompleteOldBackups()
    {
        var install = Path.Combine(TestFiles.NewDirectory(), "quavoro");
        var (old, incomplete, kept) = (InstallRegistration.NewRollbackPath(install),
            InstallRegistration.NewRollbackPath(install), InstallRegistration.NewRollbackPath(install));
        // The uninstaller, the second executable that a package list must name, carries the same
        // product name as the backup folder ".<name>更新备份".
        var uninstaller = "卸载" + Path.GetFileName(Path.GetDirectoryName(old))![1..^4] + ".exe";
        // A backup counts as complete when its list names all three entries; the incomplete one
        // lists only the launcher.
        string[] complete = ["quavoro.exe", uninstaller, "client/a.dll"];
        foreach (var (backup, listed) in new[] { (old, complete), (incomplete, complete[..1]), (kept, complete) })
        {
            // Every backup gets all listed files plus a save file that no list names, so pruning
            // must leave that file alone.
            TestFiles.WriteFiles(backup, [.. complete, "saves/player.dat"]);
            File.WriteAllLines(Path.Combine(backup, "client", "package-files.txt"), listed);
        }
        var reports = new List<string>();

        // kept is passed as the backup to spare, and reports collects each message through the
        // callback.
        InstallRegistration.PruneBackups(install, kept, reports.Add);

        Assert.Equal(Path.Combine(old, "saves", "player.dat"), Assert.Single(Directory.GetFiles(old, "*", SearchOption.AllDirectories)));
        // Only "saves" is left at the top of old, so the client folder is gone along with its
        // package-files.txt.
        Assert.Equal(["saves"], Directory.GetFileSystemEntries(old).Select(Path.GetFileName));
        // The incomplete backup keeps its uninstaller because its list does not name it.
        Assert.True(File.Exists(Path.Combine(incomplete, uninstaller)));
        Assert.True(File.Exists(Path.Combine(kept, "client", "a.dll")));
        Assert.Single(reports);
    }
}
