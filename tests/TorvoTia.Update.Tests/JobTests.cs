/*
 * Runs the built publisher and update programs as child processes against a throwaway Sandbox,
 * then checks their exit codes, printed text and the files they leave behind. Each test builds a
 * feed and a config, runs one command (publish, check, offer, install or service) with piped
 * standard input, and inspects the state directory afterwards. FeedWithOneNewer sets up the shared
 * case in which exactly one installed module has a newer release.
 */
using System.Text.Json;
using Xunit;

namespace TorvoTia.Update.Tests;

/// <summary>Each job through the built publisher and update service programs.</summary>
public class JobTests
{
    [Fact]
    public async Task Publisher_signs_matching_packages_and_refuses_a_changed_one()
    {
        using var box = new Sandbox();
        var matrix = box.Package("matrix", "2.1.0", 7);
        // The unsigned feed is the publisher's input, and the package file it names sits beside it
        // in box.Dir. The private key written next is the counterpart of the public.pem the
        // Sandbox constructor already wrote.
        var feed = Path.Combine(box.Dir, "feed.json"); JsonFiles.WriteAtomic(feed, Sandbox.Feed(matrix));
        var key = Path.Combine(box.Dir, "private.pem"); File.WriteAllText(key, box.Key.ExportECPrivateKeyPem());

        // The output goes to box.Manifest, the location Config points the engine at, so the engine
        // check reads exactly what the publisher signed.
        var signed = Sandbox.Run("Publisher", "", "--feed", feed, "--key", key, "--out", box.Manifest);
        Assert.Equal(0, signed.Code);
        using var engine = new UpdateEngine(box.Config(new InstalledModule { Id = "matrix", Version = "2.0.0" }));
        // Installed 2.0.0 against the published 2.1.0, so matrix must be the single available
        // release.
        Assert.Equal("matrix", Assert.Single((await engine.CheckAsync()).Available).Id);

        // Zeros of the same size keep the declared Size right, so the refusal below can only come
        // from the hash no longer matching.
        File.WriteAllBytes(Path.Combine(box.Dir, matrix.Package), new byte[matrix.Size]);
        var other = Path.Combine(box.Dir, "other.json");
        var refused = Sandbox.Run("Publisher", "", "--feed", feed, "--key", key, "--out", other);
        Assert.Equal(1, refused.Code);
        Assert.Contains("modified package: matrix", refused.Err);
        // A refused run must leave no partial manifest at the output path.
        Assert.False(File.Exists(other));
    }

    /// <summary>
    /// Matrix is installed as 2.0.0 build 9 against the published 2.1.0 build 7, so the higher
    /// version wins despite the lower build. Admin matches exactly and is not newer, and clsbld is
    /// published but not installed. The config is written to disk because the child programs read
    /// it from a file.
    /// </summary>
    static Sandbox FeedWithOneNewer(out string config)
    {
        var box = new Sandbox();
        box.Publish(Sandbox.Feed(box.Package("matrix", "2.1.0", 7), box.Package("admin", "1.0.0", 3), box.Package("clsbld", "9.0.0", 1)));
        config = box.WriteConfig(box.Config(new() { Id = "matrix", Version = "2.0.0", Build = 9 }, new() { Id = "admin", Version = "1.0.0", Build = 3 }));
        return box;
    }

    [Fact]
    public void Check_lists_only_newer_installed_modules_and_writes_the_offer()
    {
        using var box = FeedWithOneNewer(out var config);
        var run = Sandbox.Run("TorvoTia.Update", "", "check", "--config", config);
        Assert.Equal(0, run.Code);
        Assert.Contains("Newer installed modules: 1", run.Out);
        Assert.Contains("matrix: 2.1.0 build 7", run.Out);
        using var offer = JsonDocument.Parse(File.ReadAllText(Path.Combine(box.State, "offer.json")));
        Assert.Equal(["matrix"], offer.RootElement.GetProperty("available").EnumerateArray().Select(x => x.GetProperty("id").GetString()));
        // Check must only write the offer, so no downloads directory may appear.
        Assert.False(Directory.Exists(Path.Combine(box.State, "downloads")));
    }

    /// <summary>
    /// The answer is piped to standard input: "y" stages exactly one .msi in downloads, and "n"
    /// stages none and may leave the directory absent.
    /// </summary>
    [Theory]
    [InlineData("y\n", 1)]
    [InlineData("n\n", 0)]
    public void Offer_stages_verified_packages_only_when_answered_yes(string answer, int staged)
    {
        using var box = FeedWithOneNewer(out var config);
        var run = Sandbox.Run("TorvoTia.Update", answer, "offer", "--config", config);
        Assert.Equal(0, run.Code);
        var downloads = Path.Combine(box.State, "downloads");
        Assert.Equal(staged, Directory.Exists(downloads) ? Directory.GetFiles(downloads, "*.msi").Length : 0);
    }

    [Fact]
    public void Install_is_refused_while_interactive_install_is_disabled()
    {
        using var box = FeedWithOneNewer(out var config);
        var run = Sandbox.Run("TorvoTia.Update", "y\n", "install", "--config", config, "--module", "matrix");
        Assert.Equal(1, run.Code);
        Assert.Contains("Interactive MSI installation is disabled", run.Err);
        Assert.False(Directory.Exists(Path.Combine(box.State, "downloads")));
    }

    [Fact]
    public async Task Service_writes_the_offer_on_its_first_poll()
    {
        using var box = FeedWithOneNewer(out var config);
        using var service = Sandbox.Start("TorvoTia.Update", "service", "--config", config);
        // The finally block kills the whole process tree and waits for it, so the Sandbox
        // directory can be deleted on dispose even when an assertion fails.
        try
        {
            var offer = Path.Combine(box.State, "offer.json");
            // Polls for up to 300 × 100 ms, about 30 seconds, and stops early once the offer
            // exists or the service has exited. The HasExited check below separates a crashed
            // service from a slow one.
            for (int i = 0; i < 300 && !File.Exists(offer) && !service.HasExited; i++) await Task.Delay(100);
            Assert.True(File.Exists(offer));
            Assert.False(service.HasExited);
        }
        finally { service.Kill(true); await service.WaitForExitAsync(); }
    }
}
