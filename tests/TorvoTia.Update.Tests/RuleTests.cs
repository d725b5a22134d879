/*
 * Exercises the library in process, with UpdateEngine, PackagePlanner, ModuleInventory,
 * ClientProcessShutdown and InstallSafety fed by feeds that Sandbox.Publish signs. Most tests
 * spoil one input, such as the signature, channel, schema, expiry, package name, size, hash or
 * path, and assert which exception type results. The others pin the comparison, grouping,
 * inventory and name-matching rules with small traced cases.
 */
using System.Security.Cryptography;
using Xunit;

namespace TorvoTia.Update.Tests;

/// <summary>The rules the jobs rest on, through the library as the programs join it.</summary>
public class RuleTests
{
    static readonly InstalledModule OldMatrix = new() { Id = "matrix", Version = "2.0.0" };

    /// <summary>
    /// Each case changes one thing in an otherwise valid feed. A stranger's P-256 key, which does
    /// not match public.pem, surfaces as CryptographicException, and every other fault surfaces as
    /// InvalidDataException. The expiry cases are one minute in the past and 32 days ahead, while
    /// Sandbox's default of 10 days is accepted.
    /// </summary>
    [Theory]
    [InlineData("signature")]
    [InlineData("channel")]
    [InlineData("schema")]
    [InlineData("expired")]
    [InlineData("long-lived")]
    public async Task Check_rejects_an_untrusted_or_invalid_feed(string fault)
    {
        using var box = new Sandbox();
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var feed = Sandbox.Feed(box.Package("matrix", "2.1.0", 1));
        if (fault == "channel") feed.Channel = "candidate";
        if (fault == "schema") feed.Schema = "torvotia.update-feed/2";
        if (fault == "expired") feed.ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1);
        if (fault == "long-lived") feed.ExpiresUtc = DateTimeOffset.UtcNow.AddDays(32);
        box.Publish(feed, key: fault == "signature" ? stranger : null);
        using var engine = new UpdateEngine(box.Config(OldMatrix));
        var error = await Record.ExceptionAsync(() => engine.CheckAsync());
        Assert.IsType(fault == "signature" ? typeof(CryptographicException) : typeof(InvalidDataException), error);
    }

    [Fact]
    public async Task Check_compares_version_first_then_build()
    {
        using var box = new Sandbox();
        // Traced against the installed modules: matrix 1.2.0 b5 beats b4 on build alone, and admin
        // 1.1.9 loses to 1.2.0 even with build 99. Clsbld is equal and is dropped. Mailscan 1.10.0
        // beats 1.9.0, so version parts compare as numbers, not text. The expected order is the
        // feed order.
        box.Publish(Sandbox.Feed(box.Package("matrix", "1.2.0", 5), box.Package("admin", "1.1.9", 99), box.Package("clsbld", "1.2.0", 4), box.Package("mailscan", "1.10.0", 1)));
        using var engine = new UpdateEngine(box.Config(
            new() { Id = "matrix", Version = "1.2.0", Build = 4 }, new() { Id = "admin", Version = "1.2.0", Build = 1 },
            new() { Id = "clsbld", Version = "1.2.0", Build = 4 }, new() { Id = "mailscan", Version = "1.9.0", Build = 50 }));
        Assert.Equal(["matrix", "mailscan"], (await engine.CheckAsync()).Available.Select(x => x.Id));
    }

    /// <summary>
    /// The missing first location is skipped and the second one is read and reported as Origin. The
    /// download then finds matrix's package in that manifest's folder.
    /// </summary>
    [Fact]
    public async Task Check_falls_back_through_manifest_locations_and_downloads_beside_the_one_read()
    {
        using var box = new Sandbox();
        var matrix = box.Package("matrix", "2.1.0", 1);
        var second = box.Publish(Sandbox.Feed(matrix), "second.json");
        var config = box.Config(OldMatrix);
        config.ManifestLocations = [Path.Combine(box.Dir, "missing.json"), second];
        using var engine = new UpdateEngine(config);
        var result = await engine.CheckAsync();
        Assert.Equal(second, result.Origin);
        Assert.True(await UpdateEngine.VerifyPackageAsync(await engine.DownloadAsync(matrix), matrix));

        // With only a missing location, the check fails with IOException.
        config.ManifestLocations = [Path.Combine(box.Dir, "missing.json")];
        using var none = new UpdateEngine(config);
        await Assert.ThrowsAsync<IOException>(() => none.CheckAsync());
        // A relative location fails the whole check with InvalidDataException, even though a valid
        // absolute one follows it.
        config.ManifestLocations = ["relative/manifest.json", second];
        using var relative = new UpdateEngine(config);
        await Assert.ThrowsAsync<InvalidDataException>(() => relative.CheckAsync());
    }

    /// <summary>
    /// A subfolder, a name starting with dots and a non-MSI extension are each refused already at
    /// check time, with the exact message asserted below.
    /// </summary>
    [Theory]
    [InlineData("sub/matrix.msi")]
    [InlineData("..matrix.msi")]
    [InlineData("matrix.exe")]
    public async Task Check_accepts_only_simple_msi_file_names(string package)
    {
        using var box = new Sandbox();
        var matrix = box.Package("matrix", "2.1.0", 1); matrix.Package = package;
        box.Publish(Sandbox.Feed(matrix));
        using var engine = new UpdateEngine(box.Config(OldMatrix));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => engine.CheckAsync());
        Assert.Equal("Package must be a simple MSI filename", error.Message);
    }

    [Fact]
    public async Task Download_rejects_a_package_that_differs_and_replaces_a_bad_cached_file()
    {
        using var box = new Sandbox();
        var matrix = box.Package("matrix", "2.1.0", 1);
        // Each release alters one property. The declared size is one byte short of the real file,
        // so it fails with InvalidDataException. The other release keeps the right size with a
        // wrong hash, so it fails with CryptographicException.
        var longer = new ModuleRelease { Id = "matrix", Version = "2.1.0", Build = 1, Package = matrix.Package, Sha256 = matrix.Sha256, Size = matrix.Size - 1 };
        var otherHash = new ModuleRelease { Id = "matrix", Version = "2.1.0", Build = 1, Package = matrix.Package, Sha256 = new string('A', 64), Size = matrix.Size };
        box.Publish(Sandbox.Feed(matrix));
        using var engine = new UpdateEngine(box.Config(OldMatrix));
        await engine.CheckAsync();
        await Assert.ThrowsAsync<InvalidDataException>(() => engine.DownloadAsync(longer));
        await Assert.ThrowsAsync<CryptographicException>(() => engine.DownloadAsync(otherHash));
        // By now the downloads directory exists, but neither failed download may leave a file in
        // it.
        Assert.Empty(Directory.GetFiles(Path.Combine(box.State, "downloads")));

        // The cache name is the upper-case hex hash plus ".msi". Seeding it with zeros of the
        // right size and then seeing it verify after DownloadAsync shows that a bad cached file is
        // replaced, not trusted.
        var cached = Path.Combine(box.State, "downloads", matrix.Sha256.ToUpperInvariant() + ".msi");
        File.WriteAllBytes(cached, new byte[matrix.Size]);
        Assert.Equal(cached, await engine.DownloadAsync(matrix));
        Assert.True(await UpdateEngine.VerifyPackageAsync(cached, matrix));
    }

    [Fact]
    public void Planner_groups_by_file_name_and_refuses_one_name_with_two_hashes()
    {
        // Grouping treats "suite.msi" and "SUITE.msi" as one name and 64 'a' and 64 'A' as one
        // hash. Groups and their modules keep first-seen order, and one name with two different
        // hashes throws.
        ModuleRelease Release(string id, string package, string hash) => new() { Id = id, Version = "1.0.0", Build = 1, Package = package, Sha256 = hash, Size = 2048 };
        var groups = PackagePlanner.Group([Release("matrix", "suite.msi", new string('a', 64)), Release("admin", "SUITE.msi", new string('A', 64)), Release("clsbld", "clsbld.msi", new string('b', 64))]);
        Assert.Equal(["matrix, admin", "clsbld"], groups.Select(g => string.Join(", ", g.Modules.Select(m => m.Id))));
        Assert.Throws<InvalidDataException>(() => PackagePlanner.Group([Release("matrix", "suite.msi", new string('a', 64)), Release("admin", "suite.msi", new string('b', 64))]));
    }

    [Fact]
    public void Inventory_takes_file_versions_from_install_roots_over_configured_modules()
    {
        // The library assembly copied as Matrix.exe gives matrix 1.0.0 build 0 from its file
        // version, overriding the configured 2.0.0. Admin has no file and keeps its configured
        // 3.0.0 build 2. The missing root is passed over, and nothing beyond the two modules is
        // added.
        using var box = new Sandbox();
        File.Copy(typeof(UpdateEngine).Assembly.Location, Path.Combine(box.Root, "Matrix.exe"));
        var config = box.Config(OldMatrix, new() { Id = "admin", Version = "3.0.0", Build = 2 });
        config.InstallRoots.Add(Path.Combine(box.Dir, "missing"));
        var modules = ModuleInventory.Resolve(config).ToDictionary(m => m.Id);
        Assert.Equal(("1.0.0", 0L), (modules["matrix"].Version, modules["matrix"].Build));
        Assert.Equal(("3.0.0", 2L), (modules["admin"].Version, modules["admin"].Build));
        Assert.Equal(2, modules.Count);
    }

    /// <summary>
    /// A managed path must sit under a root on a directory boundary (/opt/klikx is not under
    /// /opt/klik/), end in .exe and carry a known client name. A relative candidate path is
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("/opt/klik/Matrix.exe", true)]
    [InlineData("/opt/klikx/Matrix.exe", false)]
    [InlineData("/opt/klik/Matrix.dll", false)]
    [InlineData("/opt/klik/Notepad.exe", false)]
    [InlineData("opt/klik/Matrix.exe", false)]
    public void Shutdown_manages_only_client_executables_under_an_install_root(string path, bool managed) =>
        Assert.Equal(managed, ClientProcessShutdown.IsManagedExecutable(path, ["relative", "/opt/klik/"]));

    /// <summary>
    /// Unknown names such as notepad are dropped. Matrix appears in three spellings but is reported
    /// once, with the result sorted.
    /// </summary>
    [Fact]
    public void Install_safety_reports_known_client_names_once_and_sorted() =>
        Assert.Equal(["Admin", "frwebsrv", "matrix"], InstallSafety.BlockingNames(["matrix", "notepad", "Matrix", "frwebsrv", "Admin", "Matrix.exe"]));
}
