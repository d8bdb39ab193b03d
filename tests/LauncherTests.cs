/*
 * Integration tests that drive MainWindowViewModel against the site at localhost:5080, which has
 * to be running and serving the stub game folder. The constructor deletes the shared data folder,
 * so each test starts with no saved session and no game files. Helper methods create a view model,
 * await its startup, and sign in through the same method the UI uses. The tests cover the status
 * card, the offline display, sign-in checks, remembered sessions, password change, launch with
 * folder sync, and refusal of a download with a wrong hash.
 */
using DorviRix.Launcher.ViewModels;
using Xunit;

namespace DorviRix.Launcher.Tests;

public class LauncherTests
{
    /// <summary>
    /// Matches the view model's layout, Data/DorviRix/game, because ViewTests points
    /// XDG_CONFIG_HOME at Data.
    /// </summary>
    private static readonly string Game = Path.Combine(ViewTests.Data, "DorviRix", "game");
    /// <summary>
    /// Resolved from the test run's working directory, four folders up, then into the folder the
    /// stub site serves.
    /// </summary>
    private static readonly string StubGame = Path.GetFullPath("../../../../stubs/Site/game");

    public LauncherTests()
    {
        if (Directory.Exists(ViewTests.Data))
        {
            Directory.Delete(ViewTests.Data, true);
        }
    }

    [Fact]
    public async Task StatusCardIsFilledFromTheSite()
    {
        var viewModel = await Started();

        Assert.Equal(("Сервер онлайн", "Онлайн"), (viewModel.ServerStatus, viewModel.StatusHeader));
        Assert.Matches(@"^\d+ мс$", viewModel.PingDisplay);
        Assert.Matches(@"^Игроков: \d+ из 20$", viewModel.OnlineDisplay);
        // Expects the three files found in the stub's served game folder.
        Assert.Equal("Версия 1.0, файлов: 3", viewModel.ManifestSummary);
    }

    [Fact]
    public async Task UnreachableSiteShowsOffline()
    {
        // Nothing listens on port 1, so both the status and manifest requests fail. The view model
        // reads this variable in its constructor, and finally resets it so later tests use the
        // default.
        Environment.SetEnvironmentVariable("DORVIRIX_SITE", "http://localhost:1/");
        try
        {
            var viewModel = await Started();

            Assert.Equal(("Сервер недоступен", "Офлайн", "Сайт недоступен"), (viewModel.ServerStatus, viewModel.StatusHeader, viewModel.ManifestSummary));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DORVIRIX_SITE", null);
        }
    }

    [Fact]
    public async Task SignInChecksTheFieldsThenThePassword()
    {
        // With an empty password, sign-in stops at the local check and sends no request.
        var viewModel = await SignedIn("alex@example.com", string.Empty);
        Assert.Equal("Введи email и пароль.", viewModel.StatusMessage);

        await SignIn(viewModel, "alex@example.com", "wrong-password");
        Assert.Equal("Неверный email или пароль.", viewModel.StatusMessage);
        Assert.True(viewModel.ShowLoginPanel);

        await SignIn(viewModel, "alex@example.com", "alex123");
        Assert.Equal(("Alex", "A", true, string.Empty), (viewModel.Username, viewModel.Monogram, viewModel.ShowMonogram, viewModel.Password));
        // A fresh view model starts signed out because RememberMe was off and no session file was
        // written.
        Assert.False((await Started()).IsLoggedIn);
    }

    [Fact]
    public async Task RememberMeRestoresTheSessionUntilLogout()
    {
        var first = await Started();
        first.RememberMe = true;
        await SignIn(first, "alex@example.com", "alex123");

        // The second view model restores the session from the file the first one wrote.
        var second = await Started();
        Assert.Equal(("Alex", true), (second.Username, second.IsLoggedIn));

        second.LogoutCommand.Execute(null);
        Assert.True(second.ShowLoginPanel);
        // Logout deleted the session file, so a third start stays signed out.
        Assert.False((await Started()).IsLoggedIn);
    }

    [Fact]
    public async Task ChangePasswordRefusesAMismatchThenReplacesThePassword()
    {
        var viewModel = await SignedIn("alex@example.com", "alex123");
        viewModel.ChangePasswordNew = "secret-1";
        viewModel.ChangePasswordConfirm = "secret-2";
        await viewModel.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal("Пароли пусты или не совпадают.", viewModel.StatusMessage);

        viewModel.ChangePasswordConfirm = "secret-1";
        await viewModel.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal(("Пароль изменён.", string.Empty), (viewModel.StatusMessage, viewModel.ChangePasswordNew));
        // The old password no longer works after the change.
        Assert.False((await SignedIn("alex@example.com", "alex123")).IsLoggedIn);

        var again = await SignedIn("alex@example.com", "secret-1");
        Assert.True(again.IsLoggedIn);
        // Restores the original password, because the stub keeps passwords in memory and other
        // tests sign in with alex123.
        again.ChangePasswordNew = again.ChangePasswordConfirm = "alex123";
        await again.ChangePasswordCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task LaunchNeedsSignInThenSyncsTheGameFolderAndStartsTheClient()
    {
        var viewModel = await Started();
        var launches = 0;
        viewModel.LaunchStarted += () => launches++;
        // Launch before sign-in is refused without a request, so the handler never runs.
        await viewModel.LaunchCommand.ExecuteAsync(null);
        Assert.Equal(("Сначала войди в аккаунт.", 0), (viewModel.StatusMessage, launches));

        await SignIn(viewModel, "alex@example.com", "alex123");
        await viewModel.LaunchCommand.ExecuteAsync(null);
        // After the first launch, every served file has a byte-identical copy in the game folder.
        // This needs Java on the machine, or Launch stops at its Java check.
        foreach (var file in Directory.EnumerateFiles(StubGame, "*", SearchOption.AllDirectories))
        {
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Game, Path.GetRelativePath(StubGame, file))));
        }

        var config = Path.Combine(Game, "config", "example-mod.toml");
        // Editing one config file breaks its hash, so the second launch downloads only that file.
        // That gives "скачано: 1", two launches in total, and progress ending at 1.0.
        File.AppendAllText(config, "changed = true");
        await viewModel.LaunchCommand.ExecuteAsync(null);
        Assert.Equal(File.ReadAllBytes(Path.Combine(StubGame, "config", "example-mod.toml")), File.ReadAllBytes(config));
        Assert.Equal((2, 1.0), (launches, viewModel.ProgressValue));
        Assert.Contains("скачано: 1", viewModel.LaunchStateText);
    }

    [Fact]
    public async Task DownloadWithAWrongHashIsNotWritten()
    {
        var folder = new GameFolder(Game);
        // "00" can never equal a 64-character SHA-256 hex digest, so the downloaded copy always
        // fails the check.
        var manifest = new Manifest("1.0", "Client", [], [new ManifestFile("config/example-mod.toml", "00")]);

        await Assert.ThrowsAsync<InvalidDataException>(() => folder.SyncAsync(new SiteClient(new Uri("http://localhost:5080/")), manifest, _ => { }));
        // The folder was emptied before the test, so the file's absence shows the bad copy was
        // never written.
        Assert.False(File.Exists(Path.Combine(Game, "config", "example-mod.toml")));
    }

    /// <summary>
    /// Awaiting Started ensures the status, manifest and session restore have all finished before
    /// any assertion.
    /// </summary>
    private static async Task<MainWindowViewModel> Started()
    {
        var viewModel = new MainWindowViewModel();
        await viewModel.Started;
        return viewModel;
    }

    private static async Task<MainWindowViewModel> SignedIn(string email, string password)
    {
        var viewModel = await Started();
        await SignIn(viewModel, email, password);
        return viewModel;
    }

    /// <summary>
    /// Fills the fields and calls the same method as the UI, so the local empty-field check applies
    /// too.
    /// </summary>
    private static Task SignIn(MainWindowViewModel viewModel, string email, string password)
    {
        viewModel.Email = email;
        viewModel.Password = password;
        return viewModel.LoginFromUiAsync();
    }
}
