using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

// A temp folder for one test, holding installations signed by the stand-in publisher.
public sealed class Installation : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));

    // The built launcher at the root, the game and a data file of three chunks under Game/, signed as the version.
    public string Make(string name, string version, string site = null)
    {
        string folder = Path.Combine(Root, name);
        Directory.CreateDirectory(Path.Combine(folder, "Game"));
        File.Copy(typeof(PayloadIntegrity).Assembly.Location, Path.Combine(folder, "PoolLiveGlobalLauncher.exe"));
        File.WriteAllText(Path.Combine(folder, "Game", "PoolLiveGlobal.exe"), "stand-in game");
        var data = new byte[2 * Publisher.ChunkSize + 1000];
        new Random(7).NextBytes(data);
        File.WriteAllBytes(Path.Combine(folder, "Game", "data.pak"), data);
        Publisher.Publish(folder, version, site);
        return folder;
    }

    // The folder's manifest with one change, as the publisher would have signed it.
    public static byte[] Changed(string folder, Action<PayloadManifest> change)
    {
        var serializer = new JavaScriptSerializer();
        var manifest = serializer.Deserialize<PayloadManifest>(File.ReadAllText(Path.Combine(folder, "payload-manifest.json")));
        change(manifest);
        return Encoding.UTF8.GetBytes(serializer.Serialize(manifest));
    }

    public static byte[] SignedByAnotherKey(byte[] body)
    {
        using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(3072)) return rsa.SignData(body, "SHA256");
    }

    public void Dispose() { if (Directory.Exists(Root)) Directory.Delete(Root, true); }
}
