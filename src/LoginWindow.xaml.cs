/*
 * Posts the entered email and password as JSON to the native-login endpoint and stores the
 * returned token through App.SaveToken. It then sets DialogResult to true, which closes the dialog
 * and lets startup continue. Every failure path re-enables the button and shows a message.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace FenvoTor;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Email.Focus();
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        var user = Email.Text.Trim();
        // Only the email is trimmed; the password is sent exactly as typed.
        var pass = Password.Password;
        if (user.Length == 0 || pass.Length == 0) { Error.Text = "Enter your email and password."; return; }
        SignIn.IsEnabled = false; Error.Text = "Signing in…";
        try
        {
            using var c = new HttpClient { BaseAddress = new Uri(App.ApiBase + "/") };
            var resp = await c.PostAsJsonAsync("api/auth/native-login", new { username = user, password = pass });
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                string msg = "Sign-in failed.";
                // A body that isn't JSON or lacks a detail string keeps the generic message.
                try { var el = JsonDocument.Parse(body).RootElement; msg = el.GetProperty("detail").GetString() ?? msg; } catch { }
                Error.Text = msg; SignIn.IsEnabled = true; return;
            }
            var doc = JsonDocument.Parse(body).RootElement;
            App.SaveToken(doc.GetProperty("token").GetString()!);
            DialogResult = true;
        }
        catch (Exception)
        {
            // This also catches a success response without a token property, so that case shows
            // the connection message too.
            Error.Text = "Can't reach the server. Check your connection.";
            SignIn.IsEnabled = true;
        }
    }
}
