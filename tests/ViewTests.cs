/*
 * Sets up the headless Avalonia test application and checks that holding the show button beside
 * the password box unmasks it. A module initializer points XDG_CONFIG_HOME at a temp folder, so
 * view models in both test classes store their data there. Parallel runs are disabled because the
 * tests share that folder and the site's state.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using DorviRix.Launcher.ViewModels;
using DorviRix.Launcher.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(DorviRix.Launcher.Tests.ViewTests))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorviRix.Launcher.Tests;

public class ViewTests
{
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "dorvirix-tests");

    /// <summary>
    /// Runs when the test assembly loads, before any view model reads the app-data path.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTestData() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Data);

    /// <summary>
    /// The assembly attribute names this class, so the headless test runner builds the app from
    /// this method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public void HoldingShowUnmasksThePassword()
    {
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();
        var box = window.FindControl<TextBox>("PasswordInput")!;
        // The show button is found by its Tag, which names the password box.
        var button = window.GetLogicalDescendants().OfType<Button>().First(button => button.Tag is "PasswordInput");
        // Converts a point just inside the button into window coordinates for the simulated mouse
        // events.
        var point = button.TranslatePoint(new Point(5, 5), window)!.Value;

        // While the button is pressed, PasswordChar is '\0', meaning no masking; releasing it
        // restores '•'.
        window.MouseDown(point, MouseButton.Left);
        Assert.Equal('\0', box.PasswordChar);
        window.MouseUp(point, MouseButton.Left);
        Assert.Equal('•', box.PasswordChar);
    }
}
