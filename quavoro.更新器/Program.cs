/*
 * Updates an installed client directory from a signed manifest, or, when started with no
 * arguments, relaunches a cached copy of itself to do so. Main parses "--key value" options into
 * an UpdateRequest and loops over ApplyAsync, retrying only when the progress window's failure
 * prompt returns true, and maps failures to user messages and exit codes (0 success, 20 rolled
 * back, 10 otherwise). ApplyAsync holds an installation lock, downloads the manifest and its
 * signature and checks them against an embedded public key. It then either restarts the entrypoint
 * when the installed files already match, or downloads, hashes, extracts and stages the package
 * beside the install directory. ApplyPreparedTree swaps directories by rename, waits for a health
 * token from the restarted client, and on failure moves the new tree aside and restores the
 * backup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using quavoro.更新公共;

namespace quavoro.更新器;

internal static class Program
{
    /// <summary>
    /// Both the manifest's SigningKeyId and the signature file's KeyId must equal this exactly
    /// (ordinal comparison) before the signature bytes are checked at all.
    /// </summary>
    private const string EmbeddedKeyId = "summer-ninja-update-20260818";

    [STAThread]
    private static async Task<int> Main(string[] args)
    {
        // Passing "--progress-preview" as the only argument shows the progress window with fixed
        // sample values for 15 seconds and exits with 0, without touching any installation.
        if (args.SequenceEqual(["--progress-preview"]))
        {
            using var preview = new UpdateProgressWindow();
            preview.SetVersion("1.3.4");
            preview.Report(46, "已下载 18.0 / 35.0 MB");
            await Task.Delay(TimeSpan.FromSeconds(15));
            return 0;
        }
        // With no arguments the updater was started by hand; any exception from StartManualUpdate
        // is shown in a message box and the process exits with 10.
        if (args.Length == 0)
        {
            try { return StartManualUpdate(); }
            catch (Exception error) { NativeMessageBox.Show(error.Message, 16u); return 10; }
        }
        // Parse and FromOptions run outside the retry loop's try, so a malformed or incomplete
        // argument list ends Main with an exception rather than one of the exit codes.
        var options = UpdaterOptions.Parse(args);
        var quiet = options.Has("quiet");
        // Without --log-path each run writes to its own file, named by local start time, under the
        // local application data folder.
        var rawLogPath = options.Get("log-path") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "quavoro", "updates", $"updater-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.log");
        using var log = new UpdateLog(rawLogPath);
        // With --quiet no window exists, so every progress?. call is skipped and a failure can
        // never be retried; the loop runs exactly once.
        using var progress = quiet ? null : new UpdateProgressWindow();
        var request = UpdateRequest.FromOptions(options);
        // Each pass starts again from the manifest download; the loop repeats only when the user
        // accepts the retry offered by ShowFailureAsync.
        while (true)
        {
            try
            {
                progress?.Reset();
                log.Write($"START manifest={request.ManifestUrl} install={request.InstallDirectory} waitPid={request.WaitPid}");
                var result = await ApplyAsync(request, log, progress);
                log.Write($"PASS buildId={result.BuildId} backup={result.BackupDirectory}");
                if (!quiet)
                {
                    progress?.Report(100, result.AlreadyCurrent ? "已是最新版本，无需重复下载" : "本次更新已完成");
                    await Task.Delay(1200);
                }
                return 0;
            }
            catch (UpdateRolledBackException failure)
            {
                // A rolled-back failure leaves the previous version in place and exits with 20; a
                // failed rollback arrives as AggregateException and goes to the general catch
                // instead.
                log.Write($"ROLLBACK_PASS {failure.Message}");
                if (progress is not null && await progress.ShowFailureAsync("已恢复原来的版本",
                        "这次更新未能顺利完成，原版本已恢复。")) continue;
                return 20;
            }
            catch (Exception failure)
            {
                log.Write($"FAIL {failure}");
                // Order decides the message: HttpClient's own timeout surfaces as
                // TaskCanceledException, an OperationCanceledException, so it gets the waiting
                // message; DirectoryNotFoundException and FileNotFoundException derive from
                // IOException and get the file-in-use message; AggregateException falls to the
                // default.
                var message = failure switch
                {
                    OperationCanceledException or TimeoutException => "等待时间有些长，请检查网络后重试。",
                    HttpRequestException => "暂时连接不上更新服务，请检查网络后重试。",
                    CryptographicException or InvalidDataException => "下载的更新未能通过检查，请重新下载。",
                    IOException => "更新文件暂时被占用，请关闭其他游戏或更新窗口后重试。",
                    _ => "更新暂未完成，请重试；如仍有问题，请联系客服。"
                };
                if (progress is not null && await progress.ShowFailureAsync("更新暂未完成", message)) continue;
                // Leaving the loop reaches the final return, so every unretried general failure
                // exits with 10.
                break;
            }
        }
        return 10;
    }

    /// <summary>
    /// Refuses to run unless the game executable sits beside the updater and no process of that
    /// name runs from this directory, then starts a copy of the updater from a cache folder outside
    /// the install directory, so no running executable lives inside the directory that will be
    /// moved; this process returns 0 at once.
    /// </summary>
    private static int StartManualUpdate()
    {
        var current = Environment.ProcessPath ?? throw new IOException("找不到更新器");
        var installDirectory = Path.GetDirectoryName(current)!;
        var game = Path.Combine(installDirectory, "quavoro.exe");
        if (!File.Exists(game)) throw new IOException("请在客户端安装目录中运行更新器");
        // A process whose module path cannot be read (access denied or already exited) leaves path
        // null and is ignored, so only a confirmed path match with this directory's executable
        // blocks the update.
        foreach (var process in Process.GetProcessesByName("quavoro"))
        {
            using (process)
            {
                string? path = null;
                try { path = process.MainModule?.FileName; }
                catch (Win32Exception) { } catch (InvalidOperationException) { }
                if (string.Equals(path, game, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("请先关闭本目录的游戏和登录器，再运行更新器");
            }
        }
        // The cache folder is named by the updater's SHA-256, so each distinct updater build gets
        // its own copy; an existing copy is reused only if its hash still matches, and the result
        // is hashed once more before starting it.
        var updaterHash = UpdateContract.ComputeSha256(current);
        var cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "quavoro", "updater-cache", updaterHash);
        Directory.CreateDirectory(cacheDirectory);
        var cachedCopy = Path.Combine(cacheDirectory, Path.GetFileName(current));
        if (!File.Exists(cachedCopy) || UpdateContract.ComputeSha256(cachedCopy) != updaterHash)
            File.Copy(current, cachedCopy, overwrite: true);
        if (UpdateContract.ComputeSha256(cachedCopy) != updaterHash) throw new IOException("更新器复制校验失败");
        const string ManifestUrl = "https://updates.example/rc1/launcher/latest/update-manifest.json";
        var start = new ProcessStartInfo(cachedCopy)
        {
            UseShellExecute = false,
            WorkingDirectory = cacheDirectory,
        };
        // The child gets this process's id as --wait-pid, so it waits for this process, which
        // exits right after Process.Start returns.
        foreach (var argument in new[] { "--manifest-url", ManifestUrl, "--install-dir", installDirectory,
                                          "--launcher-path", game, "--wait-pid", Environment.ProcessId.ToString(),
                                          "--current-build-id", "manual" })
            start.ArgumentList.Add(argument);
        Process.Start(start)?.Dispose();
        return 0;
    }

    /// <summary>
    /// Runs one full update attempt; every exit path releases the lock, HTTP client and timeout,
    /// and the temporary work folder is removed in the outer finally.
    /// </summary>
    private static async Task<UpdateResult> ApplyAsync(UpdateRequest request, UpdateLog log,
        UpdateProgressWindow? progress)
    {
        UpdateContract.ValidateDownloadUri(request.ManifestUrl);
        // The lock stream stays open for the whole attempt and is handed to ApplyPreparedTree,
        // which writes the pid and build id into it.
        using var installationLock = InstallRegistration.LockInstallation(request.InstallDirectory);
        // One five-minute budget starts here and covers the manifest, the signature and the
        // package; only the package download pushes the deadline forward, once per received block.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        progress?.Report(2, "正在连接更新服务");
        var manifestUri = new Uri(request.ManifestUrl);
        // Relative resolution replaces the manifest's last path segment, so
        // ".../latest/update-manifest.json" yields ".../latest/update-manifest.sig" in the same
        // folder.
        var signatureUri = new Uri(manifestUri, "update-manifest.sig");
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var manifestBytes = await DownloadBytesAsync(client, manifestUri, log, timeout.Token);
        var signatureBytes = await DownloadBytesAsync(client, signatureUri, log, timeout.Token);
        var manifest = UpdateContract.ParseManifest(manifestBytes);
        var signature = UpdateContract.ParseSignature(signatureBytes);
        // The key ids are compared first, so a manifest naming another key fails even with a valid
        // signature; a malformed base64 signature throws FormatException, which reaches Main's
        // default message.
        if (!string.Equals(manifest.SigningKeyId, EmbeddedKeyId, StringComparison.Ordinal) ||
            !string.Equals(signature.KeyId, EmbeddedKeyId, StringComparison.Ordinal) ||
            !UpdateContract.VerifySignature(manifestBytes, Convert.FromBase64String(signature.Signature),
                ReadEmbeddedPublicKey()))
            throw new CryptographicException("更新清单数字签名验证失败");
        log.Write($"SIGNATURE_PASS keyId={EmbeddedKeyId} buildId={manifest.BuildId}");
        progress?.SetVersion(manifest.Version);
        progress?.Report(5, "正在检查是否需要更新");
        // When the installed files already match, nothing is downloaded: the launcher is still
        // awaited and the entrypoint restarted under the same health check, and the result carries
        // an empty backup directory.
        if (UpdateContract.InstalledFilesMatch(request.InstallDirectory, manifest.Files))
        {
            await WaitForProcessExitAsync(request.WaitPid, TimeSpan.FromSeconds(90), log);
            InstallRegistration.EnsureNotRunning(request.InstallDirectory);
            var entrypoint = UpdateContract.ResolveUnderRoot(request.InstallDirectory, manifest.Entrypoint);
            // The token is 24 random bytes written as 48 hex characters; the client must put
            // exactly this text into the file named here.
            var healthFile = Path.Combine(Path.GetTempPath(), $"summer-ninja-health-{Guid.NewGuid():N}");
            var healthToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            try
            {
                using var process = StartEntrypoint(entrypoint,
                    [.. manifest.RestartArguments, "--update-no-auto", "--update-health-file", healthFile,
                        "--update-health-token", healthToken]);
                progress?.Report(95, "已是最新版本，无需重复下载");
                WaitForHealthSignal(process, healthFile, healthToken, manifest.StartupTimeoutSeconds);
                log.Write($"ALREADY_CURRENT buildId={manifest.BuildId} verifiedFiles={manifest.Files.Count} restartedPid={process.Id} downloadSkipped=true");
            }
            finally { try { File.Delete(healthFile); } catch { } }
            return new UpdateResult(manifest.BuildId, string.Empty, AlreadyCurrent: true);
        }
        // A fresh GUID-named folder per attempt keeps retries from colliding with leftovers; the
        // outer finally deletes it and only logs a failure to do so.
        var workRoot = Path.Combine(Path.GetTempPath(), "quavoro-updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workRoot);
        var packagePath = Path.Combine(workRoot, "package.zip");
        var staging = Path.Combine(workRoot, "staging");
        try
        {
            await DownloadFileAsync(client, new Uri(manifest.Package.Url), packagePath,
                manifest.Package.Bytes, log, progress, timeout);
            progress?.Report(72, "下载完成，正在检查更新文件");
            var info = new FileInfo(packagePath);
            // The length is checked before the hash is computed, and the hex digest is compared
            // case-insensitively, so the manifest may use either letter case.
            if (info.Length != manifest.Package.Bytes ||
                !string.Equals(UpdateContract.ComputeSha256(packagePath), manifest.Package.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("更新包长度或 SHA-256 校验失败");
            log.Write($"PACKAGE_PASS bytes={info.Length} sha256={manifest.Package.Sha256}");
            progress?.Report(76, "正在整理更新文件");
            UpdateContract.ExtractVerifiedZip(packagePath, staging, manifest.Files);
            log.Write($"STAGING_PASS files={manifest.Files.Count}");
            progress?.Report(80, "正在准备游戏所需组件");
            DesktopRuntime.EnsureForPackage(staging, message =>
            {
                log.Write(message);
                progress?.Report(80, "正在准备游戏所需组件，请稍候");
            });
            // The incoming tree is built in the install directory's parent, so the later
            // Directory.Move calls are renames within one volume; Directory.Move across volumes
            // throws IOException.
            var incoming = PrepareIncomingTree(request.InstallDirectory, manifest, staging, log);
            try
            {
                progress?.Report(85, "正在等待原登录器关闭");
                // The launcher is awaited only after the package is downloaded, verified and
                // staged, so it stays open during the slow part.
                await WaitForProcessExitAsync(request.WaitPid, TimeSpan.FromSeconds(90), log);
                return ApplyPreparedTree(request, manifest, incoming, log, installationLock, progress);
            }
            finally
            {
                // After a successful apply the incoming tree has been moved into place, so Exists
                // is false here and nothing is deleted.
                if (Directory.Exists(incoming)) Directory.Delete(incoming, recursive: true);
            }
        }
        finally
        {
            try { if (Directory.Exists(workRoot)) Directory.Delete(workRoot, recursive: true); }
            catch (Exception error) { log.Write($"CLEANUP_WARN {error.Message}"); }
        }
    }

    /// <summary>
    /// Copies the staged files into a sibling of the install directory and verifies them against
    /// the manifest; on any failure the partial tree is removed before rethrowing.
    /// </summary>
    private static string PrepareIncomingTree(string installDirectory, UpdateManifest manifest,
        string staging, UpdateLog log)
    {
        // Trimming separators makes GetParent and GetFileName act on the directory itself:
        // "C:\Games\X\" becomes "C:\Games\X", parent "C:\Games", incoming
        // "C:\Games\X.incoming-<guid>"; a drive root has no parent and throws.
        var current = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(current)) throw new DirectoryNotFoundException($"客户端安装目录不存在: {current}");
        var parent = Directory.GetParent(current)?.FullName
            ?? throw new InvalidOperationException("客户端安装目录没有可用父目录");
        var incoming = Path.Combine(parent, Path.GetFileName(current) + ".incoming-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(incoming);
        try
        {
            UpdateContract.CopyDirectory(staging, incoming);
            UpdateContract.VerifyTree(incoming, manifest.Files);
            log.Write($"INCOMING_PASS path={incoming}");
            return incoming;
        }
        catch
        {
            if (Directory.Exists(incoming)) Directory.Delete(incoming, recursive: true);
            throw;
        }
    }

    /// <summary>
    /// Swaps the verified incoming tree into place by two renames, restarts the client and requires
    /// its health token; a failure after the first rename moves everything back and throws
    /// UpdateRolledBackException.
    /// </summary>
    private static UpdateResult ApplyPreparedTree(UpdateRequest request, UpdateManifest manifest,
        string incoming, UpdateLog log, FileStream updateLock, UpdateProgressWindow? progress)
    {
        var current = Path.GetFullPath(request.InstallDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(current)) throw new DirectoryNotFoundException($"客户端安装目录不存在: {current}");
        var parent = Directory.GetParent(current)?.FullName
            ?? throw new InvalidOperationException("客户端安装目录没有可用父目录");
        var rollback = InstallRegistration.NewRollbackPath(current);
        // The GUID suffix keeps failed trees from successive attempts apart, even two failures in
        // the same second.
        var failedTree = Path.Combine(parent,
            $"{Path.GetFileName(current)}.failed-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        // The catch filter reads this flag, so a failure before the first rename propagates
        // unchanged, since the install directory has not been touched.
        var currentMoved = false;
        Process? restarted = null;
        string? healthFile = null;
        try
        {
            progress?.Report(90, "正在安装新版本，请稍候");
            // The lock file is truncated and rewritten with this process's pid and the target
            // build id, and flushed to disk before any directory moves.
            updateLock.SetLength(0);
            updateLock.Write(Encoding.UTF8.GetBytes($"pid={Environment.ProcessId}\nbuildId={manifest.BuildId}\n"));
            updateLock.Flush(flushToDisk: true);
            InstallRegistration.EnsureNotRunning(current);
            // If the second rename fails, currentMoved is already true and current does not exist,
            // so rollback only moves the backup back.
            Directory.Move(current, rollback);
            currentMoved = true;
            Directory.Move(incoming, current);
            // The tree is verified again at its final path, so a fault in the rename triggers
            // rollback before the client is launched.
            UpdateContract.VerifyTree(current, manifest.Files);
            log.Write($"INSTALL_PASS backup={rollback}");
            var entrypoint = UpdateContract.ResolveUnderRoot(current, manifest.Entrypoint);
            // This health file goes in the install directory's parent with a leading dot, unlike
            // the temp-folder path of the already-current branch.
            healthFile = Path.Combine(parent, ".summer-ninja-health-" + Guid.NewGuid().ToString("N"));
            var healthToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            restarted = StartEntrypoint(entrypoint,
                [.. manifest.RestartArguments, "--update-no-auto", "--update-health-file", healthFile,
                    "--update-health-token", healthToken]);
            progress?.Report(95, "安装完成，正在打开登录器");
            WaitForHealthSignal(restarted, healthFile, healthToken, manifest.StartupTimeoutSeconds);
            // The registration is rewritten only when FindExisting already points at this
            // directory, so installs registered elsewhere are left alone.
            if (string.Equals(InstallRegistration.FindExisting(), current, StringComparison.OrdinalIgnoreCase))
                InstallRegistration.Register(current);
            try { File.Delete(healthFile); } catch { }
            log.Write($"RESTART_PASS pid={restarted.Id} entrypoint={entrypoint} health=PASS");
            // Old backups are pruned only after the restart passed, so the rollback copy survives
            // every failed attempt.
            InstallRegistration.PruneBackups(current, rollback, message => log.Write(message));
            return new UpdateResult(manifest.BuildId, rollback);
        }
        catch (Exception failure) when (currentMoved)
        {
            log.Write($"APPLY_FAIL {failure.Message}");
            try
            {
                // The restarted client is stopped first so its open files cannot block moving the
                // failed tree away.
                StopFailedProcess(restarted, log);
                if (Directory.Exists(current)) MoveDirectoryWithRetry(current, failedTree, log);
                MoveDirectoryWithRetry(rollback, current, log);
                log.Write($"ROLLBACK_RESTORED restartSuppressed=true failedTree={failedTree}");
                // Thrown inside the try so the next catch rethrows it unchanged; an exception from
                // any rollback step is instead wrapped together with the original failure.
                throw new UpdateRolledBackException(failure.Message, failure);
            }
            catch (UpdateRolledBackException)
            {
                throw;
            }
            catch (Exception rollbackFailure)
            {
                throw new AggregateException("更新失败且自动回滚失败", failure, rollbackFailure);
            }
        }
        finally
        {
            // Cleanup is best effort and swallows errors so the original outcome or exception is
            // what the caller sees.
            if (Directory.Exists(incoming)) { try { Directory.Delete(incoming, recursive: true); } catch { } }
            if (!string.IsNullOrWhiteSpace(healthFile)) { try { File.Delete(healthFile); } catch { } }
            restarted?.Dispose();
        }
    }

    /// <summary>
    /// Does nothing when the failure came before the client was started; otherwise kills the whole
    /// process tree and waits for it, logging rather than throwing if that fails.
    /// </summary>
    private static void StopFailedProcess(Process? process, UpdateLog log)
    {
        if (process is null) return;
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            process.WaitForExit();
            log.Write($"FAILED_PROCESS_RELEASED pid={process.Id}");
        }
        catch (Exception error) { log.Write($"FAILED_PROCESS_RELEASE_WARN {error.Message}"); }
        finally { process.Dispose(); }
    }

    /// <summary>
    /// Makes up to 40 attempts 250 ms apart, about ten seconds in all; only IOException and
    /// UnauthorizedAccessException are retried, other errors propagate immediately, and success is
    /// logged only when it needed more than one attempt.
    /// </summary>
    private static void MoveDirectoryWithRetry(string source, string destination, UpdateLog log)
    {
        Exception? last = null;
        for (var attempt = 1; attempt <= 40; attempt++)
        {
            try
            {
                Directory.Move(source, destination);
                if (attempt > 1) log.Write($"MOVE_RETRY_PASS attempt={attempt} source={source} destination={destination}");
                return;
            }
            catch (IOException error) { last = error; }
            catch (UnauthorizedAccessException error) { last = error; }
            Thread.Sleep(250);
        }
        throw new IOException($"目录切换重试超时: {source} -> {destination}", last);
    }

    /// <summary>
    /// The working directory is set to the entrypoint's folder; Process.Start returning null is
    /// turned into an exception so callers always get a process.
    /// </summary>
    private static Process StartEntrypoint(string path, IReadOnlyCollection<string> arguments)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("启动入口不存在", path);
        var start = new ProcessStartInfo(path)
        {
            WorkingDirectory = Path.GetDirectoryName(path),
            UseShellExecute = true,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start) ?? throw new InvalidOperationException("启动客户端失败");
    }

    /// <summary>
    /// Waits for the token written by the restarted client. Merely
    /// seeing the Windows process does not mean the client is usable.
    /// </summary>
    private static void WaitForHealthSignal(Process process, string healthFile,
        string healthToken, int timeoutSeconds)
    {
        // Polls every 100 ms; an exit during the window or no matching token before the deadline
        // both throw, which triggers rollback in ApplyPreparedTree.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTimeOffset.UtcNow < deadline)
        {
            if (process.HasExited)
            {
                // Wait for the process to release its handles before the caller
                // restores the previous client.
                process.WaitForExit();
                throw new InvalidOperationException($"新版本在启动观察期内退出，exit={process.ExitCode}");
            }
            if (File.Exists(healthFile))
            {
                string content;
                // An IOException while the client is still writing counts as empty content, and
                // polling continues.
                try { content = File.ReadAllText(healthFile); }
                catch (IOException) { content = string.Empty; }
                // FixedTimeEquals returns false for different lengths, so content with a trailing
                // newline or whitespace does not count as a match.
                if (CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(content),
                        Encoding.UTF8.GetBytes(healthToken))) return;
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("新版本未在启动观察期内报告健康状态");
    }

    /// <summary>
    /// Reads the whole response body into memory after checking the status code and the final
    /// address after redirects.
    /// </summary>
    private static async Task<byte[]> DownloadBytesAsync(HttpClient client, Uri uri, UpdateLog log,
        CancellationToken cancellationToken)
    {
        log.Write($"DOWNLOAD {uri}");
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // HttpClient follows redirects by default, so the final address is validated as well.
        var final = response.RequestMessage?.RequestUri?.AbsoluteUri
            ?? throw new InvalidDataException("更新下载缺少最终地址");
        UpdateContract.ValidateDownloadUri(final);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    private static async Task DownloadFileAsync(HttpClient client, Uri uri, string destination,
        long expectedBytes, UpdateLog log, UpdateProgressWindow? progress, CancellationTokenSource timeout)
    {
        var cancellationToken = timeout.Token;
        UpdateContract.ValidateDownloadUri(uri.AbsoluteUri);
        log.Write($"DOWNLOAD {uri}");
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var final = response.RequestMessage?.RequestUri?.AbsoluteUri
            ?? throw new InvalidDataException("更新下载缺少最终地址");
        UpdateContract.ValidateDownloadUri(final);
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        // CreateNew makes an existing file at the destination an IOException instead of appending
        // to or overwriting it.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var buffer = new byte[64 * 1024];
        long received = 0;
        var lastPercent = -1;
        while (true)
        {
            var read = await input.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            // Each block received restarts the five minutes, so a slow download still completes
            // while one that stalls is cancelled.
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            received += read;
            // The overflow check runs before the write, so the file never exceeds the declared
            // size; with an expected size of 0, the first byte throws before any division below.
            if (received > expectedBytes) throw new InvalidDataException("更新下载超出签名声明的大小");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            // The download fills progress 10 to 70: 18 of 35 MB gives percent 51 and a window
            // value of 10 + 51 * 60 / 100 = 40.
            var percent = (int)(received * 100L / expectedBytes);
            // Reporting only when the integer percent changes caps the window updates and log
            // lines at about 101 per download.
            if (percent != lastPercent)
            {
                lastPercent = percent;
                progress?.Report(10 + percent * 60 / 100,
                    $"已下载 {received / 1_048_576.0:F1} / {expectedBytes / 1_048_576.0:F1} MB");
                log.Write($"DOWNLOAD_PROGRESS bytes={received} total={expectedBytes} percent={percent}");
            }
        }
        await output.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// An invalid pid or this process's own id throws ArgumentException before the try, so the
    /// catch below does not treat it as already exited.
    /// </summary>
    private static async Task WaitForProcessExitAsync(int pid, TimeSpan timeout, UpdateLog log)
    {
        if (pid <= 0 || pid == Environment.ProcessId) throw new ArgumentException("等待退出的登录器 PID 无效");
        try
        {
            using var process = Process.GetProcessById(pid);
            log.Write($"WAIT_PID pid={pid}");
            using var cancellation = new CancellationTokenSource(timeout);
            await process.WaitForExitAsync(cancellation.Token);
        }
        catch (ArgumentException) { log.Write($"WAIT_PID already-exited pid={pid}"); }
        catch (OperationCanceledException exception) { throw new TimeoutException("等待登录器退出超时", exception); }
    }

    /// <summary>
    /// Returns the PEM text of the embedded verification key, read as ASCII; a missing resource
    /// throws.
    /// </summary>
    private static string ReadEmbeddedPublicKey()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("quavoro.更新签名公钥.pem") ??
            throw new InvalidOperationException("更新验签公钥未嵌入升级器");
        using var reader = new StreamReader(stream, Encoding.ASCII);
        return reader.ReadToEnd();
    }

    private sealed record UpdateRequest(string ManifestUrl, string InstallDirectory,
        string LauncherPath, int WaitPid, string CurrentBuildId)
    {
        /// <summary>
        /// Every option is required; both paths are made absolute against the current directory and
        /// the pid must parse as an int.
        /// </summary>
        public static UpdateRequest FromOptions(UpdaterOptions options)
        {
            var manifest = ResolveManifestUrl(options.Required("manifest-url"));
            var installDirectory = Path.GetFullPath(options.Required("install-dir"));
            var launcherPath = Path.GetFullPath(options.Required("launcher-path"));
            if (!int.TryParse(options.Required("wait-pid"), out var waitPid))
                throw new ArgumentException("--wait-pid 无效");
            return new UpdateRequest(manifest, installDirectory, launcherPath, waitPid,
                options.Required("current-build-id"));
        }

        /// <summary>
        /// A URL whose path ends in ".json" is used as given; otherwise ".../channel/" becomes
        /// ".../channel/latest/update-manifest.json".
        /// </summary>
        private static string ResolveManifestUrl(string value)
        {
            UpdateContract.ValidateDownloadUri(value);
            var uri = new Uri(value);
            return uri.AbsolutePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? uri.AbsoluteUri
                : new Uri(uri.AbsoluteUri.TrimEnd('/') + "/latest/update-manifest.json").AbsoluteUri;
        }
    }

    /// <summary>
    /// BackupDirectory is empty when AlreadyCurrent is true, since nothing was moved.
    /// </summary>
    private sealed record UpdateResult(string BuildId, string BackupDirectory, bool AlreadyCurrent = false);

    /// <summary>
    /// Marks a failure after which the previous install was restored, so Main can report it with
    /// exit code 20.
    /// </summary>
    private sealed class UpdateRolledBackException(string message, Exception innerException)
        : Exception(message, innerException);

    /// <summary>
    /// Keys are case-insensitive and a repeated key keeps its last value.
    /// </summary>
    private sealed class UpdaterOptions
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
        public static UpdaterOptions Parse(string[] args)
        {
            var result = new UpdaterOptions();
            for (var index = 0; index < args.Length; index++)
            {
                if (!args[index].StartsWith("--", StringComparison.Ordinal))
                    throw new ArgumentException($"unexpected argument: {args[index]}");
                // "--quiet --log-path a.log" stores quiet=true and log-path=a.log; a value cannot
                // itself start with "--".
                var key = args[index][2..];
                var value = "true";
                if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    value = args[++index];
                }
                result._values[key] = value;
            }
            return result;
        }
        public bool Has(string key) => _values.ContainsKey(key);
        public string? Get(string key) => _values.GetValueOrDefault(key);
        /// <summary>
        /// An empty value counts as absent, so "--install-dir" followed by another flag throws
        /// here.
        /// </summary>
        public string Required(string key)
        {
            var value = Get(key);
            return string.IsNullOrEmpty(value) ? throw new ArgumentException($"missing --{key}") : value;
        }
    }

    /// <summary>
    /// Appends UTF-8 lines without a byte-order mark, flushed after every write and readable by
    /// other processes while open.
    /// </summary>
    private sealed class UpdateLog : IDisposable
    {
        private readonly StreamWriter _writer;

        public UpdateLog(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write,
                FileShare.Read), new UTF8Encoding(false)) { AutoFlush = true };
        }

        /// <summary>
        /// Each line starts with the local time in round-trip "O" format, including the offset.
        /// </summary>
        public void Write(string message) => _writer.WriteLine($"{DateTimeOffset.Now:O} {message}");
        public void Dispose() => _writer.Dispose();
    }
}
