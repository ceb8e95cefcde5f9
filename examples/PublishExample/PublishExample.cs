using System.Text.Json;
using quavoro.更新公共;

namespace quavoro.发布示例;

/// <summary>
/// Example of the library's publishing side: turns a client folder into the three files that the
/// updater downloads, package.zip, update-manifest.json and update-manifest.sig.
/// </summary>
public static class PublishExample
{
    // Both the manifest and the signature must name the key ID that the updater embeds
    // (Program.EmbeddedKeyId).
    private const string KeyId = "summer-ninja-update-20260818";

    public static int Main(string[] args)
    {
        if (args.Length != 6)
        {
            Console.Error.WriteLine("usage: PublishExample CLIENT_DIR OUTPUT_DIR BASE_URL VERSION BUILD_ID PRIVATE_KEY_PEM");
            return 2;
        }
        var (client, output, baseUrl, version, buildId, keyPath) = (args[0], args[1], args[2], args[3], args[4], args[5]);
        var package = Path.Combine(output, "package.zip");
        UpdateContract.CreateDeterministicZip(client, package);
        var manifest = new UpdateManifest(UpdateContract.ManifestSchema, "quavoro", "stable", version, buildId,
            DateTimeOffset.UtcNow.ToString("O"), KeyId,
            new UpdatePackage(baseUrl.TrimEnd('/') + "/package.zip", new FileInfo(package).Length,
                UpdateContract.ComputeSha256(package)),
            "quavoro.exe", [], 30, UpdateContract.EnumerateFiles(client));
        // The signature covers the manifest's exact bytes, so they are written as signed.
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, UpdateContract.JsonOptions);
        File.WriteAllBytes(Path.Combine(output, "update-manifest.json"), manifestBytes);
        var signature = new UpdateSignature(UpdateContract.SignatureSchema, KeyId, UpdateContract.SignatureAlgorithm,
            Convert.ToBase64String(UpdateContract.Sign(manifestBytes, File.ReadAllText(keyPath))));
        File.WriteAllBytes(Path.Combine(output, "update-manifest.sig"),
            JsonSerializer.SerializeToUtf8Bytes(signature, UpdateContract.JsonOptions));
        return 0;
    }
}
