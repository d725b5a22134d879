/*
 * Checks a signed update feed for newer module releases and fetches their MSI packages. CheckAsync
 * tries each configured manifest location in turn, verifies the envelope's ECDSA signature with
 * the configured public key, validates the feed and compares it with the installed module
 * inventory. The location that answered is remembered in _activeManifest, and PackageSource and
 * DownloadAsync resolve package names against it, so a successful CheckAsync must come before any
 * download. Downloads land in a hash-named cache under the state directory and are kept only when
 * their length and SHA-256 match the signed metadata.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorvoTia.Update;

public sealed class UpdateEngine : IDisposable
{
    private readonly UpdateConfig _config;
    private readonly HttpClient _http;
    /// <summary>
    /// Set by CheckAsync to the location it read; its scheme decides whether packages are fetched
    /// over HTTPS or copied from the filesystem.
    /// </summary>
    private string _activeManifest = "";

    public UpdateEngine(UpdateConfig config)
    {
        _config = config;
        // Exact, case-sensitive match; CheckAsync later requires the feed's channel to equal this
        // value.
        if (_config.Channel is not ("stable" or "candidate" or "internal")) throw new InvalidDataException("Unrecognized update channel");
        // The ManifestLocations list takes precedence, so the single ManifestLocation is required
        // only when the list is empty.
        if (string.IsNullOrWhiteSpace(_config.StateDirectory) || (_config.ManifestLocations.Count == 0 && string.IsNullOrWhiteSpace(_config.ManifestLocation)) || string.IsNullOrWhiteSpace(_config.TrustedPublicKeyPemFile)) throw new InvalidDataException("Location, key and state directory are required");
        // Inclusive range, from 5 minutes up to one day (1440).
        if (_config.CheckIntervalMinutes is < 5 or > 1440) throw new InvalidDataException("Invalid check interval");
        // With redirects disabled, a 3xx response is not followed and fails
        // EnsureSuccessStatusCode.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(4) };
    }

    public void Dispose() => _http.Dispose();
    /// <summary>
    /// Resolved against the current directory each time it is read.
    /// </summary>
    public string StateDir => Path.GetFullPath(_config.StateDirectory);

    /// <summary>
    /// Only absolute URIs with the https scheme count; everything else is treated as a file path by
    /// the callers.
    /// </summary>
    private static bool IsHttps(string source) => Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// HTTPS URLs are returned unchanged, fully qualified local or UNC paths are normalized with
    /// GetFullPath, and any other form throws.
    /// </summary>
    private static string ValidateManifestLocation(string source)
    {
        if (IsHttps(source)) return source;
        if (Path.IsPathFullyQualified(source)) return Path.GetFullPath(source);
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "ftp" or "file") throw new InvalidDataException("Only HTTPS and absolute filesystem/UNC paths are allowed");
        if (!Path.IsPathFullyQualified(source)) throw new InvalidDataException("Only absolute local/UNC paths and HTTPS are allowed");
        return Path.GetFullPath(source);
    }

    /// <summary>
    /// Allows only a bare name of at most 200 characters ending in .msi, with no separators, colon
    /// or "..", so it cannot leave the manifest's folder; "core.msi" passes, "..\core.msi" throws.
    /// </summary>
    private static void CheckPackageFilename(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200 || name.Contains('/') || name.Contains('\\') || name.Contains(':') || name.Contains("..", StringComparison.Ordinal) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package must be a simple MSI filename");
    }

    private string PackageSource(string filename)
    {
        CheckPackageFilename(filename);
        if (IsHttps(_activeManifest))
        {
            var baseUri = new Uri(_activeManifest);
            var resolved = new Uri(baseUri, Uri.EscapeDataString(filename));
            // The package must come from the same scheme, host and port as the signed manifest.
            if (resolved.Scheme != Uri.UriSchemeHttps || !string.Equals(resolved.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase) || resolved.Port != baseUri.Port) throw new InvalidDataException("Package origin differs from signed feed origin");
            return resolved.AbsoluteUri;
        }
        // For file sources the package sits in the same directory as the manifest file.
        return Path.Combine(Path.GetDirectoryName(_activeManifest)!, filename);
    }

    /// <summary>
    /// Reads a whole manifest into memory, capped at 1 MiB for both HTTPS and files.
    /// </summary>
    private async Task<byte[]> ReadSource(string source, CancellationToken ct)
    {
        if (IsHttps(source))
        {
            using var response = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // A declared Content-Length allows early rejection, but it can be absent, so the loop
            // also counts bytes.
            if (response.Content.Headers.ContentLength is > 1024 * 1024) throw new InvalidDataException("Manifest is too large");
            using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var ms = new MemoryStream();
            var chunk = new byte[32 * 1024];
            int n;
            while ((n = await stream.ReadAsync(chunk, ct)) > 0)
            {
                // Checked before each write, so the buffer never grows past the cap.
                if (ms.Length + n > 1024 * 1024) throw new InvalidDataException("Manifest is too large");
                ms.Write(chunk, 0, n);
            }
            return ms.ToArray();
        }
        var file = new FileInfo(source);
        if (!file.Exists) throw new FileNotFoundException("Update source unavailable", source);
        if (file.Length > 1024 * 1024) throw new InvalidDataException("Manifest too large");
        return await File.ReadAllBytesAsync(source, ct);
    }

    public async Task<UpdateResult> CheckAsync(CancellationToken ct = default)
    {
        // Wraps the single configured location in a one-element collection.
        var locations = _config.ManifestLocations.Count > 0 ? _config.ManifestLocations : [_config.ManifestLocation];
        byte[]? envelopeBytes = null;
        Exception? lastTransportError = null;
        foreach (var source in locations)
        {
            // Validation runs outside the try, so a malformed location aborts the whole check
            // instead of moving to the next one.
            var location = ValidateManifestLocation(source);
            try
            {
                envelopeBytes = await ReadSource(location, ct);
                _activeManifest = location;
                break;
            }
            catch (Exception ex) when ((ex is IOException or HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                // Transport failures fall through to the next location; when the caller's token is
                // cancelled the filter fails and cancellation propagates.
                lastTransportError = ex;
            }
        }
        // Reached only when every location failed; the last transport error becomes the inner
        // exception.
        if (envelopeBytes is null) throw new IOException("Neither Internet nor LAN update source was reachable", lastTransportError);
        var envelope = JsonSerializer.Deserialize<SignedEnvelope>(envelopeBytes, JsonFiles.Options) ?? throw new InvalidDataException("Invalid signed envelope");
        if (envelope.Algorithm != "ECDSA-P256-SHA256") throw new CryptographicException("Untrusted signature algorithm");
        var payload = Convert.FromBase64String(envelope.PayloadBase64);
        var signature = Convert.FromBase64String(envelope.SignatureBase64);
        if (payload.Length > 1024 * 1024) throw new InvalidDataException("Payload too large");
        using var ecdsa = ECDsa.Create();
        // The trusted key is reread from its PEM file on every check.
        ecdsa.ImportFromPem(File.ReadAllText(_config.TrustedPublicKeyPemFile));
        if (ecdsa.KeySize != 256) throw new CryptographicException("Publisher key must be P-256");
        // The signature covers the decoded payload bytes, so the feed JSON is parsed only after
        // verification succeeds.
        if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)) throw new CryptographicException("Update manifest signature verification failed");
        var feed = JsonSerializer.Deserialize<UpdateFeed>(payload, JsonFiles.Options) ?? throw new InvalidDataException("Invalid feed JSON");
        if (feed.Schema != "torvotia.update-feed/1" || feed.Channel != _config.Channel) throw new InvalidDataException("Feed schema or channel mismatch");
        // The expiry must be in the future and no more than 31 days ahead.
        if (feed.ExpiresUtc <= DateTimeOffset.UtcNow || feed.ExpiresUtc > DateTimeOffset.UtcNow.AddDays(31)) throw new InvalidDataException("Expired or unreasonably long-lived feed");
        if (feed.Modules.Count is < 1 or > 100) throw new InvalidDataException("Invalid module count");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var release in feed.Modules)
        {
            // Per release: id starting with a lowercase letter, 2 to 40 characters, unique; build
            // at least 1; parsable version; size from 1024 bytes to 4 GiB; SHA-256 as 64 hex
            // digits in either case.
            if (!Regex.IsMatch(release.Id, "^[a-z][a-z0-9_-]{1,39}$") || !seen.Add(release.Id) || release.Build < 1 || !Version.TryParse(release.Version, out _) || release.Size is < 1024 or > 4294967296L || release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid module release metadata");
            CheckPackageFilename(release.Package);
        }

        // Keyed by module id; releases for modules not in this inventory are not offered.
        var current = ModuleInventory.Resolve(_config).ToDictionary(m => m.Id, StringComparer.Ordinal);
        _ = PackagePlanner.Group(feed.Modules);
        var available = feed.Modules.Where(release =>
        {
            if (!current.TryGetValue(release.Id, out var installed)) return false;
            if (!Version.TryParse(installed.Version, out var currentVersion) || !Version.TryParse(release.Version, out var candidateVersion)) throw new InvalidDataException("Invalid installed module version");
            // && binds tighter than ||: installed 2.1 build 5 is offered 2.1 build 6 or 2.2 build
            // 1, but not 2.0 build 9.
            return candidateVersion > currentVersion || candidateVersion == currentVersion && release.Build > installed.Build;
        }).ToArray();
        return new UpdateResult { Feed = feed, Available = available, Origin = _activeManifest };
    }

    /// <summary>
    /// Writes offer.json atomically, marked for user confirmation and not for automatic
    /// installation; nothing is installed here.
    /// </summary>
    public void PublishOffer(UpdateResult result)
    {
        var offer = new
        {
            checkedUtc = DateTimeOffset.UtcNow,
            channel = result.Feed.Channel,
            available = result.Available,
            requiresUserConfirmation = true,
            installAutomatically = false
        };
        JsonFiles.WriteAtomic(Path.Combine(StateDir, "offer.json"), offer);
    }

    public async Task<string> DownloadAsync(ModuleRelease release, CancellationToken ct = default)
    {
        var source = PackageSource(release.Package);
        var dir = Path.Combine(StateDir, "downloads"); Directory.CreateDirectory(dir);
        // Naming the cache file by the uppercased hash maps the same content to one file whatever
        // case the feed used.
        var cached = Path.Combine(dir, release.Sha256.ToUpperInvariant() + ".msi");
        if (File.Exists(cached))
        {
            // A cached file is reused only while it still verifies; otherwise it is deleted and
            // fetched again.
            if (await VerifyPackageAsync(cached, release, ct)) return cached;
            File.Delete(cached);
        }
        // A unique .partial name with CreateNew keeps concurrent downloads of the same package
        // from sharing a file.
        var temp = cached + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                // Uses the same transport test as PackageSource, so source is a URL here and a
                // file path otherwise.
                if (IsHttps(_activeManifest))
                {
                    using var response = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct);
                    response.EnsureSuccessStatusCode();
                    // A declared length above the signed size is rejected before any body bytes
                    // are read.
                    if (response.Content.Headers.ContentLength is { } length && length > release.Size) throw new InvalidDataException("Package length exceeds signed size");
                    using var input = await response.Content.ReadAsStreamAsync(ct);
                    await CopyLimitedAsync(input, output, release.Size, ct);
                }
                else
                {
                    using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
                    await CopyLimitedAsync(input, output, release.Size, ct);
                }
            }
            // Only a verified file is moved to the cache name, so that name never holds unverified
            // content.
            if (!await VerifyPackageAsync(temp, release, ct)) throw new CryptographicException("MSI hash or length differs from signed manifest");
            File.Move(temp, cached, true);
            return cached;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Throws as soon as the running total exceeds the limit, before writing that chunk; shorter
    /// input is caught later by VerifyPackageAsync's length check.
    /// </summary>
    private static async Task CopyLimitedAsync(Stream input, Stream output, long limit, CancellationToken ct)
    {
        var buffer = new byte[128 * 1024]; long count = 0; int n;
        while ((n = await input.ReadAsync(buffer, ct)) > 0)
        {
            count += n;
            if (count > limit) throw new InvalidDataException("Package exceeds signed size");
            await output.WriteAsync(buffer.AsMemory(0, n), ct);
        }
    }

    /// <summary>
    /// Checks the exact length first, so a file of the wrong size is never hashed; FromHexString
    /// accepts either hex case.
    /// </summary>
    public static async Task<bool> VerifyPackageAsync(string file, ModuleRelease release, CancellationToken ct = default)
    {
        if (!File.Exists(file) || new FileInfo(file).Length != release.Size) return false;
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(stream, ct);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(release.Sha256));
    }
}
