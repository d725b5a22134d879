/*
 * Gives each test a throwaway world: a unique temp folder, a P-256 key whose public PEM is written
 * on construction, random MSI packages, signed feed envelopes, configs and child processes of the
 * built programs. Paths are all derived from Dir, so Dispose removes everything with one recursive
 * delete.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvoTia.Update.Tests;

/// <summary>A temporary feed folder, publisher key, state directory and install root for one test.</summary>
public sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Each instance gets its own uniquely named temp folder, so tests can run side by side.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("torvotia-test-").FullName;
    public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string Manifest => Path.Combine(Dir, "manifest.json");
    public string PublicPem => Path.Combine(Dir, "public.pem");
    public string State => Path.Combine(Dir, "state");
    /// <summary>
    /// Reading Root creates the folder each time, so touching the property is enough for it to
    /// exist.
    /// </summary>
    public string Root => Directory.CreateDirectory(Path.Combine(Dir, "root")).FullName;

    public Sandbox() => File.WriteAllText(PublicPem, Key.ExportSubjectPublicKeyInfoPem());

    public ModuleRelease Package(string id, string version, long build, int size = 2048)
    {
        // Random content gives every package a distinct hash, so a zero-filled replacement of the
        // same size is always detectable.
        var bytes = RandomNumberGenerator.GetBytes(size);
        // A name such as "matrix-2.1.0.msi" is a simple MSI filename, so it passes the engine's
        // package-name check.
        var name = id + "-" + version + ".msi";
        File.WriteAllBytes(Path.Combine(Dir, name), bytes);
        return new ModuleRelease { Id = id, Version = version, Build = build, Package = name, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)), Size = size };
    }

    /// <summary>
    /// Schema, channel and an expiry 10 days ahead form the baseline that RuleTests alters one
    /// field at a time.
    /// </summary>
    public static UpdateFeed Feed(params ModuleRelease[] modules) =>
        new() { Schema = "torvotia.update-feed/1", Channel = "stable", ExpiresUtc = DateTimeOffset.UtcNow.AddDays(10), Modules = modules.ToList() };

    /// <summary>Signs the feed as the publisher does, with this sandbox's key unless another is given.</summary>
    public string Publish(UpdateFeed feed, string name = "manifest.json", ECDsa? key = null)
    {
        // The signature covers these exact serialized bytes, which the envelope carries verbatim
        // as base64 next to the signature.
        var payload = JsonSerializer.SerializeToUtf8Bytes(feed, JsonFiles.Options);
        var signature = (key ?? Key).SignData(payload, HashAlgorithmName.SHA256);
        var path = Path.Combine(Dir, name);
        JsonFiles.WriteAtomic(path, new SignedEnvelope { Algorithm = "ECDSA-P256-SHA256", PayloadBase64 = Convert.ToBase64String(payload), SignatureBase64 = Convert.ToBase64String(signature) });
        return path;
    }

    /// <summary>
    /// Points at the default manifest, the sandbox's public key and the single install root.
    /// Callers adjust ManifestLocations or InstallRoots afterwards.
    /// </summary>
    public UpdateConfig Config(params InstalledModule[] installed) =>
        new() { ManifestLocations = [Manifest], TrustedPublicKeyPemFile = PublicPem, StateDirectory = State, InstalledModules = installed.ToList(), InstallRoots = [Root] };

    public string WriteConfig(UpdateConfig config)
    {
        var path = Path.Combine(Dir, "config.json");
        JsonFiles.WriteAtomic(path, config);
        return path;
    }

    /// <summary>Starts a built program ("TorvoTia.Update" or "Publisher") with the given standard input.</summary>
    public static (int Code, string Out, string Err) Run(string program, string input, params string[] args)
    {
        using var process = Start(program, args);
        // Writing the answer and then closing standard input means a program that prompts reads
        // end of input instead of waiting forever.
        process.StandardInput.Write(input); process.StandardInput.Close();
        // Standard error drains asynchronously while standard output is read to the end, so
        // neither pipe can fill and stall the child.
        var err = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, err.Result);
    }

    /// <summary>Starts a built program with its standard streams redirected.</summary>
    public static Process Start(string program, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The program runs through the dotnet host from the test output folder, where the built
        // program DLLs are expected.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    /// <summary>
    /// The recursive delete fails if a child process still holds files, which is why the service
    /// test kills its process tree first.
    /// </summary>
    public void Dispose() { Key.Dispose(); Directory.Delete(Dir, true); }
}
