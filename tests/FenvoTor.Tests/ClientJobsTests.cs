/*
 * Runs each client call of ApiClient against one FormsServer process that the shared StubServer
 * fixture starts and signs in to, so forms made by one test stay in the server's memory for the
 * others and lists are checked with Contains rather than equality. Refused calls are tested by
 * setting the static App.Token, which App.Http puts on every client it builds, to a token the
 * server never issued, then restoring it in finally so later tests stay signed in.
 */
using Xunit;
using static FenvoTor.ApiClient;

namespace FenvoTor.Tests;

/// <summary>One test a job of the client, through ApiClient against the stand-in service.</summary>
public sealed class ClientJobsTests(StubServer stub) : IClassFixture<StubServer>
{
    private readonly ApiClient _api = new();

    [Fact]
    public async Task Identity_gives_the_account_and_null_for_an_unknown_token()
    {
        // The expected values are the fixture's constants, which reached the server as its Account
        // settings.
        Assert.Equal(new MeInfo(StubServer.Name, StubServer.Email, StubServer.Plan), await _api.MeAsync());
        var token = App.Token;
        // The server's api filter answers 401 for this token, and the test expects MeAsync to give
        // null for that rather than throw.
        App.Token = "unknown";
        try { Assert.Null(await _api.MeAsync()); }
        finally { App.Token = token; }
    }

    [Fact]
    public async Task Create_list_and_open()
    {
        var doc = await _api.CreateAsync("Feedback");
        // A new form starts unpublished with no responses, so its list entry must be (id,
        // "Feedback", false, 0).
        Assert.Contains(new FormMeta(doc.id, "Feedback", false, 0), await _api.ListAsync());
        var got = await _api.GetAsync(doc.id);
        Assert.Equal(("Feedback", false, 0), (got.title, got.published, got.responses));
        var token = App.Token;
        App.Token = "unknown";
        // Here the same 401 must surface as HttpRequestException, unlike MeAsync.
        try { await Assert.ThrowsAsync<HttpRequestException>(() => _api.CreateAsync("Refused")); }
        finally { App.Token = token; }
    }

    [Fact]
    public async Task Save_and_publish_round_trip_and_a_null_published_keeps_the_flag()
    {
        var doc = await _api.CreateAsync("Poll");
        Assert.False(doc.published);
        var fields = new List<FieldDto> { new("c1", "choice", "Colour", true, ["Red", "Blue"]) };
        var saved = await _api.SaveAsync(doc.id, "Poll", "Pick one", fields, true);
        Assert.True(saved.published);
        Assert.NotEqual("", saved.token);
        // No published argument is passed, and the server's PUT keeps the flag when the body has
        // none, so the form must still be published with the same token.
        await _api.SaveAsync(doc.id, "Poll 2", "Pick one", fields);
        var got = await _api.GetAsync(doc.id);
        Assert.Equal(("Poll 2", "Pick one", true, saved.token), (got.title, got.description, got.published, got.token));
        var f = Assert.Single(got.fields);
        Assert.Equal(("c1", "choice", "Colour", true), (f.id, f.type, f.label, f.required));
        Assert.Equal(["Red", "Blue"], f.options);
        // The server answers 404 for an unknown id, which must throw.
        await Assert.ThrowsAsync<HttpRequestException>(() => _api.SaveAsync("missing", "Poll", "", fields));
    }

    [Fact]
    public async Task Delete_removes_the_form()
    {
        var doc = await _api.CreateAsync("Old");
        await _api.DeleteAsync(doc.id);
        Assert.DoesNotContain(await _api.ListAsync(), f => f.id == doc.id);
    }

    [Fact]
    public async Task Responses_posted_on_the_fill_link_come_back_keyed_by_field_id()
    {
        var doc = await _api.CreateAsync("Survey");
        // The form is published because the fill page answers 404 for a form that is not.
        doc = await _api.SaveAsync(doc.id, "Survey", "", [new("n", "short_text", "Name", false, []), new("k", "checkbox", "Likes", false, ["Tea", "Cake"])], true);
        using var web = new HttpClient();
        // The fill page lies outside the api group, so a plain HttpClient with no bearer token
        // reaches it, as a browser would.
        var link = stub.Base + "/forms/fill.html?t=" + doc.token;
        Assert.Contains("Likes", await web.GetStringAsync(link));
        (await web.PostAsync(link, new FormUrlEncodedContent([new("n", "Ann"), new("k", "Tea"), new("k", "Cake")]))).EnsureSuccessStatusCode();
        (await web.PostAsync(link, new FormUrlEncodedContent([new("n", "Bob")]))).EnsureSuccessStatusCode();
        var (total, rows) = await _api.ResponsesAsync(doc.id);
        Assert.Equal(2, total);
        // The server stores a checkbox field as a list of values, and the test expects the client
        // to join them, so Tea and Cake read "Tea, Cake", while Bob, who sent no k, gets "".
        Assert.Equal(("Ann", "Tea, Cake"), (rows[0].answers["n"], rows[0].answers["k"]));
        Assert.Equal(("Bob", ""), (rows[1].answers["n"], rows[1].answers["k"]));
        // Each row's time is the server's UTC clock in the "u" format.
        Assert.All(rows, r => Assert.NotEqual("", r.at));
    }

    [Fact]
    public async Task Check_for_updates_gives_the_manifest()
        => Assert.Equal(new UpdateManifest(StubServer.Version, StubServer.Notes), await _api.CheckUpdateAsync());
}
