/*
 * Shared test helpers. They find the repository root and the built updater from the test output
 * folder, make unique temporary folders, write placeholder files, and publish a client through
 * PublishExample.
 */
using quavoro.发布示例;
using Xunit;

namespace quavoro.Tests;

internal static class TestFiles
{
    // The tests run from tests/bin/<configuration>/net8.0.
    private static readonly DirectoryInfo Output = new(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
    /// <summary>
    /// Four parents up from the output folder is the repository root, for example
    /// repo/tests/bin/Debug/net8.0 gives repo.
    /// </summary>
    public static readonly string Root = Output.Parent!.Parent!.Parent!.Parent!.FullName;
    /// <summary>
    /// Output.Parent.Name is the configuration folder, so the updater is taken from the same
    /// configuration as the tests.
    /// </summary>
    public static readonly string UpdaterDll = Path.Combine(Root, "quavoro.更新器", "bin", Output.Parent!.Name,
        "net8.0-windows", "quavoro.更新器.dll");

    public static string NewDirectory()
    {
        // Format "N" gives 32 hex digits with no dashes, so every call gets a fresh folder under
        // quavoro-tests.
        var path = Path.Combine(Path.GetTempPath(), "quavoro-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string WriteFiles(string root, params string[] relativePaths)
    {
        foreach (var relative in relativePaths)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each file's text is "content of " plus its relative path, so files differ and their
            // lengths are predictable.
            File.WriteAllText(path, "content of " + relative);
        }
        return root;
    }

    // Publishes a client folder with the library's example, as the README's start does.
    public static void Publish(string client, string site, string baseUrl, string keyPath) =>
        Assert.Equal(0, PublishExample.Main([client, site, baseUrl, "1.0.0", "build-1", keyPath]));
}
