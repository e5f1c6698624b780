// Stand-in for the forms service that FenvoTor talks to at FINITEOFFICE_API: not the real service.
// It answers only the calls the client makes, keeps forms and responses in memory, and signs in one
// account taken from its settings (Account:Email, Account:Password, Account:Name, Account:Plan).
// The update manifest comes from Update:Version and Update:Notes; with no version set, api/updates is 404.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;

var app = WebApplication.Create(args);
var cfg = app.Configuration;
var tokens = new ConcurrentDictionary<string, bool>();
var forms = new ConcurrentDictionary<string, Form>();

static string NewId(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
static object Doc(Form f) => new
{
    id = f.Id, title = f.Title, description = f.Description, fields = f.Fields,
    published = f.Published, token = f.Token, response_count = f.Responses.Count,
};

app.MapPost("api/auth/native-login", (Login l) =>
{
    if (string.IsNullOrEmpty(cfg["Account:Email"]) || l.username != cfg["Account:Email"] || l.password != cfg["Account:Password"])
        return Results.Json(new { detail = "Wrong email or password." }, statusCode: 401);
    var t = NewId(24);
    tokens[t] = true;
    return Results.Json(new { token = t });
});

// Every call under api/ but sign-in needs a bearer token that sign-in handed out.
var api = app.MapGroup("api").AddEndpointFilter(async (ctx, next) =>
{
    var h = ctx.HttpContext.Request.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ") && tokens.ContainsKey(h[7..]) ? await next(ctx) : Results.Json(new { detail = "Not signed in." }, statusCode: 401);
});

api.MapGet("me", () => new { user = new { name = cfg["Account:Name"], email = cfg["Account:Email"] }, plan_label = cfg["Account:Plan"] });

api.MapGet("forms", () => new
{
    forms = forms.Values.OrderBy(f => f.Created).Select(f => new { id = f.Id, title = f.Title, published = f.Published, response_count = f.Responses.Count }),
});

api.MapPost("forms", (FormInput i) =>
{
    var f = new Form { Id = NewId(6), Token = NewId(12), Title = i.title ?? "Untitled form" };
    forms[f.Id] = f;
    return Results.Json(Doc(f));
});

api.MapGet("forms/{id}", (string id) => forms.TryGetValue(id, out var f) ? Results.Json(Doc(f)) : Results.NotFound());

// A body without "published" leaves the flag as it was.
api.MapPut("forms/{id}", (string id, FormInput i) =>
{
    if (!forms.TryGetValue(id, out var f)) return Results.NotFound();
    lock (f)
    {
        f.Title = i.title ?? f.Title;
        f.Description = i.description ?? f.Description;
        f.Fields = i.fields ?? f.Fields;
        f.Published = i.published ?? f.Published;
    }
    return Results.Json(Doc(f));
});

api.MapDelete("forms/{id}", (string id) => forms.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());

api.MapGet("forms/{id}/responses", (string id) =>
{
    if (!forms.TryGetValue(id, out var f)) return Results.NotFound();
    lock (f) return Results.Json(new { responses = f.Responses.ToList() });
});

api.MapGet("updates", () => string.IsNullOrEmpty(cfg["Update:Version"])
    ? Results.NotFound()
    : Results.Json(new { version = cfg["Update:Version"], notes = cfg["Update:Notes"] ?? "" }));

Form? Live(string? t) => forms.Values.FirstOrDefault(f => f.Published && f.Token == t);

app.MapGet("forms/fill.html", (string? t) =>
{
    if (Live(t) is not { } f) return Results.NotFound();
    var h = new StringBuilder($"<!doctype html><meta charset=utf-8><title>{Enc(f.Title)}</title><h1>{Enc(f.Title)}</h1><p>{Enc(f.Description)}</p><form method=post>");
    foreach (var q in f.Fields)
    {
        string n = Enc(q.id), req = q.required ? " required" : "";
        h.Append($"<p><label>{Enc(q.label)}</label><br>");
        h.Append(q.type switch
        {
            "long_text" => $"<textarea name=\"{n}\"{req}></textarea>",
            "choice" => string.Concat(q.options.Select(o => $"<label><input type=radio name=\"{n}\" value=\"{Enc(o)}\"{req}> {Enc(o)}</label> ")),
            "checkbox" => string.Concat(q.options.Select(o => $"<label><input type=checkbox name=\"{n}\" value=\"{Enc(o)}\"> {Enc(o)}</label> ")),
            "dropdown" => $"<select name=\"{n}\"{req}>" + string.Concat(q.options.Select(o => $"<option>{Enc(o)}</option>")) + "</select>",
            "number" => $"<input type=number name=\"{n}\"{req}>",
            "rating" => $"<input type=number min=1 max=5 name=\"{n}\"{req}>",
            "email" or "date" => $"<input type={q.type} name=\"{n}\"{req}>",
            _ => $"<input name=\"{n}\"{req}>",
        });
        h.Append("</p>");
    }
    return Results.Content(h.Append("<button>Submit</button></form>").ToString(), "text/html");
});

// Stores one response: a checkbox field's answers as a list, every other answer as text.
app.MapPost("forms/fill.html", async (string? t, HttpRequest req) =>
{
    if (Live(t) is not { } f) return Results.NotFound();
    var form = await req.ReadFormAsync();
    var answers = f.Fields.ToDictionary(q => q.id, q => q.type == "checkbox" ? (object)form[q.id].ToArray() : form[q.id].ToString());
    lock (f) f.Responses.Add(new Response(DateTimeOffset.UtcNow.ToString("u"), answers));
    return Results.Content("<!doctype html><meta charset=utf-8><p>Thank you, your response was recorded.</p>", "text/html");
});

static string Enc(string s) => WebUtility.HtmlEncode(s);

app.Run();

record Login(string? username, string? password);
record Field(string id, string type, string label, bool required, List<string> options);
record FormInput(string? title, string? description, List<Field>? fields, bool? published);
record Response(string at, Dictionary<string, object> answers);

class Form
{
    public string Id = "", Token = "", Title = "", Description = "";
    public List<Field> Fields = new();
    public bool Published;
    public List<Response> Responses = new();
    public DateTime Created = DateTime.UtcNow;
}
