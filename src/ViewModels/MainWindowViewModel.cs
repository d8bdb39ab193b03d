/*
 * Drives the launcher window. The constructor sets up the session file, site client and game
 * folder under the DorviRix app-data folder, then starts a background check of server status,
 * manifest and any saved session, exposed as Started. Sign-in, password change, profile refresh
 * and launch each run through RunAsync, which toggles IsBusy and turns any exception into
 * StatusMessage. Only a successful profile load sets IsLoggedIn. Launch fetches the manifest,
 * syncs the game folder while reporting progress, starts Java and then raises LaunchStarted.
 */
using System.Diagnostics;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorviRix.Launcher.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly string _sessionFile;
    private readonly SiteClient _site;
    private readonly GameFolder _game;

    /// <summary>
    /// Each field becomes a generated property with change notification, named without the
    /// underscore and capitalised, so _serverStatus becomes ServerStatus.
    /// </summary>
    [ObservableProperty]
    private string _serverStatus = "Проверка сервера…", _pingDisplay = string.Empty, _statusHeader = "Сервер",
        _statusDescription = string.Empty, _onlineDisplay = string.Empty, _onlineCountDisplay = "—",
        _email = string.Empty, _password = string.Empty, _monogram = string.Empty, _username = string.Empty,
        _profileEmail = string.Empty, _profileStatus = string.Empty, _changePasswordNew = string.Empty,
        _changePasswordConfirm = string.Empty, _statusMessage = "Войди, чтобы играть.",
        _launchStateText = "Готов к запуску", _manifestSummary = "Загрузка…";

    [ObservableProperty]
    private bool _rememberMe, _isBusy, _showChangePasswordPanel;

    /// <summary>
    /// ShowLoginPanel is computed from this value, so it is notified whenever IsLoggedIn changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoginPanel))]
    private bool _isLoggedIn;

    /// <summary>
    /// ShowSkin and ShowMonogram are derived from this image and are notified with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSkin), nameof(ShowMonogram))]
    private Bitmap? _headImage;

    [ObservableProperty]
    private double _progressValue;

    public MainWindowViewModel()
    {
        // Create makes sure the app-data folder exists; on Linux it follows XDG_CONFIG_HOME, which
        // the tests redirect. The DorviRix folder itself is created by GameFolder when it creates
        // its game subfolder, and writing the session file depends on that.
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "DorviRix");
        _sessionFile = Path.Combine(data, "session");
        // DORVIRIX_SITE overrides the site address; the default is the address the site stub
        // listens on.
        _site = new SiteClient(new Uri(Environment.GetEnvironmentVariable("DORVIRIX_SITE") ?? "http://localhost:5080/"));
        _game = new GameFolder(Path.Combine(data, "game"));
        JavaSummary = _game.Java is null ? "Java не найдена" : $"{_game.JavaVersion} · {_game.Java}";
        RamSummary = $"{_game.RamMb} МБ";
        // Startup work begins here without being awaited; code that needs the initial state awaits
        // Started.
        Started = StartAsync();
    }

    public event Action? LaunchStarted;

    public string Title => "DorviRix Launcher";

    public string Subtitle => "DorviRix";

    public string FooterText => $"Папка игры: {_game.Root}";

    public string JavaSummary { get; }

    public string RamSummary { get; }

    public bool ShowLoginPanel => !IsLoggedIn;

    public bool ShowSkin => HeadImage is not null;

    public bool ShowMonogram => !ShowSkin;

    public Task Started { get; }

    /// <summary>
    /// Empty fields are refused locally with no request sent. On success the token is set on the
    /// client, the password field is cleared, the token is saved only when RememberMe is on, and
    /// the profile load marks the user as signed in. If the site refuses, its message, such as the
    /// wrong-password text, ends up in StatusMessage.
    /// </summary>
    public async Task LoginFromUiAsync()
    {
        if (Email.Length == 0 || Password.Length == 0)
        {
            StatusMessage = "Введи email и пароль.";
            return;
        }

        await RunAsync(async () =>
        {
            // A reply without a token key throws, and RunAsync shows that exception's message.
            _site.Token = (await _site.SendAsync<Dictionary<string, string>>(HttpMethod.Post, "api/login", new { email = Email, password = Password }))["token"];
            Password = string.Empty;
            if (RememberMe)
            {
                // The raw token is saved, and StartAsync reads it back on the next start.
                await File.WriteAllTextAsync(_sessionFile, _site.Token);
            }

            await LoadProfileAsync();
        });
    }

    [RelayCommand]
    private Task RefreshProfile() => RunAsync(LoadProfileAsync);

    [RelayCommand]
    private void ChangePasswordSection() => ShowChangePasswordPanel = !ShowChangePasswordPanel;

    [RelayCommand]
    private async Task ChangePassword()
    {
        // An empty or mismatched new password is refused locally; any length rule is left to the
        // site.
        if (ChangePasswordNew.Length == 0 || ChangePasswordNew != ChangePasswordConfirm)
        {
            StatusMessage = "Пароли пусты или не совпадают.";
            return;
        }

        await RunAsync(async () =>
        {
            await _site.SendAsync<object>(HttpMethod.Post, "api/password", new { password = ChangePasswordNew });
            // The fields are cleared only on success, because an exception skips these lines.
            ChangePasswordNew = ChangePasswordConfirm = string.Empty;
            ShowChangePasswordPanel = false;
            StatusMessage = "Пароль изменён.";
        });
    }

    [RelayCommand]
    private void Logout()
    {
        _site.Token = string.Empty;
        // File.Delete does nothing when no session file was saved.
        File.Delete(_sessionFile);
        IsLoggedIn = ShowChangePasswordPanel = false;
        StatusMessage = "Ты вышел из аккаунта.";
    }

    [RelayCommand]
    private async Task Launch()
    {
        // When neither condition holds, the sign-in message wins because IsLoggedIn is tested
        // first.
        if (!IsLoggedIn || _game.Java is null)
        {
            StatusMessage = IsLoggedIn ? "Java не найдена." : "Сначала войди в аккаунт.";
            return;
        }

        await RunAsync(async () =>
        {
            LaunchStateText = "Проверка модов и конфигов…";
            var manifest = await _site.SendAsync<Manifest>(HttpMethod.Get, "api/manifest");
            // From here the bar shows the share of files checked instead of spinning.
            IsBusy = false;
            // Progress goes straight into ProgressValue and reaches 1.0 once every file has been
            // checked.
            var downloaded = await _game.SyncAsync(_site, manifest, value => ProgressValue = value);
            LaunchStateText = $"Файлы проверены, скачано: {downloaded}. Запуск игры…";
            _game.Start(manifest, Username, _site.Token);
            LaunchStarted?.Invoke();
        });
    }

    private async Task StartAsync()
    {
        Status? status = null;
        // The stopwatch covers the whole status request, including parsing; the time is shown only
        // when a status arrived.
        var watch = Stopwatch.StartNew();
        try
        {
            status = await _site.SendAsync<Status>(HttpMethod.Get, "api/status");
        }
        catch (Exception)
        {
            // An unreachable site is shown as offline.
        }

        // A missing status or Online set to false both count as offline.
        var online = status?.Online == true;
        ServerStatus = online ? "Сервер онлайн" : "Сервер недоступен";
        PingDisplay = status is null ? "нет ответа" : $"{watch.ElapsedMilliseconds} мс";
        StatusHeader = online ? "Онлайн" : "Офлайн";
        StatusDescription = online ? "Сервер принимает игроков." : "Сайт или сервер не отвечает.";
        // Without a status, both counts read 0, for example "Игроков: 0 из 0".
        OnlineDisplay = $"Игроков: {status?.Players ?? 0} из {status?.Max ?? 0}";
        OnlineCountDisplay = $"{status?.Players ?? 0}/{status?.Max ?? 0}";
        try
        {
            // The manifest is fetched separately, so it can still succeed when the status request
            // has failed.
            var manifest = await _site.SendAsync<Manifest>(HttpMethod.Get, "api/manifest");
            ManifestSummary = $"Версия {manifest.Version}, файлов: {manifest.Files.Length}";
        }
        catch (Exception)
        {
            ManifestSummary = "Сайт недоступен";
        }

        // A saved token goes through the normal profile load. If the site refuses it, the error
        // appears in StatusMessage, the user stays signed out, and the file remains.
        if (File.Exists(_sessionFile))
        {
            _site.Token = await File.ReadAllTextAsync(_sessionFile);
            await RunAsync(LoadProfileAsync);
        }
    }

    private async Task LoadProfileAsync()
    {
        var profile = await _site.SendAsync<Profile>(HttpMethod.Get, "api/profile");
        Username = profile.Username;
        ProfileEmail = profile.Email;
        ProfileStatus = profile.Status;
        // Takes the first character upper-cased, so Alex gives A.
        Monogram = profile.Username[..1].ToUpperInvariant();
        // HeadUrl is fetched relative to the site address, for example head.png. A null or empty
        // value clears the image so that the monogram shows instead.
        HeadImage = profile.HeadUrl is { Length: > 0 } url ? new Bitmap(new MemoryStream(await _site.GetBytesAsync(url))) : null;
        // Set after every field is filled, so a failure earlier in the method leaves the user
        // signed out.
        IsLoggedIn = true;
        StatusMessage = $"Привет, {Username}!";
    }

    /// <summary>
    /// Catches every exception, so no command ends faulted. IsBusy is cleared in finally even if
    /// the job already set it to false.
    /// </summary>
    private async Task RunAsync(Func<Task> job)
    {
        IsBusy = true;
        try
        {
            await job();
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
