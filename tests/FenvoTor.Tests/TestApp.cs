using System.Net.Http.Headers;

namespace FenvoTor;

/// <summary>The members of the WPF App that ApiClient uses, with Http made as App.Http makes it.</summary>
public static class App
{
    public const string AppSlug = "forms";
    public static string? Token;

    public static HttpClient Http()
    {
        var c = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("FINITEOFFICE_API")!.TrimEnd('/') + "/") };
        if (!string.IsNullOrEmpty(Token)) c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        return c;
    }
}
