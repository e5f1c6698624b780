/*
 * Wraps the REST calls for the signed-in identity, form listing, fetching, creating, saving and
 * deleting, form responses, and update checks, turning JSON bodies into immutable records. Each
 * method gets a client from App.Http(), disposes it when it returns, and reads the body with
 * JsonDocument. ParseForm and the Str, Bool and Int helpers supply defaults for missing or wrongly
 * typed properties. MeAsync and CheckUpdateAsync turn any failure into null, while the other
 * methods let HTTP and parse errors propagate to the caller.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvoTor;

/// <summary>Thin HTTP client on the workspace contract.</summary>
public sealed class ApiClient
{
    private HttpClient Http() => App.Http();

    /// <summary>Identity check + plan.</summary>
    public sealed record MeInfo(string? name, string? email, string? plan);
    public async Task<MeInfo?> MeAsync()
    {
        try
        {
            using var c = Http();
            var json = JsonDocument.Parse(await c.GetStringAsync("api/me")).RootElement;
            // A missing "user" leaves a default element whose ValueKind is Undefined, so the
            // Object checks below stop TryGetProperty from throwing on it.
            var user = json.TryGetProperty("user", out var u) ? u : default;
            return new MeInfo(user.ValueKind == JsonValueKind.Object && user.TryGetProperty("name", out var n) ? n.GetString() : null,
                              user.ValueKind == JsonValueKind.Object && user.TryGetProperty("email", out var em) ? em.GetString() : null,
                              json.TryGetProperty("plan_label", out var pl) ? pl.GetString() : null);
        }
        catch { return null; }
    }

    // ---------- Forms ----------
    public sealed record FormMeta(string id, string title, bool published, int responses);
    public async Task<List<FormMeta>> ListAsync()
    {
        using var c = Http();
        // GetProperty throws if "forms" is absent, so a body without that array fails the whole
        // call instead of yielding an empty list.
        var arr = JsonDocument.Parse(await c.GetStringAsync("api/forms")).RootElement.GetProperty("forms");
        var list = new List<FormMeta>();
        foreach (var f in arr.EnumerateArray())
            list.Add(new FormMeta(f.GetProperty("id").GetString()!, Str(f, "title", "Untitled form"), Bool(f, "published"), Int(f, "response_count")));
        return list;
    }

    public sealed record FieldDto(string id, string type, string label, bool required, List<string> options);
    public sealed record FormDoc(string id, string title, string description, List<FieldDto> fields, bool published, string token, int responses);

    public async Task<FormDoc> GetAsync(string id)
    {
        using var c = Http();
        return ParseForm(JsonDocument.Parse(await c.GetStringAsync("api/forms/" + id)).RootElement);
    }

    public async Task<FormDoc> CreateAsync(string title)
    {
        using var c = Http();
        // The anonymous object serializes as a body with a single "title" property.
        var r = await c.PostAsJsonAsync("api/forms", new { title });
        r.EnsureSuccessStatusCode();
        return ParseForm(JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement);
    }

    /// <summary>
    /// The whole field list is sent each time, and a null published leaves that key out of the
    /// body, so only an explicit true or false is sent.
    /// </summary>
    public async Task<FormDoc> SaveAsync(string id, string title, string description, List<FieldDto> fields, bool? published = null)
    {
        using var c = Http();
        var arr = new JsonArray();
        foreach (var f in fields)
        {
            var opts = new JsonArray(); foreach (var o in f.options) opts.Add(o);
            arr.Add(new JsonObject { ["id"] = f.id, ["type"] = f.type, ["label"] = f.label, ["required"] = f.required, ["options"] = opts });
        }
        var body = new JsonObject { ["title"] = title, ["description"] = description, ["fields"] = arr };
        if (published.HasValue) body["published"] = published.Value;
        var r = await c.PutAsync("api/forms/" + id, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
        r.EnsureSuccessStatusCode();
        return ParseForm(JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement);
    }

    public async Task DeleteAsync(string id)
    {
        using var c = Http();
        (await c.DeleteAsync("api/forms/" + id)).EnsureSuccessStatusCode();
    }

    /// <summary>Returns responses as rows: list of (submittedAt, answers dictionary keyed by field id).</summary>
    public async Task<(int total, List<(string at, Dictionary<string, string> answers)> rows)> ResponsesAsync(string id)
    {
        using var c = Http();
        var json = JsonDocument.Parse(await c.GetStringAsync($"api/forms/{id}/responses")).RootElement;
        var rows = new List<(string, Dictionary<string, string>)>();
        foreach (var r in json.GetProperty("responses").EnumerateArray())
        {
            var ans = new Dictionary<string, string>();
            // Answers that are not an object leave the row with an empty dictionary.
            if (r.TryGetProperty("answers", out var a) && a.ValueKind == JsonValueKind.Object)
                foreach (var p in a.EnumerateObject())
                    ans[p.Name] = p.Value.ValueKind == JsonValueKind.Array
                        ? string.Join(", ", p.Value.EnumerateArray().Select(x => x.ToString()))
                        : p.Value.ToString();
            rows.Add((Str(r, "at"), ans));
        }
        // The total is just the number of rows parsed here, not a count reported by the server.
        return (rows.Count, rows);
    }

    // ---------- Updates ----------
    public sealed record UpdateManifest(string version, string notes);
    public async Task<UpdateManifest?> CheckUpdateAsync()
    {
        try
        {
            using var c = Http();
            var json = JsonDocument.Parse(await c.GetStringAsync($"api/updates?client=wpf&app={App.AppSlug}")).RootElement;
            return new UpdateManifest(json.GetProperty("version").GetString()!, Str(json, "notes", ""));
        }
        catch { return null; }
    }

    // ---------- helpers ----------
    private static FormDoc ParseForm(JsonElement f)
    {
        var fields = new List<FieldDto>();
        if (f.TryGetProperty("fields", out var fa) && fa.ValueKind == JsonValueKind.Array)
            foreach (var fl in fa.EnumerateArray())
            {
                var opts = new List<string>();
                if (fl.TryGetProperty("options", out var oa) && oa.ValueKind == JsonValueKind.Array)
                    foreach (var o in oa.EnumerateArray()) opts.Add(o.GetString() ?? "");
                // A field without a string id gets the first 7 hex characters of a new GUID, so
                // refetching that form gives that field a different id each time.
                fields.Add(new FieldDto(Str(fl, "id", Guid.NewGuid().ToString("N")[..7]), Str(fl, "type", "short_text"),
                    Str(fl, "label", ""), Bool(fl, "required"), opts));
            }
        return new FormDoc(f.GetProperty("id").GetString()!, Str(f, "title", "Untitled form"), Str(f, "description", ""),
            fields, Bool(f, "published"), Str(f, "token", ""), Int(f, "response_count"));
    }
    /// <summary>
    /// Falls back to d when the key is absent, null or not a string; for example, a numeric title
    /// 42 becomes "Untitled form" in ParseForm.
    /// </summary>
    private static string Str(JsonElement e, string k, string d = "") => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : d;
    /// <summary>
    /// Only a JSON true counts, so the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// A missing or non-number value gives 0, but GetInt32 throws on numbers such as 3.5 or values
    /// beyond the Int32 range.
    /// </summary>
    private static int Int(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
}
