/*
 * Checks installation verification two ways: by running the built launcher as a separate mono
 * process with --verify-only, and by calling PayloadIntegrity.Verify directly. An untouched
 * installation must exit 0, and one with an altered data.pak must exit 2 with the file named on
 * stderr. The second test injects one fault at a time and restores the folder before the next
 * fault: a signature from another key, an extra unsigned dll, and a path with a parent segment.
 * Each one must be refused with its exact message.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public sealed class VerifyTests
{
    [Fact]
    public void VerifyOnlyExitsZeroForASignedInstallationAndTwoNamingAChangedFile()
    {
        using (var installation = new Installation())
        {
            string folder = installation.Make("install", "1.0.0.0");
            string error;
            Assert.Equal(0, VerifyOnly(folder, out error));
            // Appending changes both the length and the hash of data.pak.
            File.AppendAllText(Path.Combine(folder, "Game", "data.pak"), "changed");
            Assert.Equal(2, VerifyOnly(folder, out error));
            Assert.Contains("Game/data.pak", error);
        }
    }

    [Fact]
    public void VerifyRefusesAnotherKeyAnUnexpectedDllAndAnUnsafePath()
    {
        using (var installation = new Installation())
        {
            string folder = installation.Make("install", "1.0.0.0"), error;
            string manifest = Path.Combine(folder, "payload-manifest.json"), signature = Path.Combine(folder, "payload-manifest.sig");
            byte[] body = File.ReadAllBytes(manifest), signed = File.ReadAllBytes(signature);

            File.WriteAllBytes(signature, Installation.SignedByAnotherKey(body));
            Assert.False(PayloadIntegrity.Verify(folder, null, out error));
            Assert.Equal("The installation manifest signature is invalid.", error);
            // Putting the real signature back leaves the dll as the only fault in the next check.
            File.WriteAllBytes(signature, signed);

            File.WriteAllText(Path.Combine(folder, "Game", "hook.dll"), "not signed");
            Assert.False(PayloadIntegrity.Verify(folder, null, out error));
            Assert.Equal("Unexpected executable/configuration file: hook.dll", error);
            File.Delete(Path.Combine(folder, "Game", "hook.dll"));
            // Passing again confirms the folder is valid before the path check.
            Assert.True(PayloadIntegrity.Verify(folder, null, out error), error);

            // The path still names the same file and is properly re-signed, so the refusal comes
            // from the path's form alone.
            body = Installation.Changed(folder, m => m.files[1].path = "Game/../Game/data.pak");
            File.WriteAllBytes(manifest, body);
            File.WriteAllBytes(signature, Publisher.Sign(body));
            Assert.False(PayloadIntegrity.Verify(folder, null, out error));
            Assert.Equal("Unsafe manifest path.", error);
        }
    }

    static int VerifyOnly(string folder, out string error)
    {
        // The launcher copied in by Installation is the assembly holding PayloadIntegrity, and
        // running it needs mono on the PATH.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "PoolLiveGlobalLauncher.exe") + "\" --verify-only") { UseShellExecute = false, RedirectStandardError = true };
        using (var process = Process.Start(start))
        {
            // Stderr is drained before WaitForExit so a full pipe buffer cannot block the child
            // process forever.
            error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
