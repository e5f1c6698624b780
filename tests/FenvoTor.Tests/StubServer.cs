/*
 * Runs the built FormsServer.dll as a child dotnet process on a loopback port, with the constants
 * below as its account and update settings, and waits until a sign-in succeeds. xUnit calls
 * InitializeAsync once before the tests sharing this fixture and DisposeAsync after them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace FenvoTor.Tests;

/// <summary>
/// Starts the stubs/ forms service on a free loopback port, points FINITEOFFICE_API at it and signs
/// in through api/auth/native-login as LoginWindow does.
/// </summary>
public sealed class StubServer : IAsyncLifetime
{
    public const string Email = "ada@example.com", Name = "Ada Lovelace", Plan = "Team plan", Version = "9.9.9", Notes = "Faster saves.";
    private Process? _proc;
    public string Base = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port; the listener stops at once so the server can
        // bind it.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        Base = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";
        l.Stop();
        var psi = new ProcessStartInfo("dotnet");
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "FormsServer.dll"), "--urls", Base, "--Logging:LogLevel:Default=Warning",
                                  "--Account:Email=" + Email, "--Account:Password=secret", "--Account:Name=" + Name, "--Account:Plan=" + Plan,
                                  "--Update:Version=" + Version, "--Update:Notes=" + Notes })
            psi.ArgumentList.Add(a);
        _proc = Process.Start(psi)!;
        // Set before any test builds a client, since App.Http reads this variable on each call.
        Environment.SetEnvironmentVariable("FINITEOFFICE_API", Base + "/");
        using var c = new HttpClient { BaseAddress = new Uri(Base + "/") };
        // Until the server listens the post throws; it retries every 200 ms and gives up after 100
        // tries, about 20 seconds, or once the process has exited, when the exception escapes.
        for (var i = 0; ; i++)
        {
            try
            {
                var resp = await c.PostAsJsonAsync("api/auth/native-login", new { username = Email, password = "secret" });
                App.Token = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString();
                return;
            }
            catch (HttpRequestException) when (i < 100 && !_proc.HasExited) { await Task.Delay(200); }
        }
    }

    public Task DisposeAsync()
    {
        // Kill(true) ends the whole process tree; any exception is swallowed.
        try { _proc?.Kill(true); } catch { }
        return Task.CompletedTask;
    }
}
