/*
 * Defines the signed update contract: the manifest and signature records and the checks that
 * decide whether a manifest, a package or an install directory can be accepted. ParseManifest and
 * ParseSignature deserialize through the source-generated context, and the manifest then passes
 * through ValidateManifest, which relies on NormalizeRelativePath and ValidateSha256. On the
 * install side, ExtractVerifiedZip unpacks into a directory and then calls VerifyTree, which
 * compares the result with the manifest file list by set, size and hash. InstalledFilesMatch runs
 * the same comparison but returns false instead of throwing. On the publishing side,
 * EnumerateFiles, CreateDeterministicZip and Sign produce the list, the archive and the ECDSA
 * signature that VerifySignature later checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace quavoro.更新公共;

/// <summary>
/// Description of one release as read from JSON. Missing JSON properties arrive as null even where
/// the type says otherwise, which is why ValidateManifest checks each required field with
/// IsNullOrWhiteSpace or a null test.
/// </summary>
public sealed record UpdateManifest(
	string Schema,
	string Product,
	string Channel,
	string Version,
	string BuildId,
	string PublishedAt,
	string SigningKeyId,
	UpdatePackage? Package,
	string Entrypoint,
	string[] RestartArguments,
	int StartupTimeoutSeconds,
	List<UpdateFile> Files);

/// <summary>
/// Detached signature document. ParseSignature accepts it only when Schema and Algorithm equal the
/// constants below and both KeyId and Signature are non-blank.
/// </summary>
public sealed record UpdateSignature(
	string Schema,
	string KeyId,
	string Algorithm,
	string Signature);

// Source-generated metadata for ParseManifest and ParseSignature, with the naming rules of
// UpdateContract.JsonOptions, so a manifest written with JsonOptions reads back.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true)]
[JsonSerializable(typeof(UpdateManifest))]
[JsonSerializable(typeof(UpdateSignature))]
internal sealed partial class UpdateJsonContext : JsonSerializerContext
{
}

public static partial class UpdateContract
{
	public const string ManifestSchema = "summer-ninja-update-manifest-v1";

	public const string SignatureSchema = "summer-ninja-update-signature-v1";

	public const string SignatureAlgorithm = "ECDSA_P256_SHA256_RFC3279";

	/// <summary>
	/// Runtime options carrying the same camelCase and case-insensitive settings as
	/// UpdateJsonContext, for callers that serialize without the generated context.
	/// </summary>
	public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		WriteIndented = true
	};

	/// <summary>
	/// Exactly 64 hex digits in either case, the length of a SHA-256 digest written as hex.
	/// </summary>
	[GeneratedRegex("^[0-9A-Fa-f]{64}$", RegexOptions.CultureInvariant)]
	private static partial Regex Sha256Regex();

	public static UpdateManifest ParseManifest(ReadOnlySpan<byte> json)
	{
		// Deserialize returns null when the JSON text is the literal null, so that case gets its
		// own error before validation.
		UpdateManifest updateManifest = JsonSerializer.Deserialize(json, UpdateJsonContext.Default.UpdateManifest);
		if (updateManifest == null)
		{
			throw new InvalidDataException("更新清单为空");
		}
		ValidateManifest(updateManifest);
		return updateManifest;
	}

	public static UpdateSignature ParseSignature(ReadOnlySpan<byte> json)
	{
		UpdateSignature? updateSignature = JsonSerializer.Deserialize(json, UpdateJsonContext.Default.UpdateSignature) ?? throw new InvalidDataException("更新签名为空");
		// Schema and algorithm are matched ordinally, so any difference in case or spelling
		// rejects the signature.
		if (!string.Equals(updateSignature.Schema, SignatureSchema, StringComparison.Ordinal) || !string.Equals(updateSignature.Algorithm, SignatureAlgorithm, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(updateSignature.KeyId) || string.IsNullOrWhiteSpace(updateSignature.Signature))
		{
			throw new InvalidDataException("更新签名格式无效");
		}
		return updateSignature;
	}

	public static void ValidateManifest(UpdateManifest manifest)
	{
		if (!string.Equals(manifest.Schema, ManifestSchema, StringComparison.Ordinal))
		{
			throw new InvalidDataException("更新清单 schema 无效");
		}
		if (string.IsNullOrWhiteSpace(manifest.Product) || string.IsNullOrWhiteSpace(manifest.Channel) || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.BuildId) || string.IsNullOrWhiteSpace(manifest.SigningKeyId) || string.IsNullOrWhiteSpace(manifest.Entrypoint) || manifest.Package == null || manifest.Files == null || manifest.Files.Count == 0)
		{
			throw new InvalidDataException("更新清单缺少必要字段");
		}
		// The bound is inclusive on both ends: 1 and 120 pass, while 0 and 121 throw.
		if (manifest.StartupTimeoutSeconds < 1 || manifest.StartupTimeoutSeconds > 120)
		{
			throw new InvalidDataException("启动观察时间必须在 1 到 120 秒之间");
		}
		ValidateDownloadUri(manifest.Package.Url);
		ValidateSha256(manifest.Package.Sha256, "package.sha256");
		if (manifest.Package.Bytes <= 0)
		{
			throw new InvalidDataException("更新包长度无效");
		}
		// Paths are compared after normalization and without regard to case, so "Bin/A.dll" and
		// "bin\\a.dll" count as the same entry and are reported as a duplicate.
		HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (UpdateFile file in manifest.Files)
		{
			string normalizedPath = NormalizeRelativePath(file.Path);
			if (!paths.Add(normalizedPath))
			{
				throw new InvalidDataException("更新清单包含重复路径: " + file.Path);
			}
			// A zero-length file is allowed here, while the package itself must be longer than
			// zero bytes.
			if (file.Bytes < 0)
			{
				throw new InvalidDataException("文件长度无效: " + file.Path);
			}
			ValidateSha256(file.Sha256, file.Path);
		}
		// The entry point goes through the same normalization, so "bin\\app.exe" matches a listed
		// "bin/app.exe".
		string entrypointPath = NormalizeRelativePath(manifest.Entrypoint);
		if (!paths.Contains(entrypointPath))
		{
			throw new InvalidDataException("更新清单入口程序不在文件列表中");
		}
	}

	public static void ValidateDownloadUri(string value)
	{
		if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)) || !string.IsNullOrEmpty(uri.Fragment))
		{
			throw new InvalidDataException("更新地址必须使用 HTTPS，本机演练仅允许 loopback HTTP");
		}
	}

	public static string NormalizeRelativePath(string relativePath)
	{
		if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
		{
			throw new InvalidDataException("更新文件路径无效: " + relativePath);
		}
		// Backslashes become slashes and empty segments are dropped: "bin\\\\tool.exe/" becomes
		// the parts ["bin","tool.exe"] and is returned as "bin/tool.exe".
		string[] parts = relativePath.Replace('\\', '/').Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
		// Refusing ".", ".." and any segment containing ':' means a normalized path cannot climb
		// out of its root or name a drive.
		if (parts.Length == 0 || parts.Any(part => part == "." || part == ".." || part.Contains(':')))
		{
			throw new InvalidDataException("更新文件路径无效: " + relativePath);
		}
		return string.Join('/', parts);
	}

	public static string ResolveUnderRoot(string root, string relativePath)
	{
		// Trailing separators are removed so that appending one separator for the prefix test
		// gives exactly "root\\".
		string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		string nativePath = NormalizeRelativePath(relativePath).Replace('/', Path.DirectorySeparatorChar);
		string fullPath = Path.GetFullPath(Path.Combine(fullRoot, nativePath));
		// Appending the separator keeps a sibling such as "C:\\app2\\x" from passing as being
		// inside "C:\\app". This check repeats after NormalizeRelativePath has already refused
		// "..".
		if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidDataException("更新文件越出目标目录: " + relativePath);
		}
		return fullPath;
	}

	public static string ComputeSha256(string path)
	{
		using FileStream inputStream = File.OpenRead(path);
		// Convert.ToHexString produces uppercase hex, so every comparison against manifest hashes
		// ignores case.
		return Convert.ToHexString(SHA256.HashData(inputStream));
	}

	public static List<UpdateFile> EnumerateFiles(string root)
	{
		string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		// Relative paths use '/' and are sorted ordinally, so the same tree always yields the same
		// list in the same order.
		return Directory.EnumerateFiles(fullRoot, "*", SearchOption.AllDirectories)
			.Select(path => new UpdateFile(Path.GetRelativePath(fullRoot, path).Replace('\\', '/'), new FileInfo(path).Length, ComputeSha256(path)))
			.OrderBy(file => file.Path, StringComparer.Ordinal)
			.ToList();
	}

	public static void VerifyTree(string root, IReadOnlyCollection<UpdateFile> expectedFiles)
	{
		// ToDictionary throws ArgumentException when two listed paths normalize to the same key.
		Dictionary<string, UpdateFile> expected = expectedFiles.ToDictionary(file => NormalizeRelativePath(file.Path), StringComparer.OrdinalIgnoreCase);
		HashSet<string> actualPaths = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
			.Select(path => NormalizeRelativePath(Path.GetRelativePath(root, path))).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Set equality is checked first, so extra or missing files are reported before any
		// hashing. At most five names of each kind appear in the message.
		if (!actualPaths.SetEquals(expected.Keys))
		{
			IEnumerable<string> missing = expected.Keys.Where(path => !actualPaths.Contains(path)).Take(5);
			IEnumerable<string> extra = actualPaths.Where(path => !expected.ContainsKey(path)).Take(5);
			throw new InvalidDataException($"更新文件集合不一致; missing=[{string.Join(",", missing)}] extra=[{string.Join(",", extra)}]");
		}
		foreach (KeyValuePair<string, UpdateFile> item in expected)
		{
			string path = ResolveUnderRoot(root, item.Key);
			FileInfo fileInfo = new FileInfo(path);
			// The length test comes first, so a file of the wrong size fails without being hashed.
			if (fileInfo.Length != item.Value.Bytes || !string.Equals(ComputeSha256(path), item.Value.Sha256, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidDataException("更新文件校验失败: " + item.Key);
			}
		}
	}

	public static bool InstalledFilesMatch(string root, IReadOnlyCollection<UpdateFile> files)
	{
		try
		{
			HashSet<string> actualPaths = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
				.Select(path => NormalizeRelativePath(Path.GetRelativePath(root, path))).ToHashSet(StringComparer.OrdinalIgnoreCase);
			// Any extra or missing file makes the directory count as different. Only IOException
			// and UnauthorizedAccessException turn into false, so a path that fails normalization
			// still throws InvalidDataException.
			if (!actualPaths.SetEquals(files.Select(file => NormalizeRelativePath(file.Path))))
			{
				return false;
			}
		}
		catch (IOException)
		{
			return false;
		}
		catch (UnauthorizedAccessException)
		{
			return false;
		}
		foreach (UpdateFile file in files)
		{
			string path = ResolveUnderRoot(root, file.Path);
			try
			{
				FileInfo fileInfo = new FileInfo(path);
				// A reparse point counts as a mismatch even when its content would hash correctly.
				if (!fileInfo.Exists || (fileInfo.Attributes & FileAttributes.ReparsePoint) != 0 || fileInfo.Length != file.Bytes || !string.Equals(ComputeSha256(path), file.Sha256, StringComparison.OrdinalIgnoreCase))
				{
					return false;
				}
			}
			catch (IOException)
			{
				return false;
			}
			catch (UnauthorizedAccessException)
			{
				return false;
			}
		}
		return true;
	}

	public static void ExtractVerifiedZip(string zipPath, string destination, IReadOnlyCollection<UpdateFile> files)
	{
		Directory.CreateDirectory(destination);
		HashSet<string> extracted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		using ZipArchive zipArchive = ZipFile.OpenRead(zipPath);
		foreach (ZipArchiveEntry entry in zipArchive.Entries)
		{
			// Directory entries have an empty Name, and their folders are created anyway when the
			// files inside them are written.
			if (string.IsNullOrEmpty(entry.Name))
			{
				continue;
			}
			string path = NormalizeRelativePath(entry.FullName);
			if (!extracted.Add(path))
			{
				throw new InvalidDataException("更新包包含重复文件: " + path);
			}
			string target = ResolveUnderRoot(destination, path);
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			using Stream source = entry.Open();
			using FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
			source.CopyTo(output);
		}
		// Verification runs after every entry is written, so a file left over in the destination
		// or an entry missing from the manifest fails the whole extraction.
		VerifyTree(destination, files);
	}

	public static void CreateDeterministicZip(string sourceRoot, string zipPath)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath)));
		// The existing archive is deleted first because Create mode writes a new file rather than
		// updating an old one.
		if (File.Exists(zipPath))
		{
			File.Delete(zipPath);
		}
		using ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
		foreach (UpdateFile file in EnumerateFiles(sourceRoot))
		{
			string path = ResolveUnderRoot(sourceRoot, file.Path);
			ZipArchiveEntry entry = archive.CreateEntry(file.Path, CompressionLevel.Optimal);
			// The fixed timestamp keeps the build time out of the archive, so repeated runs over
			// the same tree store the same entry metadata.
			entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
			using FileStream source = File.OpenRead(path);
			using Stream destination = entry.Open();
			source.CopyTo(destination);
		}
	}

	public static byte[] Sign(ReadOnlySpan<byte> data, string privateKeyPem)
	{
		using ECDsa ecdsa = ECDsa.Create();
		ecdsa.ImportFromPem(privateKeyPem);
		// The signature is DER-encoded (RFC 3279), the same format VerifySignature expects, so
		// both must use this format.
		return ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
	}

	public static bool VerifySignature(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, string publicKeyPem)
	{
		using ECDsa ecdsa = ECDsa.Create();
		ecdsa.ImportFromPem(publicKeyPem);
		return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
	}

	public static void CopyDirectory(string source, string destination)
	{
		Directory.CreateDirectory(destination);
		// Directories are created first so that empty source folders also appear in the copy.
		foreach (string directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
		{
			Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
		}
		foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
		{
			string target = Path.Combine(destination, Path.GetRelativePath(source, file));
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			// With overwrite set to false, a file already present at the target raises IOException
			// instead of being replaced.
			File.Copy(file, target, overwrite: false);
		}
	}

	private static void ValidateSha256(string? value, string field)
	{
		// The field name goes into the message so that a bad hash can be traced to its file or to
		// the package.
		if (string.IsNullOrWhiteSpace(value) || !Sha256Regex().IsMatch(value))
		{
			throw new InvalidDataException("SHA-256 无效: " + field);
		}
	}
}
