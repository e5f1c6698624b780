/*
 * Restores a saved bearer token at startup and confirms it against api/me. If there is no valid
 * token, it shows a modal sign-in dialog, and cancelling that dialog ends the app. The static
 * Token is shared state: SaveToken sets it, and Http copies it into each new client's
 * Authorization header.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;

namespace FenvoTor;

public partial class App : Application
{
    public const string ClientVersion = "0.1.0";
    public const string AppSlug = "forms";

    /// <summary>
    /// The trailing slash is trimmed so that Http's appended '/' leaves exactly one, letting
    /// relative paths such as api/me resolve under the base.
    /// </summary>
    public static string ApiBase =>
        Environment.GetEnvironmentVariable("FINITEOFFICE_API")?.TrimEnd('/') ?? "https://forms.example";

    public static string? Token;

    private static string TokenPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "FiniteOffice", "forms.token");

    public static void SaveToken(string t) { Token = t; Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!); File.WriteAllText(TokenPath, t); }
    public static void ClearToken() { Token = null; try { File.Delete(TokenPath); } catch { } }
    /// <summary>
    /// A missing or unreadable file yields null, which startup treats as signed out; Trim drops a
    /// trailing newline.
    /// </summary>
    private static string? LoadToken() { try { return File.Exists(TokenPath) ? File.ReadAllText(TokenPath).Trim() : null; } catch { return null; } }

    public static HttpClient Http()
    {
        var c = new HttpClient { BaseAddress = new Uri(ApiBase + "/") };
        if (!string.IsNullOrEmpty(Token)) c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        return c;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Token = LoadToken();
        bool ok = false;
        if (!string.IsNullOrEmpty(Token))
        {
            // Any exception leaves ok false, so an unreachable server also leads to the sign-in
            // dialog.
            try { using var c = Http(); ok = (await c.GetAsync("api/me")).IsSuccessStatusCode; } catch { }
        }
        if (!ok)
        {
            ClearToken();
            if (new LoginWindow().ShowDialog() != true) { Shutdown(); return; }
        }
        // Shutdown is explicit while the sign-in dialog is the only window; from here on the app
        // ends with its last window.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        new MainWindow().Show();
    }
}
