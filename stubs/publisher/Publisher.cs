// Stand-in for the publisher's release tooling: signs an installation folder with the stand-in key
// (publisher-key.xml) and, given a site folder, writes what the update server serves.
// Usage: mono Publisher.exe <installFolder> <version> [<siteFolder>]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static class Publisher
{
    public const int ChunkSize = 4 * 1024 * 1024;
    const string LauncherFile = "PoolLiveGlobalLauncher.exe";

    public static int Main(string[] args)
    {
        if (args.Length < 2 || args.Length > 3)
        {
            Console.Error.WriteLine("usage: Publisher.exe <installFolder> <version> [<siteFolder>]");
            return 1;
        }
        Publish(args[0], args[1], args.Length == 3 ? args[2] : null);
        return 0;
    }

    public static void Publish(string installFolder, string version, string siteFolder)
    {
        string root = Path.GetFullPath(installFolder);
        var relativePaths = Directory.GetFiles(Path.Combine(root, "Game"), "*", SearchOption.AllDirectories)
            .Select(p => p.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/'))
            .OrderBy(p => p, StringComparer.Ordinal).Concat(new[] { LauncherFile });
        var manifest = new PayloadManifest { schema = 2, version = version, entryPoint = "Game/PoolLiveGlobal.exe", files = new List<PayloadFile>() };
        var blobs = new Dictionary<string, byte[]>();
        foreach (string relative in relativePaths)
        {
            byte[] content = File.ReadAllBytes(Path.Combine(root, relative));
            var file = new PayloadFile { path = relative, sha256 = OnlineUpdates.Hash(content), length = content.Length, chunks = new List<UpdateChunk>() };
            for (int offset = 0; offset < content.Length; offset += ChunkSize)
            {
                byte[] part = new byte[Math.Min(ChunkSize, content.Length - offset)];
                Buffer.BlockCopy(content, offset, part, 0, part.Length);
                byte[] gz = Gzip(part);
                var chunk = new UpdateChunk { sha256 = OnlineUpdates.Hash(part), length = part.Length, compressedLength = gz.Length };
                file.chunks.Add(chunk);
                blobs[chunk.sha256] = gz;
            }
            manifest.files.Add(file);
        }
        byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest));
        byte[] signature = Sign(body);
        File.WriteAllBytes(Path.Combine(root, "payload-manifest.json"), body);
        File.WriteAllBytes(Path.Combine(root, "payload-manifest.sig"), signature);
        if (siteFolder == null) return;
        Directory.CreateDirectory(Path.Combine(siteFolder, "channels"));
        Directory.CreateDirectory(Path.Combine(siteFolder, "blobs"));
        var envelope = new UpdateEnvelope { payload = Convert.ToBase64String(body), signature = Convert.ToBase64String(signature) };
        File.WriteAllText(Path.Combine(siteFolder, "channels", "stable.json"), new JavaScriptSerializer { MaxJsonLength = 6291456 }.Serialize(envelope));
        foreach (var blob in blobs) File.WriteAllBytes(Path.Combine(siteFolder, "blobs", blob.Key + ".gz"), blob.Value);
    }

    // RSA PKCS#1 v1.5 over SHA-256 with the stand-in publisher key.
    public static byte[] Sign(byte[] body)
    {
        string xml;
        using (var reader = new StreamReader(typeof(Publisher).Assembly.GetManifestResourceStream("publisher-key.xml")))
            xml = reader.ReadToEnd();
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(xml.Substring(xml.IndexOf("<RSAKeyValue>", StringComparison.Ordinal)));
            return rsa.SignData(body, CryptoConfig.MapNameToOID("SHA256"));
        }
    }

    static byte[] Gzip(byte[] bytes)
    {
        using (var output = new MemoryStream())
        {
            using (var gz = new GZipStream(output, CompressionMode.Compress)) gz.Write(bytes, 0, bytes.Length);
            return output.ToArray();
        }
    }
}
