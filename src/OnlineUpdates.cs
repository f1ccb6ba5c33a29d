/*
 * Checks for, downloads, stages and activates signed game updates described by a JSON manifest.
 * Parse verifies an RSA SHA-256 signature over the raw manifest bytes before deserializing them,
 * then checks the version, paths, sizes and chunk lengths; Check, DownloadTo, StageVerifiedVersion
 * and Apply all call it on stored bytes. DownloadTo builds each file in a per-version cache,
 * reusing matching files or chunks from the current install and fetching the rest as gzip blobs
 * that must hash correctly. StageVerifiedVersion copies a verified cache into a Versions folder,
 * and Activate points shortcuts and the uninstall registry entry at it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class OnlineUpdates {
    /// <summary>
    /// Open resolves relative request paths against this base and rejects any result whose scheme,
    /// host, port or path prefix differs from it.
    /// </summary>
    public const string BaseUrl = "https://play.example/downloads/native/windows/";
    /// <summary>
    /// Each release is cached in a subfolder of this per-user folder, named by the manifest
    /// version.
    /// </summary>
    public static readonly string CacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BribeLio", "Updates");
    public static string InstallRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BribeLio"); } }
    public static VerifiedUpdate Parse(byte[] body, byte[] signature) {
        // The signature must be exactly 384 bytes and the body at most 4 MiB before any key or
        // JSON work is done.
        if (body==null || body.Length>4194304 || signature==null || signature.Length!=384) throw new IOException("Invalid update manifest size.");
        using (var rsa=new RSACryptoServiceProvider()) {
            // Stops the imported public key from being kept in a key container after disposal.
            rsa.PersistKeyInCsp=false;
            rsa.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(PayloadIntegrity.PublicKeyBase64)));
            // Verification runs on the raw bytes, so the deserializer below only ever sees signed
            // content.
            if (!rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("Update signature is invalid.");
        }
        var serializer=new JavaScriptSerializer(); serializer.MaxJsonLength=4194304;
        var m=serializer.Deserialize<PayloadManifest>(Encoding.UTF8.GetString(body));
        Version parsed; if (m==null || m.schema!=2 || !Regex.IsMatch(m.version??"", @"^\d{1,5}(\.\d{1,5}){3}$") || !Version.TryParse(m.version,out parsed) || m.entryPoint!="Game/PoolLiveGlobal.exe" || m.files==null || m.files.Count<2 || m.files.Count>10000) throw new IOException("Invalid update manifest.");
        // Case-insensitive, so "Game/a.dll" and "game/A.DLL" count as duplicates.
        var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0;
        foreach (var f in m.files) {
            if (f==null || string.IsNullOrEmpty(f.path) || f.path.Contains("\\")) throw new IOException("Unsafe/duplicate update path.");
            var parts=f.path.Split('/');
            // Empty segments rule out leading, trailing or doubled slashes, and segments ending in
            // "." also reject "..". Only files under "Game/" or the launcher at the root are
            // allowed.
            if (parts.Any(x => x.Length==0 || x.EndsWith(".") || x.EndsWith(" ") || x.IndexOfAny(Path.GetInvalidFileNameChars())>=0) || ((!f.path.StartsWith("Game/", StringComparison.Ordinal)) && f.path!="PoolLiveGlobalLauncher.exe") || !paths.Add(f.path)) throw new IOException("Unsafe/duplicate update path.");
            // Called only for the path validation it performs; the returned path is discarded.
            PayloadIntegrity.SafePath(Path.GetTempPath(), f.path);
            if (f.length<0 || f.length>8589934592L || !HashValid(f.sha256) || f.chunks==null || f.chunks.Count>4096) throw new IOException("Invalid update file.");
            // Checked addition throws on overflow instead of wrapping. Chunks of 4194304 and 1000
            // bytes must describe a file of 4195304 bytes.
            long cl=0; foreach (var c in f.chunks) { if(c==null||!HashValid(c.sha256)||c.length<1||c.length>4194304||c.compressedLength<1||c.compressedLength>8388608) throw new IOException("Invalid update chunk."); cl=checked(cl+c.length); }
            if (cl!=f.length) throw new IOException("Update chunk lengths do not match file.");
            total=checked(total+f.length);
        }
        // The whole payload must be non-empty, at most 12 GiB, and must contain both executables.
        if (total<=0 || total>12884901888L || !paths.Contains("Game/PoolLiveGlobal.exe") || !paths.Contains("PoolLiveGlobalLauncher.exe")) throw new IOException("Invalid update payload.");
        return new VerifiedUpdate { Manifest = m, Body = body, Signature = signature };
    }
    private static bool HashValid(string text) { return Regex.IsMatch(text ?? "", @"^[a-fA-F0-9]{64}$"); }
    /// <summary>
    /// Returns lowercase hex without dashes; callers lowercase the manifest hash before comparing.
    /// </summary>
    public static string Hash(byte[] bytes) { using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
    public static bool Matches(string path, PayloadFile f) {
        // The size check runs first, so a file of the wrong length is never hashed.
        if (!File.Exists(path) || new FileInfo(path).Length!=f.length) return false;
        using (var stream=File.OpenRead(path)) using (var sha=SHA256.Create()) return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""), f.sha256, StringComparison.OrdinalIgnoreCase);
    }
    private static Stream Open(string relative, int timeout) {
        var u=new Uri(new Uri(BaseUrl), relative);
        // Checked after combining because a relative path such as "../x" resolves to
        // "/downloads/native/x", outside the prefix.
        if (u.Scheme!="https" || u.Host!="play.example" || !u.IsDefaultPort || !u.AbsolutePath.StartsWith("/downloads/native/windows/", StringComparison.Ordinal)) throw new IOException("Untrusted update origin.");
        // The OR adds TLS 1.2 without disabling protocols that are already enabled.
        ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
        // With redirects off, a 3xx response is not followed and fails the 200 check below.
        var request=(HttpWebRequest)WebRequest.Create(u); request.AllowAutoRedirect=false; request.Timeout=timeout; request.ReadWriteTimeout=30000; request.UserAgent="BribeLio-Updater/178"; request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        // The caller owns and must dispose the returned response stream.
        var response=(HttpWebResponse)request.GetResponse(); if (response.StatusCode!=HttpStatusCode.OK){response.Dispose();throw new IOException("Update server returned a non-success response.");} return response.GetResponseStream();
    }
    /// <summary>
    /// Blobs are named by the lowercased chunk hash, so the server path follows from the signed
    /// manifest.
    /// </summary>
    public static Stream OpenBlob(UpdateChunk c) { return Open("blobs/" + c.sha256.ToLowerInvariant() + ".gz", 30000); }
    /// <summary>
    /// Throws as soon as the buffered data would pass maximum. Exactly maximum bytes is allowed;
    /// callers still check the exact length.
    /// </summary>
    private static byte[] ReadLimit(Stream stream, long maximum) { using(var ms=new MemoryStream()){byte[] b=new byte[65536]; int read; while((read=stream.Read(b,0,b.Length))>0){ if(ms.Length+read>maximum) throw new IOException("Update download exceeds signed size."); ms.Write(b,0,read);} return ms.ToArray();}}
    public static VerifiedUpdate Check(string root) {
        // The installed manifest is read only for its version string.
        var oldManifest=new JavaScriptSerializer().Deserialize<PayloadManifest>(File.ReadAllText(Path.Combine(root,"payload-manifest.json")));
        using (var s=Open("channels/stable.json", 8000)) {
            var env=new JavaScriptSerializer{MaxJsonLength=6291456}.Deserialize<UpdateEnvelope>(Encoding.UTF8.GetString(ReadLimit(s,6291456)));
            var release=Parse(Convert.FromBase64String(env.payload), Convert.FromBase64String(env.signature));
            return new Version(release.Manifest.version)>new Version(oldManifest.version)?release:null;
        }
    }
    public static long EstimateDownload(string current, PayloadManifest manifest) {
        long total=0;
        // Counts compressed bytes still to fetch. Whole files that already match cost nothing.
        // Otherwise each chunk is looked for at its running offset, so the second chunk is read at
        // the first chunk's length.
        foreach(var file in manifest.files){ var p=PayloadIntegrity.SafePath(current,file.path); if(Matches(p,file)) continue; long off=0; foreach(var c in file.chunks){ if(ReadReusableChunk(p,off,c)==null) total=checked(total+c.compressedLength); off=checked(off+c.length); } }
        return total;
    }
    private static byte[] ReadReusableChunk(string source, long offset, UpdateChunk chunk) {
        // Returns null when the file is missing or too short to hold the chunk at this offset.
        if(!File.Exists(source) || new FileInfo(source).Length < offset+chunk.length) return null;
        // Reads in a loop because Read may return fewer bytes than asked. A short read or a hash
        // mismatch yields null.
        using(var input=File.OpenRead(source)) { input.Position=offset; byte[] bytes=new byte[chunk.length]; int read=0; while(read<bytes.Length){int n=input.Read(bytes,read,bytes.Length-read); if(n==0)break; read+=n;} return read==bytes.Length && Hash(bytes)==chunk.sha256.ToLowerInvariant() ? bytes : null; }
    }
    public static string Download(string current, VerifiedUpdate release, Func<UpdateChunk, Stream> open, Action<int> progress) {
        return DownloadTo(current, release, open, CacheRoot, progress);
    }
    public static string DownloadTo(string current, VerifiedUpdate release, Func<UpdateChunk, Stream> open, string cacheRoot, Action<int> progress) {
        // Rebuilds the manifest from the signed bytes instead of using the Manifest object that
        // was passed in.
        release=Parse(release.Body,release.Signature);
        string cache=Path.Combine(cacheRoot,release.Manifest.version); Directory.CreateDirectory(cache);
        // Rejects a cache folder that is a link or junction.
        if ((File.GetAttributes(cache)&FileAttributes.ReparsePoint)!=0) throw new IOException("Linked update cache is not permitted.");
        // Parse guarantees total is greater than zero, so the percentage below never divides by
        // zero.
        long total=release.Manifest.files.Sum(f=>f.length), done=0;
        // Each file is written to a uniquely named ".part" file opened with CreateNew. Downloaded
        // bytes must equal compressedLength exactly, and the gunzipped bytes must match the chunk
        // length and hash. Progress reports done*100/total, so 3,000,000 of 12,000,000 bytes
        // reports 25.
        foreach(var f in release.Manifest.files){ string target=PayloadIntegrity.SafePath(cache,f.path); Directory.CreateDirectory(Path.GetDirectoryName(target)); if(Matches(target,f)){done+=f.length;continue;} string existing=PayloadIntegrity.SafePath(current,f.path); string part=target+".part-"+Guid.NewGuid().ToString("N"); using(var output=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { if(Matches(existing,f)) { using(var input=File.OpenRead(existing)) input.CopyTo(output); done+=f.length; } else { long off=0; foreach(var c in f.chunks){ byte[] old=ReadReusableChunk(existing,off,c); if(old==null){ byte[] raw; using(var net=open(c)) raw=ReadLimit(net,c.compressedLength); if(raw.LongLength!=c.compressedLength) throw new IOException("Incomplete update download."); byte[] bytes; using(var gz=new GZipStream(new MemoryStream(raw),CompressionMode.Decompress)) bytes=ReadLimit(gz,c.length); if(bytes.LongLength!=c.length || Hash(bytes)!=c.sha256.ToLowerInvariant()) throw new CryptographicException("Update chunk hash mismatch."); old=bytes; } output.Write(old,0,old.Length); off+=c.length; done+=c.length; if(progress!=null)progress((int)Math.Min(100,done*100/total));} } }
            // The whole file is hashed again before it replaces any earlier target.
            if(!Matches(part,f)) throw new CryptographicException("Downloaded file hash mismatch."); if(File.Exists(target))File.Delete(target); File.Move(part,target);
        }
        // The manifest and signature are written only after every file is in place, so Verify
        // checks a complete set.
        File.WriteAllBytes(Path.Combine(cache,"payload-manifest.json"),release.Body); File.WriteAllBytes(Path.Combine(cache,"payload-manifest.sig"),release.Signature);
        string problem; if(!PayloadIntegrity.Verify(cache,null,out problem))throw new CryptographicException(problem); return cache;
    }
    public static int ApplyWithConsent(string cache) {
        string self=Process.GetCurrentProcess().MainModule.FileName;
        // The path is embedded in a quoted argument, and a quote would split it into other
        // arguments.
        if(cache.Contains("\"")) throw new IOException("Invalid cache path.");
        // The "runas" verb requests elevation and needs UseShellExecute. Windows reports error
        // 1223 when the user cancels the prompt, and that code is returned instead of thrown.
        var start=new ProcessStartInfo(self,"--apply-update \""+cache+"\""){Verb="runas",UseShellExecute=true}; try { using(var p=Process.Start(start)){ p.WaitForExit(); return p.ExitCode; } } catch(System.ComponentModel.Win32Exception declined) when(declined.NativeErrorCode==1223) { return declined.NativeErrorCode; }
    }
    public static void Apply(string cache) {
        // Stages first, then parses the manifest stored in the staged folder so Activate uses its
        // signed version.
        string target=StageVerifiedVersion(cache,InstallRoot);
        var verified=Parse(File.ReadAllBytes(Path.Combine(target,"payload-manifest.json")),File.ReadAllBytes(Path.Combine(target,"payload-manifest.sig")));
        Activate(target,verified.Manifest.version);
    }
    public static string StageVerifiedVersion(string cache, string installRoot) {
        string problem; if(!PayloadIntegrity.Verify(cache,null,out problem)) throw new CryptographicException(problem);
        var verified=Parse(File.ReadAllBytes(Path.Combine(cache,"payload-manifest.json")),File.ReadAllBytes(Path.Combine(cache,"payload-manifest.sig")));
        // Versions are kept side by side as Versions/<version>.
        string versions=Path.Combine(installRoot,"Versions"); Directory.CreateDirectory(versions); PayloadIntegrity.SafePath(installRoot,"Versions/check"); string target=Path.Combine(versions,verified.Manifest.version);
        // Files are copied into a fresh uniquely named folder so a partial copy never sits at the
        // version path.
        string incoming=Path.Combine(versions,"incoming-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(incoming);
        foreach(var f in verified.Manifest.files){string p=PayloadIntegrity.SafePath(incoming,f.path);Directory.CreateDirectory(Path.GetDirectoryName(p));File.Copy(PayloadIntegrity.SafePath(cache,f.path),p);}
        File.WriteAllBytes(Path.Combine(incoming,"payload-manifest.json"),verified.Body);File.WriteAllBytes(Path.Combine(incoming,"payload-manifest.sig"),verified.Signature);
        if(!PayloadIntegrity.Verify(incoming,null,out problem)) throw new CryptographicException(problem);
        // A folder already at the target that still verifies is reused as is. One that fails is
        // renamed aside with a unique suffix, not deleted.
        if(Directory.Exists(target)){if(!PayloadIntegrity.Verify(target,null,out problem))Directory.Move(target,target+".replaced-"+Guid.NewGuid().ToString("N"));else return target;}
        Directory.Move(incoming,target);
        return target;
    }
    private static void Activate(string target, string version) {
        // WScript.Shell is created through COM and used with late binding via dynamic.
        string exe=Path.Combine(target,"PoolLiveGlobalLauncher.exe"); var shellType=Type.GetTypeFromProgID("WScript.Shell"); dynamic shell=Activator.CreateInstance(shellType);
        string desktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),"BRIBELIO.lnk");
        string menu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),"Programs","BRIBELIO","BRIBELIO.lnk");
        // Both shortcuts start the launcher inside the versioned folder. ",0" selects the
        // executable's first icon.
        foreach(string shortcut in new[]{desktop,menu}){Directory.CreateDirectory(Path.GetDirectoryName(shortcut));dynamic link=shell.CreateShortcut(shortcut);link.TargetPath=exe;link.WorkingDirectory=target;link.IconLocation=exe+",0";link.Save();}
        // Registry64 writes the 64-bit uninstall key even from a 32-bit process. Writing under
        // LocalMachine requires elevation, and CreateSubKey opens the key or creates it.
        using(var key=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry64).CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BribeLio")){key.SetValue("DisplayVersion",version); key.SetValue("DisplayIcon",exe);}
    }
}
