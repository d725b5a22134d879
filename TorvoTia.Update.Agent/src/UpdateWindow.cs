/*
 * A tray-resident window that checks a signed update feed, lists the available updates grouped
 * into packages, and lets the user download or install the selected one. Checks run when the
 * window is first shown, on a timer, and on demand. All operations share the _busy flag, so only
 * one runs at a time. Download and install never trust the displayed list: each one builds a fresh
 * UpdateEngine, re-checks the feed and requires a package with the same file name and SHA-256
 * before acting. Closing the window hides it to the tray; only the tray's exit item really closes
 * it, which cancels pending work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorvoTia.Update;
using System.IO;
namespace TorvoTia.Update.Agent;

internal sealed class UpdateWindow : Form
{
    private readonly UpdateConfig _config;
    private readonly Label _header = new(), _status = new(), _description = new();
    private readonly ListBox _packages = new();
    private readonly Button _check = new(), _download = new(), _install = new(), _later = new();
    private readonly NotifyIcon _tray = new();
    private readonly System.Windows.Forms.Timer _poll = new();
    /// <summary>
    /// Kept in the same order and count as the _packages items, so a list index maps directly to a
    /// package group here.
    /// </summary>
    private IReadOnlyList<PackageGroup> _available = Array.Empty<PackageGroup>();
    private UpdateResult? _last;
    /// <summary>
    /// Keyed by package SHA-256 and compared without case, so upper-case and lower-case hex forms
    /// of one hash share an entry.
    /// </summary>
    private readonly Dictionary<string, string> _downloaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancelled when the form closes, so awaited engine calls and process shutdown stop instead of
    /// touching disposed controls.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// _closing marks a real exit rather than a hide. _inTray tells a background check whether a
    /// tray balloon is needed.
    /// </summary>
    private bool _busy, _closing, _inTray;
    private readonly Color _navy = Color.FromArgb(16, 37, 62), _cyan = Color.FromArgb(18, 167, 207);

    public UpdateWindow(UpdateConfig config)
    {
        _config = config;
        Text = "КлиК — обновления";
        Width = 790; Height = 485; MinimumSize = new(660, 420);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(247, 250, 252);
        Font = new("Segoe UI", 10f);
        Icon = SystemIcons.Information;
        FormBorderStyle = FormBorderStyle.Sizable;
        var hero = new Panel { Dock = DockStyle.Top, Height = 104, BackColor = _navy };
        // A single & marks a mnemonic in label text, so && displays one ampersand.
        _header.Text = "КлиК:CRM&&ERP  ·  Обновления"; _header.ForeColor = Color.White;
        _header.Font = new("Segoe UI Semibold", 17f); _header.AutoSize = true; _header.Location = new(22, 17);
        var subtitle = new Label { Text = "Безопасная установка только по вашему выбору", ForeColor = Color.FromArgb(172,213,230), AutoSize = true, Location = new(26, 66) };
        hero.Controls.Add(_header); hero.Controls.Add(subtitle); Controls.Add(hero);

        var toolbar = new Panel { Dock = DockStyle.Bottom, Height = 94, Padding = new(22, 12, 22, 10) };
        _check.Text = "Проверить"; _download.Text = "Скачать"; _install.Text = "Установить"; _later.Text = "Позже";
        _check.Click += async (_, __) => await CheckAsync(); _download.Click += async (_, __) => await DownloadAsync();
        _install.Click += async (_, __) => await InstallAsync(); _later.Click += (_, __) => HideToTray();
        foreach (var b in new[] { _check, _download, _install, _later })
        { b.Size = new(150, 39); b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(180,205,220); b.Margin = new(3); toolbar.Controls.Add(b); }
        _install.BackColor = _cyan; _install.ForeColor = Color.White; _install.FlatAppearance.BorderSize = 0;
        _check.Location = new(22, 12); _download.Location = new(181, 12); _install.Location = new(340, 12); _later.Location = new(499, 12);
        var note = new Label { Dock = DockStyle.Bottom, Height = 27, Text = "Обновления устанавливаются только с подтверждением. Несохранённые данные не закрываются автоматически.", ForeColor = Color.FromArgb(89,108,125), Font = new("Segoe UI", 8.4f), AutoEllipsis = true };
        toolbar.Controls.Add(note); Controls.Add(toolbar);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new(24, 18, 24, 12) };
        _status.Dock = DockStyle.Top; _status.Height = 33; _status.Font = new("Segoe UI Semibold", 12f); _status.Text = "Подключение к источникам обновлений…";
        _description.Dock = DockStyle.Bottom; _description.Height = 52; _description.ForeColor = Color.FromArgb(71,91,108);
        _description.Text = $"Канал: {_config.Channel}. Ожидается проверка подписи издателя и версий установленных модулей.";
        _packages.Dock = DockStyle.Fill; _packages.IntegralHeight = false; _packages.BorderStyle = BorderStyle.FixedSingle; _packages.Font = new("Segoe UI",10f);
        _packages.SelectedIndexChanged += (_, __) => UpdateButtons();
        content.Controls.Add(_packages); content.Controls.Add(_description); content.Controls.Add(_status); Controls.Add(content);
        // Dock layout runs from the back of the z-order to the front. The Fill panel is brought to
        // the very front so it takes only the space left by the header and toolbar.
        hero.BringToFront(); content.BringToFront();
        _tray.Icon = SystemIcons.Information; _tray.Visible = true; _tray.Text = "КлиК — обновления";
        _tray.DoubleClick += (_, __) => ShowFromTray();
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Показать обновления", null, (_, __) => ShowFromTray());
        trayMenu.Items.Add("Проверить", null, async (_, __) => { ShowFromTray(); await CheckAsync(); });
        trayMenu.Items.Add("Выход", null, (_, __) => { _closing = true; Close(); });
        _tray.ContextMenuStrip = trayMenu;
        // Minutes are raised to at least 5, then converted to milliseconds. For example, 3 becomes
        // 5, giving 300000 ms, and 60 gives 3600000 ms.
        _poll.Interval = Math.Max(5, _config.CheckIntervalMinutes) * 60 * 1000;
        // Timer checks run silently: errors produce no message box, and a balloon appears only
        // while the window is hidden.
        _poll.Tick += async (_, __) => await CheckAsync(true); _poll.Start();
        Shown += async (_, __) => await CheckAsync();
        // Only user-initiated closes are turned into a hide. Tray exit sets _closing first, and
        // other close reasons proceed normally.
        FormClosing += (_, e) => { if (!_closing && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; HideToTray(); } };
        // Hides and disposes the tray icon so it does not linger in the notification area after
        // exit.
        FormClosed += (_, __) => { _shutdown.Cancel(); _poll.Dispose(); _tray.Visible = false; _tray.Dispose(); };
        UpdateButtons();
    }

    private void ShowFromTray()
    {
        _inTray = false; Show(); WindowState = FormWindowState.Normal; Activate();
    }
    private void HideToTray()
    {
        _inTray = true; Hide(); _tray.BalloonTipTitle = "КлиК — обновления";
        _tray.BalloonTipText = "Обновления можно проверить через значок в системном трее."; _tray.ShowBalloonTip(2500);
    }
    private void UpdateButtons()
    {
        _check.Enabled = !_busy;
        // Download and install need a selected index that is inside _available. Install
        // additionally requires AllowInteractiveInstall in the configuration.
        bool selected = !_busy && _packages.SelectedIndex >= 0 && _packages.SelectedIndex < _available.Count;
        _download.Enabled = selected; _install.Enabled = selected && _config.AllowInteractiveInstall;
    }

    /// <summary>
    /// If another operation is running, a check returns at once, so a timer tick during a download
    /// is dropped rather than queued. On success, the offer is published, the list is rebuilt, and
    /// the first package is selected.
    /// </summary>
    private async Task CheckAsync(bool silent = false)
    {
        if (_busy) return;
        _busy = true; UpdateButtons(); _status.Text = "Проверка подписанного манифеста…";
        try
        {
            using var engine = new UpdateEngine(_config);
            var result = await engine.CheckAsync(_shutdown.Token);
            var groups = PackagePlanner.Group(result.Available);
            engine.PublishOffer(result);
            _last = result; _available = groups; _packages.Items.Clear();
            // Size is shown in MiB with one decimal place; for example, 5242880 bytes shows as 5.0
            // МиБ.
            foreach (var g in groups) _packages.Items.Add($"{g.Description}   —   {g.Size / 1024d / 1024d:F1} МиБ");
            if (groups.Count > 0) _packages.SelectedIndex = 0;
            _status.Text = groups.Count == 0 ? "Новых обновлений для установленных модулей нет" : $"Доступно пакетов обновления: {groups.Count}";
            _description.Text = $"Канал {result.Feed.Channel}  ·  Манифест действителен до {result.Feed.ExpiresUtc.ToLocalTime():g}  ·  {result.Available.Count} модулей";
            // The balloon is shown only for timer checks while hidden; a manual check already
            // shows its result in the window.
            if (groups.Count > 0 && silent && _inTray)
            {
                _tray.BalloonTipTitle = "Обновление КлиК доступно"; _tray.BalloonTipText = "Откройте агент, чтобы просмотреть и установить обновление.";
                _tray.ShowBalloonTip(4500);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // A failed check clears the list, so buttons cannot act on packages from an earlier,
            // possibly outdated, feed. Cancellation caused by shutdown is swallowed above without
            // touching the UI.
            _available = Array.Empty<PackageGroup>(); _last = null; _packages.Items.Clear();
            _status.Text = "Обновления пока недоступны"; _description.Text = "Подписанный источник не прошёл проверку: " + ex.Message;
            if (!silent) MessageBox.Show(ex.Message, "Ошибка проверки обновлений", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _busy = false; UpdateButtons(); }
    }

    /// <summary>
    /// Returns null when nothing is selected or the index falls outside _available.
    /// </summary>
    private PackageGroup? Selected() => _packages.SelectedIndex >= 0 && _packages.SelectedIndex < _available.Count ? _available[_packages.SelectedIndex] : null;

    /// <summary>
    /// The selected group is only used as a key. The feed is fetched again, and the download uses
    /// the matching group's first module. If the group is absent, this throws InvalidDataException.
    /// If more than one group matches, SingleOrDefault throws. Both are shown to the user by the
    /// catch.
    /// </summary>
    private async Task DownloadAsync()
    {
        var group = Selected(); if (group is null || _busy) return;
        _busy = true; UpdateButtons(); _status.Text = "Скачивание MSI и проверка SHA-256…";
        try
        {
            using var engine = new UpdateEngine(_config);
            var fresh = await engine.CheckAsync(_shutdown.Token);
            var current = PackagePlanner.Group(fresh.Available).SingleOrDefault(x =>
                x.Filename.Equals(group.Filename, StringComparison.OrdinalIgnoreCase) &&
                x.Sha256.Equals(group.Sha256, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("Обновление изменилось; проверьте снова.");
            var path = await engine.DownloadAsync(current.Modules[0], _shutdown.Token);
            // Stored under the selected group's hash, which equals the fresh one except possibly
            // for letter case.
            _downloaded[group.Sha256] = path;
            _status.Text = "Пакет загружен и проверен. Установка не запускалась.";
        }
        catch (Exception ex) { _status.Text = "Загрузка отклонена"; MessageBox.Show(ex.Message, "Проверка MSI", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { _busy = false; UpdateButtons(); }
    }

    /// <summary>
    /// Steps run in a fixed order so nothing destructive happens before the package is proven:
    /// configuration checks, a process probe, user confirmation, a fresh feed match, download, hash
    /// verification, closing client apps, and finally elevated msiexec.
    /// </summary>
    private async Task InstallAsync()
    {
        var group = Selected(); if (group is null || _busy) return;
        if (!_config.AllowInteractiveInstall) { MessageBox.Show("Установка отключена администратором.", "КлиК"); return; }
        if (_config.InstallRoots.Count == 0) { MessageBox.Show("Укажите каталоги установки КлиК (installRoots).", "КлиК"); return; }
        // Called only so it can fail. If the managed client processes cannot be listed,
        // installation stops before the user is asked anything.
        try { ClientProcessShutdown.GetCurrentManagedProcesses(_config.InstallRoots); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Невозможно проверить процессы КлиК", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Lists every module in the group so the user sees everything the one package will update.
        var names = string.Join(", ", group.Modules.Select(x => x.Id));
        // "No" is the default button because confirming closes client apps, possibly losing
        // unsaved data. The flag is set first so that no check starts while the dialog is open.
        _busy = true; UpdateButtons();
        if (MessageBox.Show($"Установить обновление для: {names}?\nОбновлятор ЗАВЕРШИТ все открытые приложения КлиК, в том числе принудительно. Несохранённые данные могут быть потеряны. Затем откроется Windows UAC. Продолжить?", "Подтверждение установки", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { _busy = false; UpdateButtons(); return; }
        try
        {
            using var engine = new UpdateEngine(_config);
            var fresh = await engine.CheckAsync(_shutdown.Token);
            var current = PackagePlanner.Group(fresh.Available).SingleOrDefault(x =>
                x.Filename.Equals(group.Filename, StringComparison.OrdinalIgnoreCase) &&
                x.Sha256.Equals(group.Sha256, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("Состав обновления изменился. Проверьте снова.");
            var path = await engine.DownloadAsync(current.Modules[0], _shutdown.Token);
            // The downloaded file is verified again right before use. A mismatch aborts before any
            // client application is closed.
            if (!await UpdateEngine.VerifyPackageAsync(path, current.Modules[0], _shutdown.Token))
                throw new InvalidDataException("Пакет MSI изменился после загрузки");
            // Client applications are closed only after the package passes verification, so a
            // rejected package leaves them running.
            await ClientProcessShutdown.CloseForUpdateAsync(_config.InstallRoots, _shutdown.Token);
            // The full system path avoids picking up another msiexec.exe. The runas verb requires
            // UseShellExecute and triggers the UAC prompt. The path is quoted to survive spaces.
            var start = new ProcessStartInfo { FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"), Arguments = $"/i \"{path}\"", UseShellExecute = true, Verb = "runas" };
            if (Process.Start(start) is null) throw new InvalidOperationException("Нельзя запустить MSI");
            // Only the installer's launch is known here; its outcome is not tracked by this
            // window.
            _status.Text = "Запущен установщик Windows. Результат требует отдельной проверки.";
        }
        catch (Exception ex) { _status.Text = "Установка не запущена"; MessageBox.Show(ex.Message, "Обновление КлиК", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { _busy = false; UpdateButtons(); }
    }
}
