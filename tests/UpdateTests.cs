using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

public sealed class UpdateTests
{
    [Fact]
    public void RequiredUpdateDownloadsOnlyTheChangedChunkAndStagesAVerifiedVersion()
    {
        using (var installation = new Installation())
        {
            string installed = installation.Make("installed", "1.0.0.0"), site = Path.Combine(installation.Root, "site");
            string release = installation.Make("release", "1.0.0.0");
            // Offset 5 MiB falls in chunk 1, which spans 4 to 8 MiB of the 8389608-byte file.
            // OpenWrite does not truncate, so chunks 0 and 2 stay identical to the installed copy.
            using (var data = File.OpenWrite(Path.Combine(release, "Game", "data.pak"))) { data.Position = 5 * 1048576; data.WriteByte(1); data.WriteByte(2); }
            Publisher.Publish(release, "1.0.0.1", site);

            var envelope = new JavaScriptSerializer().Deserialize<UpdateEnvelope>(File.ReadAllText(Path.Combine(site, "channels", "stable.json")));
            VerifiedUpdate update = OnlineUpdates.Parse(Convert.FromBase64String(envelope.payload), Convert.FromBase64String(envelope.signature));
            UpdateChunk changed = update.Manifest.files.Single(f => f.path == "Game/data.pak").chunks[1];
            // Launcher, game and chunks 0 and 2 already match the installed files, so the estimate
            // must equal just the changed chunk's compressed size.
            Assert.Equal(changed.compressedLength, OnlineUpdates.EstimateDownload(installed, update.Manifest));

            var opened = new List<string>();
            // The opener records every chunk hash requested, so the next assertion proves the
            // other chunks came without a download.
            string cache = OnlineUpdates.DownloadTo(installed, update, c => { opened.Add(c.sha256); return File.OpenRead(Path.Combine(site, "blobs", c.sha256 + ".gz")); }, Path.Combine(installation.Root, "cache"), null);
            Assert.Equal(new[] { changed.sha256 }, opened);
            string error;
            // The cache must pass verification as a complete signed installation, not just hold
            // the new chunk.
            Assert.True(PayloadIntegrity.Verify(cache, null, out error), error);

            string staged = OnlineUpdates.StageVerifiedVersion(cache, Path.Combine(installation.Root, "Program Files"));
            // Staging names the folder after the manifest's version under Versions.
            Assert.Equal(Path.Combine(installation.Root, "Program Files", "Versions", "1.0.0.1"), staged);
            Assert.True(PayloadIntegrity.Verify(staged, null, out error), error);
        }
    }

    [Fact]
    public void ParseAndDownloadRefuseWhatThePublisherDidNotSign()
    {
        using (var installation = new Installation())
        {
            string site = Path.Combine(installation.Root, "site"), folder = installation.Make("release", "1.0.0.1", site);
            byte[] body = File.ReadAllBytes(Path.Combine(folder, "payload-manifest.json"));

            Assert.Throws<CryptographicException>(() => OnlineUpdates.Parse(body, Installation.SignedByAnotherKey(body)));
            // Files are in ordinal order, so index 0 is Game/PoolLiveGlobal.exe, 1 is
            // Game/data.pak and 2 is the launcher.
            AssertRefused("Unsafe/duplicate update path.", folder, m => m.files[2].path = "Other.exe");
            AssertRefused("Unsafe/duplicate update path.", folder, m => m.files.Add(m.files[0]));
            // Chunk 2 of data.pak is the 1000-byte tail, and shortening it makes the chunks sum to
            // one byte less than the file's length.
            AssertRefused("Update chunk lengths do not match file.", folder, m => m.files[1].chunks[2].length -= 1);

            // The game's only chunk signed under another hash: the blob served for it no longer matches.
            UpdateChunk game = OnlineUpdates.Parse(body, Publisher.Sign(body)).Manifest.files[0].chunks[0];
            byte[] changed = Installation.Changed(folder, m => m.files[0].chunks[0].sha256 = new string('0', 64));
            VerifiedUpdate update = OnlineUpdates.Parse(changed, Publisher.Sign(changed));
            // The target folder holds nothing, so chunks must be fetched. Whatever chunk is asked
            // for, the opener serves the original game blob, which cannot match the altered signed
            // hash.
            var exception = Assert.Throws<CryptographicException>(() => OnlineUpdates.DownloadTo(Path.Combine(installation.Root, "empty"), update,
                c => File.OpenRead(Path.Combine(site, "blobs", game.sha256 + ".gz")), Path.Combine(installation.Root, "cache"), null));
            Assert.Equal("Update chunk hash mismatch.", exception.Message);
        }
    }

    static void AssertRefused(string reason, string folder, Action<PayloadManifest> change)
    {
        byte[] body = Installation.Changed(folder, change);
        Assert.Equal(reason, Assert.Throws<IOException>(() => OnlineUpdates.Parse(body, Publisher.Sign(body))).Message);
    }
}
