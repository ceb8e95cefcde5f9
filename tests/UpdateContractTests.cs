/*
 * Tests the pieces of UpdateContract one at a time. It covers publishing and verifying a signed
 * manifest, the manifest rules, the checks on download addresses and relative paths, and zip
 * extraction against a file list. A fixed Valid manifest is the base that with-expressions break
 * one field at a time. The signing test publishes through PublishExample with a fresh P-256 key
 * written as PEM.
 */
using System.Security.Cryptography;
using quavoro.更新公共;
using Xunit;

namespace quavoro.Tests;

public sealed class UpdateContractTests
{
    /// <summary>
    /// A baseline that ValidateManifest accepts: two files with 64-character hashes, and
    /// quavoro.exe as the entrypoint, which is also listed among the files.
    /// </summary>
    private static readonly UpdateManifest Valid = new(UpdateContract.ManifestSchema, "quavoro", "stable", "1.0.0",
        "build-1", "2026-12-01T00:00:00Z", "key", new UpdatePackage("https://updates.example/package.zip", 10,
            new string('A', 64)), "quavoro.exe", [], 30,
        [new UpdateFile("quavoro.exe", 1, new string('a', 64)), new UpdateFile("client/a.dll", 1, new string('b', 64))]);

    [Fact]
    public void SignedManifestVerifiesAndParses()
    {
        var root = TestFiles.NewDirectory();
        var client = TestFiles.WriteFiles(Path.Combine(root, "client"), "quavoro.exe");
        // A fresh P-256 key: its PKCS#8 private PEM goes to the publisher, and its
        // SubjectPublicKeyInfo public PEM is used to verify.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keyPath = Path.Combine(root, "key.pem");
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        var site = Path.Combine(root, "site");
        TestFiles.Publish(client, site, "https://updates.example/quavoro", keyPath);

        var manifestBytes = File.ReadAllBytes(Path.Combine(site, "update-manifest.json"));
        var manifest = UpdateContract.ParseManifest(manifestBytes);
        var signature = UpdateContract.ParseSignature(File.ReadAllBytes(Path.Combine(site, "update-manifest.sig")));
        Assert.Equal("build-1", manifest.BuildId);
        // PublishExample trims any trailing '/' from the base URL and then appends "/package.zip".
        Assert.Equal("https://updates.example/quavoro/package.zip", manifest.Package!.Url);
        // The manifest's file list must equal EnumerateFiles on the same client folder.
        Assert.Equal(UpdateContract.EnumerateFiles(client), manifest.Files);
        var signatureBytes = Convert.FromBase64String(signature.Signature);
        var publicKey = key.ExportSubjectPublicKeyInfoPem();
        Assert.True(UpdateContract.VerifySignature(manifestBytes, signatureBytes, publicKey));
        // Flipping one bit of one byte must make verification fail, so the signature covers the
        // exact manifest bytes.
        manifestBytes[^2] ^= 1;
        Assert.False(UpdateContract.VerifySignature(manifestBytes, signatureBytes, publicKey));
    }

    [Fact]
    public void ValidateManifestEnforcesItsRules()
    {
        // 1 and 120 are the accepted edges of StartupTimeoutSeconds; the loop below rejects 0 and
        // 121.
        UpdateContract.ValidateManifest(Valid with { StartupTimeoutSeconds = 1 });
        UpdateContract.ValidateManifest(Valid with { StartupTimeoutSeconds = 120 });
        // Each variant breaks one rule. "Client/A.dll" differs from "client/a.dll" only in case,
        // and launcher.exe is not among the listed files.
        foreach (var broken in new[]
        {
            Valid with { Schema = "another-schema" },
            Valid with { BuildId = " " },
            Valid with { StartupTimeoutSeconds = 0 },
            Valid with { StartupTimeoutSeconds = 121 },
            Valid with { Files = [.. Valid.Files, new UpdateFile("Client/A.dll", 1, new string('c', 64))] },
            Valid with { Entrypoint = "launcher.exe" },
        })
            Assert.Throws<InvalidDataException>(() => UpdateContract.ValidateManifest(broken));
    }

    [Fact]
    public void DownloadAddressesAndPathsStayInBounds()
    {
        UpdateContract.ValidateDownloadUri("https://updates.example/update-manifest.json");
        UpdateContract.ValidateDownloadUri("http://127.0.0.1:8080/update-manifest.json");
        Assert.Throws<InvalidDataException>(() => UpdateContract.ValidateDownloadUri("http://updates.example/m.json"));
        Assert.Throws<InvalidDataException>(() => UpdateContract.ValidateDownloadUri("https://updates.example/m.json#x"));

        // Backslashes and repeated slashes collapse to single forward slashes, and the trailing
        // slash is dropped.
        Assert.Equal("a/b/c", UpdateContract.NormalizeRelativePath(@"a\b//c/"));
        // A ".." segment is rejected, and so is a colon, which would name an alternate data
        // stream.
        Assert.Throws<InvalidDataException>(() => UpdateContract.NormalizeRelativePath(@"a\..\b"));
        Assert.Throws<InvalidDataException>(() => UpdateContract.NormalizeRelativePath("file.txt:stream"));
        var root = Path.Combine(TestFiles.NewDirectory(), "app");
        // A root given with a trailing separator still holds its own files.
        Assert.Equal(Path.Combine(root, "x", "y"), UpdateContract.ResolveUnderRoot(root + Path.DirectorySeparatorChar, "x/y"));
    }

    [Fact]
    public void ExtractionRejectsUnlistedOrAlteredFiles()
    {
        var root = TestFiles.NewDirectory();
        var client = TestFiles.WriteFiles(Path.Combine(root, "client"), "quavoro.exe", "client/a.dll");
        var files = UpdateContract.EnumerateFiles(client);
        var zip = Path.Combine(root, "package.zip");
        UpdateContract.CreateDeterministicZip(client, zip);

        var installed = Path.Combine(root, "installed");
        UpdateContract.ExtractVerifiedZip(zip, installed, files);
        Assert.True(UpdateContract.InstalledFilesMatch(installed, files));
        // The zip holds two entries but the list names one, so the unlisted entry makes extraction
        // throw.
        Assert.Throws<InvalidDataException>(() =>
            UpdateContract.ExtractVerifiedZip(zip, Path.Combine(root, "unlisted"), files.Take(1).ToList()));
        // A listed hash that does not match the entry's content also throws.
        Assert.Throws<InvalidDataException>(() => UpdateContract.ExtractVerifiedZip(zip, Path.Combine(root, "altered"),
            [files[0] with { Sha256 = new string('0', 64) }, files[1]]));
        // Same length, other content: only the hash tells them apart.
        File.WriteAllText(Path.Combine(installed, "quavoro.exe"), "content of quavoro.exX");
        Assert.False(UpdateContract.InstalledFilesMatch(installed, files));
    }
}
