// Stand-in for the access management server and the door intercoms it lists, fed by a site file
// (site.json beside it, or the path given as the first argument). It answers over HTTPS with a
// self-signed certificate made at start, on 127.0.0.1 only: the server on the site's port, each
// intercom on its own port. POST /stub/events on an intercom's port queues an event, as if a
// person had used the door.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var sitePath = Path.GetFullPath(args.Length > 0 ? args[0] : "site.json");
JsonObject ReadSite() => JsonNode.Parse(File.ReadAllText(sitePath)).AsObject();
var site = ReadSite();
var serverPort = (int)site["server"]["port"];
// Devices marked Offline are still listed by the server but get no listener, so connecting to
// their port fails as with an unreachable intercom.
var intercoms = site["devices"].AsArray().Where(d => d["Offline"]?.GetValue<bool>() != true)
    .Select(d => new Intercom(d.AsObject())).ToDictionary(i => i.Port);
var sessions = new HashSet<string>();

using var rsa = RSA.Create(2048);
var certificate = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    foreach (var port in intercoms.Keys.Prepend(serverPort))
        kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate));
});
var app = builder.Build();
app.Use(async (ctx, next) =>
{
    if (!ctx.Request.Path.Value.Contains("log/pull"))
        Console.WriteLine($"{ctx.Connection.LocalPort} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString}");
    await next();
});

bool Authorized(HttpContext ctx)
{
    lock (sessions)
        return ctx.Connection.LocalPort == serverPort && ctx.Request.Cookies.TryGetValue(".AspNetCore.Cookies", out var token) && sessions.Contains(token);
}

Intercom Find(HttpContext ctx) => intercoms.GetValueOrDefault(ctx.Connection.LocalPort);

// The access management server
app.MapPut("/api/v2/login", async (HttpContext ctx) =>
{
    var body = await JsonNode.ParseAsync(ctx.Request.Body);
    var server = ReadSite()["server"];
    if (ctx.Connection.LocalPort != serverPort || (string)body?["login"] != (string)server["login"] || (string)body?["password"] != (string)server["password"])
        return Results.Unauthorized();
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    lock (sessions)
        sessions.Add(token);
    ctx.Response.Cookies.Append(".AspNetCore.Cookies", token, new CookieOptions { Path = "/", HttpOnly = true });
    return Results.Ok();
});

app.MapGet("/api/v2/devices/", (HttpContext ctx) =>
{
    if (!Authorized(ctx))
        return Results.Unauthorized();
    var current = ReadSite();
    var fields = ctx.Request.Query["fields"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
    var data = current["devices"].AsArray()
        .Select(d => (JsonNode)new JsonObject(fields.Where(f => d[f] != null).Select(f => KeyValuePair.Create(f, d[f].DeepClone()))));
    ctx.Response.Headers["AppVersion"] = (string)current["server"]["version"];
    var devices = new JsonArray(data.ToArray());
    return Results.Text(new JsonObject { ["MaxResults"] = 100, ["StartAt"] = 0, ["Total"] = devices.Count, ["Data"] = devices }.ToJsonString(), "application/json");
});

app.MapGet("/api/v2/users", (HttpContext ctx) =>
{
    if (!Authorized(ctx))
        return Results.Unauthorized();
    var users = ReadSite()["users"].AsArray();
    return Results.Text(new JsonObject { ["Count"] = users.Count, ["Data"] = users.DeepClone() }.ToJsonString(), "application/json");
});

app.MapGet("/api/v2/users/{id}/avatar", (HttpContext ctx, string id) =>
{
    if (!Authorized(ctx))
        return Results.Unauthorized();
    if (!ReadSite()["users"].AsArray().Any(u => (string)u["Id"] == id && u["AvatarUrl"] != null))
        return Results.NotFound();
    // Each avatar is a 16-pixel square coloured from a hash of the user id, the same on every
    // call, in place of a stored picture.
    return Results.Bytes(Png.Solid(16, SHA256.HashData(Encoding.UTF8.GetBytes(id))), "image/png");
});

// The intercoms, each on its own port
app.MapPost("/ajax", async (HttpContext ctx) =>
{
    var intercom = Find(ctx);
    if (intercom == null)
        return Results.NotFound();
    var commands = (await JsonNode.ParseAsync(ctx.Request.Body)).AsArray();
    return Results.Text(intercom.Ajax(commands, ctx.Request.Query["sid"]).ToJsonString(), "application/json");
});

app.MapGet("/api/{*path}", (HttpContext ctx, string path) =>
{
    var intercom = Find(ctx);
    if (intercom == null)
        return Results.NotFound();
    return Results.Text(intercom.Get(path, ctx.Request.Query).ToJsonString(), "application/json");
});

app.MapPost("/stub/events", async (HttpContext ctx) =>
{
    var intercom = Find(ctx);
    if (intercom == null)
        return Results.NotFound();
    var body = await JsonNode.ParseAsync(ctx.Request.Body);
    intercom.Raise((string)body["event"], body["params"]?.AsObject() ?? new JsonObject());
    return Results.Text(new JsonObject { ["success"] = true }.ToJsonString(), "application/json");
});

Console.WriteLine($"Site {sitePath}");
Console.WriteLine($"Access server on https://127.0.0.1:{serverPort}/ (version {site["server"]["version"]})");
foreach (var intercom in intercoms.Values)
    Console.WriteLine($"Intercom {intercom.Name} on https://127.0.0.1:{intercom.Port}/ (firmware {intercom.Firmware})");
app.Run();
