/*
 * Drives the launcher's one window. On load it reads the server address, creates the API client
 * and, if a remembered token exists, goes straight to the library. Sign-in, registration, key
 * redemption, sign-out and the first load all run through RunAsync, which disables the window
 * during the call and turns server, network and timeout failures into a message in StatusText. The
 * fields endpoint, api and token are shared state. The handlers dereference them with !, relying
 * on the window being enabled only once api exists. A successful library load swaps the sign-in
 * panel for the library panel, and a 401 from any call swaps it back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace GardeTo;

public partial class MainWindow : Window
{
    private Uri? endpoint;
    private LauncherApi? api;
    /// <summary>
    /// Session token of the signed-in user, or null while signed out; the library, redeem and
    /// logout calls all send it.
    /// </summary>
    private string? token;

    public MainWindow() => InitializeComponent();

    /// <summary>
    /// If GetEndpoint throws, api stays null, so the window stays disabled with the error shown. A
    /// remembered token the server rejects ends in RunAsync's 401 branch, which clears it and shows
    /// sign-in.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        endpoint = LocalProfile.GetEndpoint();
        api = new LauncherApi(endpoint);
        token = LocalProfile.LoadToken(endpoint);
        if (token is not null) await LoadLibraryAsync();
    });

    private async void OnSignIn(object sender, RoutedEventArgs e) => await AuthenticateAsync(false);

    private async void OnRegister(object sender, RoutedEventArgs e) => await AuthenticateAsync(true);

    private Task AuthenticateAsync(bool register) => RunAsync(async () =>
    {
        // IsChecked is a nullable bool, so an indeterminate (null) box counts as not remembered.
        var remember = RememberBox.IsChecked == true;
        var result = await api!.AuthenticateAsync(
            UsernameBox.Text, PasswordBox.Password, LocalProfile.GetDeviceId(), remember, register);
        token = result.Token;
        // Only a remembered sign-in is written to disk, tied to this endpoint; otherwise the token
        // lives only in the field for this run.
        if (remember) LocalProfile.SaveToken(endpoint!, token);
        // Reached only after the call succeeded; on failure the password stays in the box for
        // another try.
        PasswordBox.Clear();
        await LoadLibraryAsync();
    });

    private async void OnRedeem(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await api!.RedeemAsync(token!, KeyBox.Text);
        KeyBox.Clear();
        await LoadLibraryAsync();
    });

    private async void OnSignOut(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The server logout comes first. If it fails with 401, RunAsync still clears the token and
        // shows sign-in, but any other failure skips the local cleanup and leaves the user signed
        // in.
        await api!.LogoutAsync(token!);
        LocalProfile.ClearToken();
        token = null;
        ShowSignIn();
    });

    private void OnPlay(object sender, RoutedEventArgs e)
    {
        // Only a game that the server allows to be played is opened.
        if (((FrameworkElement)sender).DataContext is GameEntry { CanPlay: true } game)
            Process.Start(new ProcessStartInfo(game.LaunchUrl) { UseShellExecute = true });
    }

    /// <summary>
    /// api is null here when the endpoint could not be read, hence the null-conditional call.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e) => api?.Dispose();

    /// <summary>
    /// The panels switch only after the library call returned, so a failed load leaves the current
    /// panel in place.
    /// </summary>
    private async Task LoadLibraryAsync()
    {
        var library = await api!.GetLibraryAsync(token!);
        UserText.Text = library.Username;
        GameList.ItemsSource = library.Games;
        SignInPanel.Visibility = Visibility.Collapsed;
        LibraryPanel.Visibility = Visibility.Visible;
    }

    private void ShowSignIn()
    {
        LibraryPanel.Visibility = Visibility.Collapsed;
        SignInPanel.Visibility = Visibility.Visible;
    }

    private async Task RunAsync(Func<Task> action)
    {
        // The window stays disabled while a call runs, and for good when no valid server address was found.
        IsEnabled = false;
        // Cleared first so that any message shown afterwards comes from this call.
        StatusText.Text = "";
        try
        {
            await action();
        }
        catch (LauncherApiException error) when (error.StatusCode == HttpStatusCode.Unauthorized)
        {
            // The server no longer knows the session, so a remembered one is dropped too.
            LocalProfile.ClearToken();
            token = null;
            ShowSignIn();
            StatusText.Text = error.Message;
        }
        catch (Exception error) when (error is LauncherApiException or InvalidDataException)
        {
            StatusText.Text = error.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = "Der Server ist nicht erreichbar.";
        }
        catch (TaskCanceledException)
        {
            // A timed-out or cancelled call ends up here.
            StatusText.Text = "Der Server hat nicht rechtzeitig geantwortet.";
        }
        finally
        {
            IsEnabled = api is not null;
        }
    }
}
