/*
 * Checks an installation folder against a signed manifest. It reads payload-manifest.json, capped
 * at 4 MB, and payload-manifest.sig, and verifies the RSA SHA-256 signature with an embedded
 * public key before parsing. It then validates the manifest's shape and streams a SHA-256 hash of
 * every listed file while reporting progress. Finally it rejects executable or configuration files
 * under Game that the manifest does not list. SafePath maps each manifest path into the root and
 * refuses traversal and linked components. All failures become a false result with the exception
 * message in error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public sealed class PayloadManifest
{
    /// <summary>
    /// Only schema 1 or 2 is accepted, and entryPoint must equal "Game/PoolLiveGlobal.exe" exactly.
    /// </summary>
    public int schema { get; set; }
    public string version { get; set; }
    public string entryPoint { get; set; }
    public List<PayloadFile> files { get; set; }
    public string releaseNotes { get; set; }
}

public sealed class PayloadFile
{
    /// <summary>
    /// Relative path, using either slash, resolved by SafePath. Length and the hex sha256 are both
    /// compared against the file on disk.
    /// </summary>
    public string path { get; set; }
    public string sha256 { get; set; }
    public long length { get; set; }
    public List<UpdateChunk> chunks { get; set; }
}

public static class PayloadIntegrity
{
    /// <summary>
    /// Base64 of UTF-8 XML key text, passed to FromXmlString.
    /// </summary>
    internal const string PublicKeyBase64 = "PFJTQUtleVZhbHVlPjxNb2R1bHVzPmxTenRKblZCdWZOSjA3V25aNUxXNWNhTkxKbHN2c1d6WUU2RnFob1hFeVMxc0QvYXRoa3MyeGlKNmpIbGVMdHViQnQrK2pXVWFmcjl6RTZGUGl3ZFNRUUhOa0hEYXd4UEZ6WEZ1Z2dxZkM0Q2JZY1FlanZUeDdRYjdjbUhWbUlCMXV1enBDUFdlbVdwV1ExZzZJeitqVEorUFFsMlRBU014Q0NDSldFOGVTR1Q0UUJNQlM3OUs1aExyMVRSenROLzVPYm9PbENWVVhzY1ArZ1FaSzAxK0N2K0VPNW5tcVN2eHFiQVRNajlEZXNzYWtBc3F6NkgzenBuYU54dndFam5VZ2FCa0JmRWtEd2ZKTW9MTUc0NWszVHVrdm1KQ3NwTmhjOUVOV2tLSWFCQkRHYVM4OE42aUFVUHNWMjB5YndMS3ZIRnlrTWlUSndmYjlyRlhzUjQyd0k5QTg4c2lyNkptZ0pyVTlGR0tJMWh1NStncVVkaCszdUl3WEx1WmpTSGU3UGMvd21zQUMyWlYwUnEwUnNsNjJvSndRWWVpbk5sc2pIdW9JZDRCQ05PaDdRRVV1MC9Tb1NqcmszOEpzZmd1RnltQitkMk1rZ3l3OE5hQmE2a1hWblo3SUY5cDRwVHJWOE9zQkZzZlloTkZiWm1nTGNBNXd4YyswUkdrRURyPC9Nb2R1bHVzPjxFeHBvbmVudD5BUUFCPC9FeHBvbmVudD48L1JTQUtleVZhbHVlPg==";

    public static bool Verify(string folder, Action<int> progress, out string error)
    {
        error = null;
        try
        {
            // Normalized to end with exactly one separator, so later prefix comparisons treat it
            // as a directory.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string manifestPath = Path.Combine(root, "payload-manifest.json");
            // Size is checked before the file is read. A missing manifest throws here and yields
            // false.
            if (new FileInfo(manifestPath).Length > 4 * 1024 * 1024) throw new IOException("Invalid manifest size.");
            byte[] body = File.ReadAllBytes(manifestPath), sig = File.ReadAllBytes(Path.Combine(root, "payload-manifest.sig"));
            using (var rsa = new RSACryptoServiceProvider())
            {
                // The imported public key is not kept in a key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(PublicKeyBase64)));
                // The signature covers the raw bytes, so JSON is parsed only after authentication.
                if (!rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new CryptographicException("The installation manifest signature is invalid.");
            }
            var ser = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            PayloadManifest manifest = ser.Deserialize<PayloadManifest>(Encoding.UTF8.GetString(body));
            if (manifest == null || (manifest.schema != 1 && manifest.schema != 2) || manifest.entryPoint != "Game/PoolLiveGlobal.exe" || manifest.files == null || manifest.files.Count == 0 || manifest.files.Count > 10000)
                throw new IOException("Invalid installation manifest.");
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Progress is 100 * done / total over declared lengths; for example, 50 MB done of 200
            // MB reports 25.
            long total = manifest.files.Sum(x => x.length), done = 0;
            if (total <= 0) throw new IOException("Invalid installation size.");
            foreach (var item in manifest.files)
            {
                string target = SafePath(root, item.path);
                // Full paths are compared case-insensitively, so "Game/a.dll" and "game\A.DLL"
                // count as duplicates.
                if (!allowed.Add(target)) throw new IOException("Duplicate manifest file.");
                // A length mismatch fails before any hashing.
                if (!File.Exists(target) || new FileInfo(target).Length != item.length) throw new IOException("A game file is missing or changed: " + item.path);
                using (var stream = File.OpenRead(target))
                using (var sha = SHA256.Create())
                {
                    byte[] buffer = new byte[1024 * 1024];
                    int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        sha.TransformBlock(buffer, 0, n, buffer, 0);
                        done += n;
                        if (progress != null) progress((int)Math.Min(100, 100 * done / total));
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    // Produces uppercase hex without dashes, compared case-insensitively with the
                    // manifest value.
                    string actual = BitConverter.ToString(sha.Hash).Replace("-", "");
                    if (!string.Equals(actual, item.sha256, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("A game file was modified: " + item.path);
                }
            }
            // The entry point must be one of the listed files and has therefore already been
            // hashed.
            if (!allowed.Contains(SafePath(root, manifest.entryPoint))) throw new IOException("Game executable is not signed in the manifest.");
            string gameRoot = Path.Combine(root, "Game");
            // Every file under Game is scanned recursively. A missing Game folder throws and fails
            // verification.
            foreach (string path in Directory.GetFiles(gameRoot, "*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (new[] { ".dll", ".exe", ".config", ".asi", ".bat", ".cmd", ".ps1" }.Contains(ext) && !allowed.Contains(Path.GetFullPath(path)))
                    throw new IOException("Unexpected executable/configuration file: " + Path.GetFileName(path));
            }
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    public static string SafePath(string root, string relative)
    {
        // Rejects empty, rooted, drive-qualified, "." and ".." paths before any combining;
        // "Game/../x" fails here.
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Contains(":") || relative.Split('/', '\\').Any(x => x == ".." || x == "."))
            throw new IOException("Unsafe manifest path.");
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Second guard on the normalized result.
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new IOException("Manifest path escapes the installation.");
        // Walks from the target up through each parent below the root; the root itself is shorter
        // than rootFull and is not checked. Existing components marked as reparse points fail, and
        // missing ones are skipped.
        for (string checkPath = full; checkPath != null && checkPath.Length >= rootFull.Length; checkPath = Path.GetDirectoryName(checkPath))
            if ((File.Exists(checkPath) || Directory.Exists(checkPath)) && (File.GetAttributes(checkPath) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked game files are not supported.");
        return full;
    }
}
