/*
 * Starts the built updater DLL with dotnet exec and the stub runtimeconfig, and reads back its
 * exit code and log file. The updater points at a StaticServer that serves a site folder published
 * by PublishExample. Each test instance first copies the stub client into a fresh games/quavoro
 * install folder. The tests cover a build that is already current, a manifest signed by a foreign
 * key, and an update that cannot start, checking exit codes 0, 10 and 20, log markers, and the
 * install's file list.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using quavoro.更新公共;
using Xunit;

namespace quavoro.Tests;

/// <summary>Runs the built updater the way the README's start does, against a loopback server.</summary>
public sealed class UpdaterProcessTests
{
    private static readonly string StubClient = Path.Combine(TestFiles.Root, "stubs", "client");
    private static readonly string StubKey = Path.Combine(TestFiles.Root, "stubs", "update-signing-key.pem");
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own root, site and install.
    /// </summary>
    private readonly string _root = TestFiles.NewDirectory();
    private readonly string _site;
    private readonly string _install;

    public UpdaterProcessTests()
    {
        _site = Path.Combine(_root, "site");
        _install = Path.Combine(_root, "games", "quavoro");
        // File.Copy keeps the stand-in launcher's exec bit.
        UpdateContract.CopyDirectory(StubClient, _install);
    }

    [Fact]
    public void AlreadyCurrentRestartsTheClientAndDownloadsNoPackage()
    {
        using var server = new StaticServer(_site);
        // The site is published from the same stub client that is installed, while the updater is
        // given build-0 and the manifest says build-1.
        TestFiles.Publish(StubClient, _site, server.BaseUrl, StubKey);

        var (exitCode, log) = RunUpdater(server.BaseUrl);

        Assert.Equal(0, exitCode);
        Assert.Contains("ALREADY_CURRENT", log);
        // Only the manifest and its signature were requested; package.zip never was.
        Assert.Equal(["update-manifest.json", "update-manifest.sig"], server.Requests);
    }

    [Fact]
    public void ManifestSignedByAnotherKeyFails()
    {
        // This key is not the stub key, so the signature names the same key ID but cannot verify.
        var otherKey = Path.Combine(_root, "other-key.pem");
        using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            File.WriteAllText(otherKey, key.ExportPkcs8PrivateKeyPem());
        using var server = new StaticServer(_site);
        TestFiles.Publish(NewClient(), _site, server.BaseUrl, otherKey);
        var before = UpdateContract.EnumerateFiles(_install);

        var (exitCode, log) = RunUpdater(server.BaseUrl);

        Assert.Equal(10, exitCode);
        Assert.Contains("FAIL System.Security.Cryptography.CryptographicException", log);
        // The failed run must leave the install's file list unchanged.
        Assert.Equal(before, UpdateContract.EnumerateFiles(_install));
    }

    [Fact]
    public void UpdateThatDoesNotComeUpRollsBackEachTime()
    {
        using var server = new StaticServer(_site);
        // Unpacked from a zip, the new launcher has no exec bit here and cannot start.
        TestFiles.Publish(NewClient(), _site, server.BaseUrl, StubKey);
        var before = UpdateContract.EnumerateFiles(_install);

        // Running twice shows that a rollback leaves the install ready for the same update to fail
        // and roll back again.
        for (var run = 1; run <= 2; run++)
        {
            var (exitCode, log) = RunUpdater(server.BaseUrl);
            Assert.Equal(20, exitCode);
            Assert.Contains("ROLLBACK_RESTORED", log);
            Assert.Equal(before, UpdateContract.EnumerateFiles(_install));
        }
        // Each failed run leaves one quavoro.failed-* folder beside the install, so two runs leave
        // two.
        Assert.Equal(2, Directory.GetDirectories(Path.GetDirectoryName(_install)!, "quavoro.failed-*").Length);
    }

    private string NewClient()
    {
        var client = Path.Combine(_root, "new-client");
        UpdateContract.CopyDirectory(StubClient, client);
        // The extra client/version.txt makes the new client's file list differ from the installed
        // one.
        return TestFiles.WriteFiles(client, "client/version.txt");
    }

    private (int ExitCode, string Log) RunUpdater(string baseUrl)
    {
        var log = Path.Combine(_root, "logs", Guid.NewGuid().ToString("N") + ".log");
        // "true" exits at once, so its PID names a process that has already ended and --wait-pid
        // has nothing to wait for.
        using var exited = Process.Start("true");
        exited.WaitForExit();
        // ArgumentList passes each argument separately, so the paths need no quoting.
        var start = new ProcessStartInfo("dotnet");
        foreach (var argument in new[] { "exec", "--runtimeconfig",
                     Path.Combine(TestFiles.Root, "stubs", "quavoro.更新器.runtimeconfig.json"), TestFiles.UpdaterDll,
                     "--quiet", "--manifest-url", baseUrl + "update-manifest.json", "--install-dir", _install,
                     "--launcher-path", Path.Combine(_install, "quavoro.exe"), "--wait-pid", exited.Id.ToString(),
                     "--current-build-id", "build-0", "--log-path", log })
            start.ArgumentList.Add(argument);
        using var updater = Process.Start(start)!;
        // The updater gets two minutes; if it hangs, the assert fails instead of the test
        // blocking.
        Assert.True(updater.WaitForExit(TimeSpan.FromMinutes(2)));
        return (updater.ExitCode, File.ReadAllText(log));
    }

    /// <summary>Serves the files of one folder on a free loopback port and records the paths asked for.</summary>
    private sealed class StaticServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public List<string> Requests { get; } = [];
        public string BaseUrl { get; }

        public StaticServer(string directory)
        {
            // Port 0 asks the OS for a free port; the probe stops so HttpListener can bind that
            // port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // The trailing '/' is required for an HttpListener prefix, and RunUpdater appends the
            // manifest name directly after it.
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // Requests are served on a background task that runs until the listener stops
            // listening.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // The URL path without its leading '/' is both recorded and looked up inside
                    // the served folder.
                    var name = context.Request.Url!.AbsolutePath.TrimStart('/');
                    // Requests is written from the serving task, so the add is locked.
                    lock (Requests) Requests.Add(name);
                    var path = Path.Combine(directory, name);
                    // Existing files are sent whole; anything else answers 404.
                    if (File.Exists(path)) await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener ends IsListening, which stops the serving loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
