/*
 * Code-behind for the launcher's main window. It copies the email and password fields into the
 * view model on login, closes the window when the view model raises LaunchStarted, and drives the
 * custom title bar's drag, minimize and close. Any button whose Tag is a string works as a
 * press-and-hold reveal for the TextBox named by that tag.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using DorviRix.Launcher.ViewModels;

namespace DorviRix.Launcher.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Button marks pointer presses handled before the XAML's bubbling handlers see them.
        foreach (var button in this.GetLogicalDescendants().OfType<Button>().Where(button => button.Tag is string))
        {
            // Only buttons already in the logical tree after InitializeComponent get these
            // handlers.
            button.AddHandler(PointerPressedEvent, OnShowPasswordPressed, RoutingStrategies.Tunnel);
            button.AddHandler(PointerReleasedEvent, OnShowPasswordReleased, RoutingStrategies.Tunnel);
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            // Removing before adding keeps a single subscription if the same view model is
            // assigned again, so HandleLaunchStarted runs once per event.
            viewModel.LaunchStarted -= HandleLaunchStarted;
            viewModel.LaunchStarted += HandleLaunchStarted;
        }
    }

    private void HandleLaunchStarted()
    {
        Close();
    }

    private async void OnLoginClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // Text is read from the controls at click time, and null becomes an empty string, so the
        // view model never receives null.
        viewModel.Email = EmailInput.Text ?? string.Empty;
        viewModel.Password = PasswordInput.Text ?? string.Empty;
        await viewModel.LoginFromUiAsync();
    }

    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }

    private void OnMinimizeClick(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnShowPasswordPressed(object? sender, PointerPressedEventArgs e)
    {
        SetPasswordReveal(sender, true);
    }

    private void OnShowPasswordReleased(object? sender, RoutedEventArgs e)
    {
        SetPasswordReveal(sender, false);
    }

    private void OnShowPasswordReleased(object? sender, PointerReleasedEventArgs e)
    {
        SetPasswordReveal(sender, false);
    }

    private void SetPasswordReveal(object? sender, bool reveal)
    {
        if (sender is not Button button
            || button.Tag is not string targetName
            || this.FindControl<TextBox>(targetName) is not { } textBox)
        {
            return;
        }

        // '\0' turns masking off so the text shows, and '•' masks it again when the button is
        // released.
        textBox.PasswordChar = reveal ? '\0' : '•';
    }
}
