/*
 * Signs an update feed offline: it loads the feed JSON and a PEM private key, checks the schema
 * and expiry window, and confirms each listed package beside the feed matches its entry through
 * UpdateEngine.VerifyPackageAsync. It then signs the serialized feed with ECDSA over SHA-256 and
 * writes a base64 envelope. Any exception prints its type and message and sets exit code 1.
 */
using TorvoTia.Update;
using System.Security.Cryptography;
using System.Text.Json;

internal class Program
{
    static async Task Main(string[] args)
    {
        if (args.Length==0 || args.Contains("--help"))
        {
            Console.WriteLine("Publisher --feed <feed.json> --key <private-p256.pem> --out <manifest.json>");
            Console.WriteLine("Private signing keys must never be stored in source control or on a client device.");
            return;
        }
        try
        {
            var feedPath=Arg(args,"--feed"); var keyPath=Arg(args,"--key"); var outPath=Arg(args,"--out");
            if (string.IsNullOrWhiteSpace(feedPath) || string.IsNullOrWhiteSpace(keyPath) || string.IsNullOrWhiteSpace(outPath) || !File.Exists(feedPath) || !File.Exists(keyPath)) throw new InvalidDataException("Required offline feed and signing key missing");
            // The expiry must be in the future and at most 31 days ahead.
            var feed=JsonFiles.Load<UpdateFeed>(feedPath); if (feed.Schema!="torvotia.update-feed/1" || feed.Modules.Count==0 || feed.ExpiresUtc <= DateTimeOffset.UtcNow || feed.ExpiresUtc > DateTimeOffset.UtcNow.AddDays(31)) throw new InvalidDataException("Invalid schema or validity window");
            // Packages resolve against the feed's own folder, not the working directory.
            var baseDir=Path.GetDirectoryName(Path.GetFullPath(feedPath))!;
            foreach (var item in feed.Modules)
            {
                // Only a bare file name ending in .msi passes, so Path.Combine stays inside
                // baseDir.
                if (item.Package.Contains('/') || item.Package.Contains('\\') || item.Package.Contains("..") || !item.Package.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid package path");
                if (!await UpdateEngine.VerifyPackageAsync(Path.Combine(baseDir, item.Package), item)) throw new CryptographicException("Cannot sign feed with missing or modified package: "+item.Id);
            }
            // A key whose KeySize is not 256, such as P-384, is rejected.
            using var key=ECDsa.Create(); key.ImportFromPem(File.ReadAllText(keyPath)); if (key.KeySize!=256) throw new CryptographicException("P-256 private key required");
            // The signature covers exactly these bytes, and the envelope carries them verbatim as
            // base64.
            var payload=JsonSerializer.SerializeToUtf8Bytes(feed,JsonFiles.Options);
            var signature=key.SignData(payload,HashAlgorithmName.SHA256);
            var envelope=new SignedEnvelope {Algorithm="ECDSA-P256-SHA256",PayloadBase64=Convert.ToBase64String(payload),SignatureBase64=Convert.ToBase64String(signature)};
            if (File.Exists(outPath)) throw new IOException("Refusing to overwrite published manifest");
            JsonFiles.WriteAtomic(outPath,envelope); Console.WriteLine("SIGNED_MANIFEST_CREATED "+outPath);
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.GetType().Name+": "+ex.Message); Environment.ExitCode=1; }
    }
    /// <summary>
    /// Returns "" when the option is absent or is the last argument, e.g. ["--key"].
    /// </summary>
    internal static string Arg(string[] a,string opt){var i=Array.IndexOf(a,opt); return i<0||i+1>=a.Length?"":a[i+1];}
}
