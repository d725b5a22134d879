/*
 * Command-line entry point that loads a JSON config and runs one of four modes: check, offer,
 * install or service. The three console modes first run one UpdateEngine check, print the feed and
 * the newer modules, and publish an offer before branching. Offer can stage downloads after the
 * user says yes. Install re-checks the feed after confirmation, re-verifies the staged package,
 * closes client processes under the configured install roots and then starts msiexec elevated.
 * Service mode hosts PollService instead. Any exception inside the try block is printed as its
 * type and message and sets exit code 1.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorvoTia.Update;

internal class Program {
    private static async Task Main(string[] args) {
        // With no arguments, or with --help anywhere in the list, the program prints usage and
        // exits with code 0.
        if (args.Length == 0 || args.Contains("--help")) {
            Console.WriteLine("TorvoTia Update Service — pilot, v0.1\r\ncheck --config <config.json>       Verify signed feed and list newer installed modules\r\noffer --config <config.json>       Offer available updates; prompt before downloading\r\ninstall --config <config.json> --module <id>   Confirm and open trusted MSI via UAC (disabled in sample config)\r\nservice --config <config.json>     Long-running passive Windows service\r\nNo installation or auto-installation on initial startup."); return;
        }
        // args[0] is the mode. Opt returns "" when --config is absent or is the last argument, and
        // the next check rejects that with exit code 2.
        string mode = args[0], config = Opt(args, "--config");
        if (string.IsNullOrWhiteSpace(config) || !File.Exists(config)) { Console.Error.WriteLine("Existing --config <path> is required."); Environment.ExitCode = 2; return; }
        try {
            var cfg = JsonFiles.Load<UpdateConfig>(config);
            // The parsed config instance is registered as a singleton so PollService receives it,
            // and RunAsync blocks until the host stops.
            if (mode == "service") { var b = Host.CreateApplicationBuilder(args); b.Services.AddWindowsService(options => options.ServiceName = "TorvoTia Update Service"); b.Services.AddSingleton(cfg); b.Services.AddHostedService<PollService>(); using var host = b.Build(); await host.RunAsync(); return; }
            // Check mode returns here, right after printing and publishing the offer, so it never
            // downloads anything.
            using var updater = new UpdateEngine(cfg); var result = await updater.CheckAsync(); Console.WriteLine($"Verified signed {result.Feed.Channel} feed, expires {result.Feed.ExpiresUtc:O}."); Console.WriteLine($"Newer installed modules: {result.Available.Count}"); foreach (var release in result.Available) Console.WriteLine($"  {release.Id}: {release.Version} build {release.Build}, MSI {release.Package}, {release.Size} bytes"); updater.PublishOffer(result); if (mode == "check") return;
            // Downloads happen only after a yes answer, one release at a time in feed order, and
            // this mode never starts an installer.
            if (mode == "offer") { if (result.Available.Count == 0) return; if (!Confirm("Загрузить предложенные обновления? Установка НЕ начнётся.")) return; foreach (var release in result.Available) { var staged = await updater.DownloadAsync(release); Console.WriteLine("Verified staged MSI: " + staged); } Console.WriteLine("Загрузка завершена. Для установки потребуется отдельное согласие."); return; }
            if (mode != "install") throw new ArgumentException("Unknown command.");
            // The flag is tested before any prompt or download, so with the default config,
            // install mode stops here.
            if (!cfg.AllowInteractiveInstall) throw new InvalidOperationException("Interactive MSI installation is disabled by configuration.");
            string moduleId = Opt(args, "--module");
            // SingleOrDefault also throws if two feed entries share the id. A missing --module
            // yields "" and ends in the not-found exception.
            var selected = result.Available.SingleOrDefault(x => x.Id == moduleId) ?? throw new InvalidOperationException("Requested module is not in the signed newer-release feed");
            Console.WriteLine($"Предлагается установка {selected.Id}, версия {selected.Version}, сборка {selected.Build}");
            if (!Confirm("При обновлении ВСЕ работающие приложения КлиК из настроенного каталога будут закрыты (при необходимости принудительно); НЕСОХРАНЁННЫЕ ДАННЫЕ МОГУТ БЫТЬ ПОТЕРЯНЫ. Запустить установку?")) return;
            // A second check after the prompt must return the same id, version, build and hash,
            // with the hash compared case-insensitively. A feed that changed while the user was
            // answering aborts the install.
            var fresh = await updater.CheckAsync(); var again = fresh.Available.SingleOrDefault(x => x.Id == moduleId && x.Build == selected.Build && x.Version == selected.Version && x.Sha256.Equals(selected.Sha256, StringComparison.OrdinalIgnoreCase)) ?? throw new System.Security.Cryptography.CryptographicException("Manifest changed after user confirmation"); var package = await updater.DownloadAsync(again);
            if (!await UpdateEngine.VerifyPackageAsync(package, again)) throw new System.Security.Cryptography.CryptographicException("Staged MSI changed immediately before installation");
            Console.WriteLine("Будут завершены приложения КлиК, включая принудительное завершение. Несохранённые данные могут быть потеряны.");
            // This runs only after the package re-check passes. It throws if no configured root
            // exists or a process survives, which ends the command before msiexec starts.
            await ClientProcessShutdown.CloseForUpdateAsync(cfg.InstallRoots);
            // The runas verb with shell execute asks Windows for elevation through UAC. The
            // package path is quoted so that spaces in it survive.
            var info = new ProcessStartInfo { FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"), Arguments = "/i \"" + package + "\"", Verb = "runas", UseShellExecute = true };
            // If the user declines UAC, Process.Start throws a Win32Exception, which the outer
            // catch reports.
            if (Process.Start(info) == null) throw new InvalidOperationException("Unable to launch MSI with user consent");
            Console.WriteLine("MSI installer started under Windows UAC; installation result requires separate verification.");
        } catch (Exception ex) { Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message); Environment.ExitCode = 1; }
    }
    /// <summary>
    /// Only the first occurrence of the option counts. For example, with args install --config
    /// c.json --module, asking for --module returns the default "" because no value follows it.
    /// </summary>
    static string Opt(string[] args, string option, string defaultValue = "") { int i = Array.IndexOf(args, option); return i >= 0 && i + 1 < args.Length ? args[i+1] : defaultValue; }
    /// <summary>
    /// Any other answer counts as no, including empty input and a null from a closed input stream.
    /// </summary>
    static bool Confirm(string question) { Console.Write(question + " [y/N]: "); string? a = Console.ReadLine(); return a is "y" or "Y" or "yes" or "YES" or "да" or "Да"; }
}
/// <summary>
/// Windows-service worker that checks once at startup and then every CheckIntervalMinutes, without
/// ever installing.
/// </summary>
sealed class PollService : BackgroundService {
    readonly UpdateConfig cfg; readonly ILogger<PollService> log;
    public PollService(UpdateConfig config, ILogger<PollService> logger) { cfg = config; log = logger; }
    /// <summary>
    /// A failed round is logged and written to last-error.json in engine.StateDir, and the loop
    /// continues. Cancellation during shutdown is swallowed. PeriodicTimer throws for a zero or
    /// negative period, so CheckIntervalMinutes must be at least 1.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) { using var engine = new UpdateEngine(cfg); await Once(stoppingToken); using var timer = new PeriodicTimer(TimeSpan.FromMinutes(cfg.CheckIntervalMinutes)); while (await timer.WaitForNextTickAsync(stoppingToken)) await Once(stoppingToken); async Task Once(CancellationToken ct) { try { var result = await engine.CheckAsync(ct); engine.PublishOffer(result); log.LogInformation("Signed updates checked. Available module count: {Count}", result.Available.Count); } catch (OperationCanceledException) when (ct.IsCancellationRequested) {} catch (Exception ex) { log.LogError(ex, "Update check failed; no installation attempted"); JsonFiles.WriteAtomic(Path.Combine(engine.StateDir, "last-error.json"), new { atUtc = DateTimeOffset.UtcNow, code = ex.GetType().Name, message = ex.Message }); } } }
}
