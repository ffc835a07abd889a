/*
 * Login dialog that pre-fills a remembered login, signs in through the auth client and keeps the
 * returned session. On success it saves or clears the remembered login according to the checkbox
 * and closes the dialog with a true result. Auth, HTTP and cancellation failures show their
 * message and re-enable the button.
 */
using System.Net.Http;
using System.Windows;

namespace Veltadex.SelfCheck;

public partial class LoginWindow : Window
{
    private readonly DesktopAuthClient _authClient;
    private readonly RememberedLoginStore _rememberedLogins = new();

    public LoginWindow(DesktopAuthClient authClient)
    {
        _authClient = authClient;
        InitializeComponent();
        // A remembered login ticks the checkbox, so the next success keeps it saved.
        if (_rememberedLogins.Load() is { } remembered)
        {
            UsernameBox.Text = remembered.Username;
            PasswordBox.Password = remembered.Password;
            RememberBox.IsChecked = true;
        }
    }

    public DesktopAuthSession? Session { get; private set; }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        LoginButton.IsEnabled = false;
        ErrorText.Text = "";
        try
        {
            Session = await _authClient.LoginAsync(UsernameBox.Text, PasswordBox.Password);
            if (RememberBox.IsChecked == true)
            {
                _rememberedLogins.Save(UsernameBox.Text.Trim(), PasswordBox.Password);
            }
            else
            {
                _rememberedLogins.Clear();
            }
            DialogResult = true;
        }
        catch (Exception exception) when (exception is DesktopAuthException or HttpRequestException or TaskCanceledException)
        {
            ErrorText.Text = exception.Message;
            LoginButton.IsEnabled = true;
        }
    }
}
