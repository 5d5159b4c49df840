/*
 * Builds and runs the launcher window. When it is first shown it fetches news and server status,
 * then asks the patch engine to check the install and apply any changes it finds; only a
 * successful update with the chosen language pack present enables the play button. Playing writes
 * the locale files, resolves the game host to an IPv4 address, patches that address into the
 * client, starts system/Game.exe and closes the window. Async handlers resume on the UI thread,
 * and _busy together with SetBusy, the one place that enables or disables controls, keeps update
 * and play from overlapping. One cancellation source, cancelled when the form closes, reaches
 * every network, patch and locale call.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxbeDor.Patching;

namespace IxbeDor.Launcher;

sealed class MainForm : Form
{
    /// <summary>
    /// The only use of this key in this class is to pass it to the PatchEngine constructor.
    /// </summary>
    const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEK7ZFmhKlzJ2wzyq8M72n3fXhBpU4\n" +
        "i56U1bolpsc/qKIHyRl0f5R7DaxZLYBBUOnc2noy20udOW8dkoydUR1rug==\n" +
        "-----END PUBLIC KEY-----";
    /// <summary>
    /// Install root, taken from the launcher's own directory; the engine, locale and patcher calls,
    /// and the lookup for Game.exe, all work relative to it.
    /// </summary>
    readonly string _root = AppContext.BaseDirectory;
    readonly SecureHttpClient _http = new(PatchConstants.Endpoint);
    readonly PatchEngine _engine;
    /// <summary>
    /// Cancelled on FormClosing and again in Dispose. The catch filters test
    /// IsCancellationRequested to tell a closing launcher apart from other cancellations.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    readonly RichTextBox _news = new();
    readonly GroupBox _newsBox;
    readonly GroupBox _stateBox;
    readonly Label _status = new();
    readonly Label _version = new();
    readonly Label _action = new();
    readonly Label _languageLabel = new();
    readonly ComboBox _language = new();
    readonly ProgressBar _progress = new();
    readonly Button _repair = new HighContrastButton();
    readonly Button _play = new HighContrastButton();
    /// <summary>
    /// Replaced, not mutated, on a language change, so that ChangeLanguageAsync can restore the
    /// previous instance if a later step throws.
    /// </summary>
    LauncherConfig _config;
    /// <summary>
    /// True while an update or a launch is running; SetBusy is the only writer.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Set only after a successful check and apply, and cleared only when an update fails.
    /// </summary>
    bool _ready;
    /// <summary>
    /// Whether the pack for the configured language validates; recomputed on every
    /// RefreshLanguageChoices call.
    /// </summary>
    bool _languageReady;
    /// <summary>
    /// Raised while the combo box is being repopulated, so that the SelectedIndexChanged events
    /// this causes are ignored by ChangeLanguageAsync.
    /// </summary>
    bool _changingLanguage;
    /// <summary>
    /// Null when no player count is known; in that case the online suffix is left off the status
    /// text.
    /// </summary>
    int? _serverOnline;
    /// <summary>
    /// Holds "loading" until metadata arrives; RenderServerStatus maps any unrecognised value to
    /// the loading text.
    /// </summary>
    string _serverState = "loading";

    public MainForm()
    {
        // The config must be loaded before InitializeUi runs, because ApplyUiLanguage reads
        // _config.Language from inside it.
        _config = LauncherConfig.Load();
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(_config.Language);
        _engine = new PatchEngine(_root, _http, PublicKeyPem);
        // Group boxes start untitled; ApplyUiLanguage sets their titles in the chosen language.
        _newsBox = MakeGroup(string.Empty);
        _stateBox = MakeGroup(string.Empty);
        InitializeUi();
        // Network work starts on Shown rather than in the constructor, so the window is already
        // visible while news and updates load.
        Shown += async (_, _) => await InitializeAsync();
        FormClosing += (_, _) => _lifetime.Cancel();
    }

    private void InitializeUi()
    {
        // Layout is suspended while the control tree is built; ResumeLayout(true) at the end
        // performs a single layout pass.
        SuspendLayout();
        Text = "Miroza Online 2.5";
        ClientSize = new Size(920, 590);
        MinimumSize = new Size(840, 540);
        StartPosition = FormStartPosition.CenterScreen;
        // Dimensions are declared for a 96 DPI baseline, and the form scales them to the monitor's
        // actual DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        BackColor = Color.FromArgb(7, 31, 52);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw, true);
        DoubleBuffered = true;
        // The icon is assigned only when extraction returns one; otherwise the default form icon
        // stays.
        if (Icon.ExtractAssociatedIcon(Application.ExecutablePath) is { } appIcon)
            Icon = appIcon;

        var root = new BufferedTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = BackColor
        };
        // A 56/44 split: at the initial 920 px client width the hero image gets about 515 px and
        // the right column about 405 px.
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56F));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var hero = new PictureBox
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            BackColor = Color.FromArgb(5, 24, 40),
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = LoadImage("IxbeDor.Launcher.Assets.hero-v2.png")
        };

        var rightPanel = new BufferedTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Margin = Padding.Empty,
            Padding = new Padding(18),
            BackColor = BackColor
        };
        rightPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The fixed rows take 94+42+164+108 = 408 px plus 36 px of padding, and the news row gets
        // the rest: at the 590 px starting height that is 146 px.
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 94F));
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 164F));
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 108F));

        var brand = new PictureBox
        {
            Image = LoadImage("IxbeDor.Launcher.Assets.brand-v2.png"),
            SizeMode = PictureBoxSizeMode.Zoom,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 10),
            BackColor = BackColor
        };
        rightPanel.Controls.Add(brand, 0, 0);

        var languagePanel = new BufferedTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 8),
            BackColor = BackColor
        };
        languagePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
        languagePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _languageLabel.Dock = DockStyle.Fill;
        _languageLabel.TextAlign = ContentAlignment.MiddleLeft;
        _languageLabel.ForeColor = Color.FromArgb(221, 234, 242);
        _language.DropDownStyle = ComboBoxStyle.DropDownList;
        _language.Dock = DockStyle.Fill;
        _language.IntegralHeight = true;
        // This event also fires when the selection is set in code; ChangeLanguageAsync returns
        // early in that case because of _changingLanguage.
        _language.SelectedIndexChanged += async (_, _) => await ChangeLanguageAsync();
        languagePanel.Controls.Add(_languageLabel, 0, 0);
        languagePanel.Controls.Add(_language, 1, 0);
        rightPanel.Controls.Add(languagePanel, 0, 1);

        _newsBox.Margin = new Padding(0, 0, 0, 10);
        _news.Dock = DockStyle.Fill;
        _news.ReadOnly = true;
        _news.BorderStyle = BorderStyle.None;
        _news.BackColor = Color.FromArgb(8, 30, 47);
        _news.ForeColor = Color.FromArgb(231, 244, 250);
        _news.Font = new Font("Segoe UI", 10F);
        // News text comes from the server and is shown as plain text, with no clickable links.
        _news.DetectUrls = false;
        _news.TabStop = false;
        _newsBox.Controls.Add(_news);
        rightPanel.Controls.Add(_newsBox, 0, 2);

        _stateBox.Margin = new Padding(0, 0, 0, 10);
        var stateLayout = new BufferedTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(8, 6, 8, 8),
            BackColor = Color.FromArgb(12, 43, 64)
        };
        stateLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        stateLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        stateLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
        stateLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        // This Russian placeholder is overwritten by ApplyUiLanguage at the end of InitializeUi.
        _status.Text = "● Получение статуса…";
        _status.ForeColor = Color.Gold;
        _status.Font = new Font("Segoe UI Semibold", 10F);
        _status.Dock = DockStyle.Fill;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.AutoEllipsis = true;

        _version.Text = "Версия: —";
        _version.ForeColor = Color.FromArgb(221, 234, 242);
        _version.Font = new Font("Segoe UI Semibold", 9.5F);
        _version.Dock = DockStyle.Fill;
        _version.TextAlign = ContentAlignment.MiddleLeft;
        _version.AutoEllipsis = true;

        _repair.Text = "Проверить файлы";
        _repair.ForeColor = Color.White;
        _repair.BackColor = Color.FromArgb(20, 64, 88);
        _repair.Dock = DockStyle.Fill;
        _repair.FlatStyle = FlatStyle.Flat;
        // The repair button runs the same update path as startup, but requests a full check of
        // every file.
        _repair.Click += async (_, _) => await UpdateAsync(true);
        stateLayout.Controls.Add(_status, 0, 0);
        stateLayout.Controls.Add(_version, 0, 1);
        stateLayout.Controls.Add(_repair, 0, 2);
        _stateBox.Controls.Add(stateLayout);
        rightPanel.Controls.Add(_stateBox, 0, 3);

        var actionPanel = new BufferedTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            Padding = new Padding(12, 8, 12, 8),
            BackColor = Color.FromArgb(4, 22, 36)
        };
        actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        actionPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
        actionPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        actionPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        _action.Text = "Подготовка…";
        _action.ForeColor = Color.FromArgb(231, 244, 250);
        _action.Font = new Font("Segoe UI Semibold", 9.5F);
        _action.Dock = DockStyle.Fill;
        _action.TextAlign = ContentAlignment.MiddleLeft;
        _action.AutoEllipsis = true;

        _progress.Dock = DockStyle.Fill;
        _progress.Margin = new Padding(0, 1, 0, 3);
        // The marquee animates until the first progress report that carries totals switches the
        // bar to Continuous.
        _progress.Style = ProgressBarStyle.Marquee;
        _progress.MarqueeAnimationSpeed = 25;

        _play.Text = "ИГРАТЬ";
        // Play starts disabled; only SetBusy enables it, once an update has succeeded and the
        // language pack is present.
        _play.Enabled = false;
        _play.Dock = DockStyle.Fill;
        _play.Margin = Padding.Empty;
        _play.FlatStyle = FlatStyle.Flat;
        _play.BackColor = Color.FromArgb(15, 142, 184);
        _play.ForeColor = Color.White;
        _play.Font = new Font("Segoe UI Semibold", 14F);
        _play.Click += async (_, _) => await PlayAsync();
        actionPanel.Controls.Add(_action, 0, 0);
        actionPanel.Controls.Add(_progress, 0, 1);
        actionPanel.Controls.Add(_play, 0, 2);
        rightPanel.Controls.Add(actionPanel, 0, 4);

        root.Controls.Add(hero, 0, 0);
        root.Controls.Add(rightPanel, 1, 0);
        Controls.Add(root);
        // RefreshLanguageChoices must run before ApplyUiLanguage, since it sets _languageReady,
        // which decides the action text.
        RefreshLanguageChoices();
        ApplyUiLanguage();
        ResumeLayout(true);
    }

    /// <summary>
    /// Creates a filled group box with the panel colours; the title is passed empty here and set
    /// later.
    /// </summary>
    private static GroupBox MakeGroup(string title) => new()
    {
        Text = title,
        Dock = DockStyle.Fill,
        ForeColor = Color.White,
        BackColor = Color.FromArgb(12, 43, 64),
        Padding = new Padding(12)
    };

    /// <summary>
    /// Throws if the resource is missing. The decoded image is copied into a new Bitmap because a
    /// GDI+ image loaded from a stream needs that stream to stay open; the copy lets both the
    /// stream and the temporary image be disposed.
    /// </summary>
    private static Image LoadImage(string resource)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Ресурс не найден: " + resource);
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    /// <summary>
    /// Only the exact value "en-US" counts as English; any other culture string gets the Russian
    /// texts.
    /// </summary>
    private bool English => _config.Language == "en-US";
    private string Local(string russian, string english) => English ? english : russian;

    private void ApplyUiLanguage()
    {
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(_config.Language);
        Text = "Miroza Online 2.5";
        _languageLabel.Text = Local("Язык", "Language");
        _newsBox.Text = Local("Новости", "News");
        _stateBox.Text = Local("Сервер", "Server");
        _repair.Text = Local("Проверить файлы", "Verify files");
        _play.Text = Local("ИГРАТЬ", "PLAY");
        // Only the dash placeholder is translated here; a version number already written by
        // UpdateAsync keeps its current text.
        if (_version.Text.EndsWith('—')) _version.Text = Local("Версия: —", "Version: —");
        RenderServerStatus();
        // While busy, the action label belongs to the running operation, so it is left untouched.
        if (!_busy)
        {
            // A missing language pack takes priority over the ready message.
            _action.Text = !_languageReady
                ? Local("Языковой пакет не установлен", "The selected language pack is not installed")
                : _ready ? Local("Игра готова к запуску", "Ready to play")
                         : Local("Подготовка…", "Preparing…");
        }
    }

    /// <summary>
    /// Chooses the label text and colour from _serverState; "loading" and any unexpected value fall
    /// through to the loading text in gold.
    /// </summary>
    private void RenderServerStatus()
    {
        // Both suffixes are built because Local selects only one of them; for example, Online = 42
        // gives " — 42 online" in English.
        string onlineRu = _serverOnline is { } ruOnline ? $" — {ruOnline} онлайн" : string.Empty;
        string onlineEn = _serverOnline is { } enOnline ? $" — {enOnline} online" : string.Empty;
        (_status.Text, _status.ForeColor) = _serverState switch
        {
            "online" => (Local("● Сервер работает" + onlineRu, "● Server online" + onlineEn), Color.LightGreen),
            "maintenance" => (Local("● Технические работы", "● Maintenance"), Color.Gold),
            "offline" => (Local("● Сервер недоступен", "● Server unavailable"), Color.Salmon),
            "unknown" => (Local("● Статус неизвестен", "● Status unknown"), Color.Gold),
            _ => (Local("● Получение статуса…", "● Loading status…"), Color.Gold)
        };
    }

    /// <summary>
    /// ToString returns DisplayName, which is the text the combo box shows for each item.
    /// </summary>
    private sealed record LanguageChoice(string Culture, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }

    private void RefreshLanguageChoices()
    {
        // Both packs are validated each time so both entries can be labelled; the failure reason
        // is thrown away here.
        bool ruReady = ClientLocale.TryValidateAvailable(_root, "ru-RU", out _);
        bool enReady = ClientLocale.TryValidateAvailable(_root, "en-US", out _);
        // Only the configured language affects readiness; a broken pack for the other language
        // does not block play.
        _languageReady = _config.Language == "en-US" ? enReady : ruReady;
        _changingLanguage = true;
        try
        {
            _language.Items.Clear();
            _language.Items.Add(new LanguageChoice("ru-RU",
                ruReady ? "Русский" : "Русский — пакет повреждён"));
            _language.Items.Add(new LanguageChoice("en-US",
                enReady ? "English" : "English — pack unavailable"));
            // en-US selects index 1 and every other value selects index 0. The
            // SelectedIndexChanged raised here is ignored because of the flag.
            _language.SelectedIndex = _config.Language == "en-US" ? 1 : 0;
        }
        finally { _changingLanguage = false; }
    }

    /// <summary>
    /// Returns early during repopulation, for a non-choice item, or when the culture is unchanged.
    /// The finally block calls SetBusy again with the current state, so the play button reflects a
    /// _languageReady value that may have changed.
    /// </summary>
    private async Task ChangeLanguageAsync()
    {
        if (_changingLanguage || _language.SelectedItem is not LanguageChoice choice ||
            choice.Culture == _config.Language) return;
        // An invalid pack leaves the config untouched, and the refresh moves the selection back to
        // the configured language.
        if (!ClientLocale.TryValidateAvailable(_root, choice.Culture, out string? reason))
        {
            MessageBox.Show(
                Local("Этот языковой пакет ещё не установлен или несовместим с клиентом 2.5.",
                      "This language pack is not installed or is incompatible with client 2.5.") +
                "\r\n\r\n" + reason, "Miroza Online 2.5", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshLanguageChoices();
            return;
        }
        // Kept so that a failed save or metadata reload can restore the old language.
        var previous = _config;
        try
        {
            _config = new LauncherConfig(choice.Culture);
            // The config is saved before any UI changes; if saving throws, the catch reverts to
            // previous and redraws in the old language.
            _config.SaveAtomically();
            RefreshLanguageChoices();
            ApplyUiLanguage();
            // Reloaded so news dates, which are formatted with the current UI culture, and any
            // fallback message appear in the new language.
            await LoadMetadataAsync();
        }
        catch (Exception ex)
        {
            _config = previous;
            RefreshLanguageChoices();
            ApplyUiLanguage();
            ErrorDialog.Show(ex);
        }
        finally { SetBusy(_busy, _action.Text); }
    }

    /// <summary>
    /// Metadata comes first, then the incremental update; each step handles its own errors, so a
    /// news failure does not stop the update.
    /// </summary>
    private async Task InitializeAsync()
    {
        await LoadMetadataAsync();
        await UpdateAsync(false);
    }

    private async Task LoadMetadataAsync()
    {
        try
        {
            // Both requests start before either is awaited, so they run at the same time; each
            // response is capped at MaxMetadataBytes.
            var newsTask = _http.GetBytesAsync(PatchConstants.NewsName, PatchConstants.MaxMetadataBytes, _lifetime.Token);
            var statusTask = _http.GetBytesAsync(PatchConstants.StatusName, PatchConstants.MaxMetadataBytes, _lifetime.Token);
            var items = NativeMetadata.ParseNews(await newsTask);
            _news.Text = string.Join("\r\n\r\n", items.Select(FormatNewsItem));
            var status = NativeMetadata.ParseStatus(await statusTask);
            // Any state other than online or maintenance is shown as offline; "unknown" is kept
            // for a fetch that failed.
            _serverState = status.State is "online" or "maintenance" ? status.State : "offline";
            _serverOnline = status.Online;
            RenderServerStatus();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // The launcher is closing; there is no UI or state to update.
        }
        catch (Exception ex)
        {
            // A metadata failure is only logged and shown as text, not in a dialog, so the update
            // that follows can still run.
            ErrorLog.Write(ex);
            _news.Text = Local(
                "Не удалось загрузить новости. Обновление игры по-прежнему доступно.",
                "News could not be loaded. Game updates remain available.");
            _serverState = "unknown";
            _serverOnline = null;
            RenderServerStatus();
        }
    }

    /// <summary>
    /// Items without a publish time show only title and body; dated items are converted to local
    /// time and formatted with the current UI culture's month names.
    /// </summary>
    private static string FormatNewsItem(NewsItem item)
    {
        if (item.PublishedUtc is not { } published)
            return item.Title + "\r\n" + item.Body;
        string date = published.ToLocalTime().ToString("d MMMM yyyy, HH:mm",
            CultureInfo.CurrentUICulture);
        return $"{item.Title}  ·  {date}\r\n{item.Body}";
    }

    /// <summary>
    /// A second call while busy returns at once. fullRepair is passed to CheckAsync, which returns
    /// the manifest and the list of changed files.
    /// </summary>
    private async Task UpdateAsync(bool fullRepair)
    {
        if (_busy) return;
        SetBusy(true, fullRepair
            ? Local("Полная проверка файлов…", "Verifying all files…")
            : Local("Проверка обновлений…", "Checking for updates…"));
        try
        {
            // Progress<T> captures the UI synchronization context when it is created, so
            // ReportProgress runs on the UI thread even if the engine reports from elsewhere.
            var reporter = new Progress<PatchProgress>(ReportProgress);
            var (manifest, changes) = await _engine.CheckAsync(fullRepair, reporter, _lifetime.Token);
            // Apply runs only when the check found changes; an empty list means the install
            // already matches the manifest.
            if (changes.Count > 0)
                await _engine.ApplyAsync(manifest, changes, reporter, _lifetime.Token);
            // Language packs are validated again because the update may have installed or replaced
            // their files.
            RefreshLanguageChoices();
            _version.Text = Local("Версия", "Version") + ": " + manifest.Version;
            _action.Text = !_languageReady
                ? Local("Выбранный языковой пакет отсутствует", "The selected language pack is missing")
                : changes.Count == 0 ? Local("Игра готова к запуску", "Ready to play")
                : Local($"Обновлено файлов: {changes.Count}", $"Files updated: {changes.Count}");
            // Readiness is set even if the language pack is missing; SetBusy still keeps play
            // disabled through _languageReady.
            _ready = true;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            // A failed update clears readiness, so play stays disabled until a later update
            // succeeds.
            _ready = false;
            ErrorDialog.Show(ex);
            _action.Text = Local("Обновление не выполнено", "Update failed");
        }
        finally { SetBusy(false, _action.Text); }
    }

    /// <summary>
    /// Byte totals take priority over file counts. For example, 3,500,000 of 7,000,000 bytes gives
    /// 50, computed in long arithmetic; 3 of 12 files gives 25. A report with neither total leaves
    /// the bar style and value as they were.
    /// </summary>
    private void ReportProgress(PatchProgress value)
    {
        _action.Text = value.Phase switch
        {
            PatchPhase.Checking => Local("Проверка: " + value.Path, "Checking: " + value.Path),
            PatchPhase.Downloading => Local("Загрузка: " + value.Path, "Downloading: " + value.Path),
            PatchPhase.Installing => Local("Установка: " + value.Path, "Installing: " + value.Path),
            PatchPhase.RollingBack => Local("Откат незавершённого обновления…", "Rolling back an incomplete update…"),
            _ => Local("Готово", "Done")
        };
        if (value.BytesTotal > 0)
        {
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = (int)Math.Clamp(value.BytesComplete * 100L / value.BytesTotal, 0, 100);
        }
        else if (value.FilesTotal > 0)
        {
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = Math.Clamp(value.FilesComplete * 100 / value.FilesTotal, 0, 100);
        }
    }

    private void SetBusy(bool busy, string message)
    {
        // Every busy transition goes through here, so the enabled state of all controls stays
        // consistent with _busy.
        _busy = busy;
        _action.Text = message;
        _repair.Enabled = !busy;
        _language.Enabled = !busy;
        // Play requires an idle launcher, a successful update and a valid pack for the configured
        // language.
        _play.Enabled = !busy && _ready && _languageReady;
        if (busy)
        {
            _progress.Style = ProgressBarStyle.Marquee;
            _progress.MarqueeAnimationSpeed = 25;
        }
        else
        {
            // The marquee speed is set to zero before switching to Continuous, to stop the
            // animation; the bar then shows full when ready and empty otherwise.
            _progress.MarqueeAnimationSpeed = 0;
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = _ready ? 100 : 0;
        }
    }

    /// <summary>
    /// Ignored while busy or before an update has succeeded.
    /// </summary>
    private async Task PlayAsync()
    {
        if (_busy || !_ready) return;
        SetBusy(true, Local("Подключение к игровому серверу…", "Connecting to the game server…"));
        try
        {
            // The running-game check comes before any client file is written.
            GameProcessGuard.EnsureGameNotRunning(_root);
            // Locale must exist before the game loads, but DNS refreshes every launch.
            await ClientLocale.ApplyAtomicallyAsync(_root, _config.Language, _lifetime.Token);
            // WaitAsync ties the DNS lookup to the lifetime token, so closing the launcher
            // abandons a slow lookup.
            var endpoints = await Dns.GetHostAddressesAsync("game.server.example").WaitAsync(_lifetime.Token);
            // Only IPv4 addresses are kept. Sorting by their text, not their numeric value, picks
            // the same address from the same set whatever order the resolver returns them in.
            var address = endpoints.Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .OrderBy(x => x.ToString(), StringComparer.Ordinal).FirstOrDefault()
                ?? throw new InvalidOperationException(Local(
                    "game.server.example не имеет IPv4-адреса.",
                    "game.server.example has no IPv4 address."));
            // The resolved address is written into the client before the executable starts, so
            // every launch uses a fresh lookup.
            await ServerSetPatcher.PatchFileAtomicallyAsync(_root, address, _lifetime.Token);
            // The executable path is resolved through PathSecurity against the install root before
            // the existence check.
            string exe = PathSecurity.ResolveUnderRoot(_root, "system/Game.exe", true);
            if (!File.Exists(exe)) throw new FileNotFoundException(
                Local("Не найден system\\Game.exe.", "system\\Game.exe was not found."), exe);
            // A null result from Process.Start is treated as a failed launch.
            if (Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "startgame",
                WorkingDirectory = _root,
                UseShellExecute = false
            }) == null) throw new InvalidOperationException(
                Local("Не удалось запустить игру.", "The game could not be started."));
            _action.Text = Local("Игра запущена", "Game started");
            // Close is posted rather than called, so the finally block's SetBusy runs before the
            // form starts closing.
            BeginInvoke(new Action(Close));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so a launch interrupted by closing shows no
            // dialog.
            ErrorDialog.Show(ex);
            _action.Text = Local("Не удалось запустить игру", "The game could not be started");
        }
        finally { SetBusy(false, _action.Text); }
    }

    /// <summary>
    /// The token is cancelled before disposal, so pending operations see cancellation rather than a
    /// disposed source or client.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _lifetime.Cancel();
            _lifetime.Dispose();
            _http.Dispose();
        }
        base.Dispose(disposing);
    }
}
