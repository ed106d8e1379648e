// Stand-in for the DRANEBEX update server, which cannot be had here. HTTPS on localhost only; all
// state lives in a data folder (see the README):
//   basic-auth.txt                      "user:pass"; when present, /api/register/ requires it
//   installationscodes/<code>           an unused code; registration renames it to <code>.verwendet
//   tokens/<token>.json                 issued API tokens with the PC's MachineGuid and customer ID
//   netzlaufwerke/<MachineGuid>.json    drive configuration of a PC, served as it is
//   uploads/<file>                      files received through /api/telemetry/submit/
//   downloads/katalog.json, downloads/dateien/<Kennung>   program catalogue and its files
//   downloads/spiegel.txt               address of a download mirror, e.g. https://spiegel.localhost:8443;
//                                       downloads asked of another host are redirected there
//   releases/<id>/paket.zip [sha256]    NORREFEN releases; the IDs sorted descending are newest first
//   updater/ZalneTor.exe, updater/version.txt             the ZalneTor build on offer
//   onlineaktionen/<MachineGuid>.json   pending actions [{"id":7,"modus":"nur-update"}]; reported
//                                       ones move to <MachineGuid>.erledigt.json
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
int port = int.Parse(builder.Configuration["port"] ?? "8443");
string daten = Path.GetFullPath(builder.Configuration["daten"] ?? "daten");
var zertifikat = X509Certificate2.CreateFromPemFile(builder.Configuration["zertifikat"]!, builder.Configuration["schluessel"]);
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, l => l.UseHttps(zertifikat)));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

string Pfad(params string[] teile) => Path.Combine([daten, .. teile]);

string Sha256(string datei)
{
    using var lesen = File.OpenRead(datei);
    return Convert.ToHexString(SHA256.HashData(lesen)).ToLowerInvariant();
}

// The token must have been issued here; MachineGuid and customer ID, where the client sends them,
// must be those it was issued for.
(JsonObject? pc, IResult? fehler) PruefeToken(HttpRequest req, string? guid = null, string? kunde = null)
{
    string token = req.Headers["X-Api-Token"].ToString();
    string datei = Pfad("tokens", token + ".json");
    if (token.Length != 64 || !token.All(Uri.IsHexDigit) || !File.Exists(datei)) return (null, Results.Unauthorized());
    var pc = JsonNode.Parse(File.ReadAllText(datei))!.AsObject();
    guid ??= req.Headers["X-MachineGuid"].ToString();
    kunde ??= req.Headers["X-CustomerId"].ToString();
    if (guid != "" && !string.Equals(guid, (string?)pc["machineGuid"], StringComparison.OrdinalIgnoreCase)
        || kunde != "" && kunde != (string?)pc["customerId"])
        return (pc, Results.StatusCode(403));
    return (pc, null);
}

IResult Datei(string pfad, string art) => File.Exists(pfad) ? Results.File(pfad, art) : Results.NotFound();

app.MapPost("/api/register/", async (HttpRequest req) =>
{
    string basic = Pfad("basic-auth.txt");
    if (File.Exists(basic) && req.Headers.Authorization.ToString()
        != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(File.ReadAllText(basic).Trim())))
        return Results.Unauthorized();
    var anfrage = (await JsonNode.ParseAsync(req.Body))!.AsObject();
    string code = (string?)anfrage["installationscode"] ?? "";
    string codeDatei = Pfad("installationscodes", code);
    if (code.Length == 0 || code.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return Results.BadRequest();
    if (File.Exists(codeDatei + ".verwendet")) return Results.Conflict();
    if (!File.Exists(codeDatei)) return Results.BadRequest();
    File.Move(codeDatei, codeDatei + ".verwendet");
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    Directory.CreateDirectory(Pfad("tokens"));
    File.WriteAllText(Pfad("tokens", token + ".json"), new JsonObject
    {
        ["machineGuid"] = (string?)anfrage["machineGuid"],
        ["customerId"] = (string?)anfrage["customerId"],
        ["computerName"] = (string?)anfrage["computerName"]
    }.ToJsonString());
    return Results.Json(new { apiToken = token });
});

app.MapPost("/api/zuordnung/", (HttpRequest req) =>
{
    var (pc, fehler) = PruefeToken(req, "", "");
    if (pc == null) return fehler!;
    bool passt = PruefeToken(req).fehler == null;
    return Results.Json(new { zuordnung = passt ? "bestaetigt" : "abweichend" });
});

app.MapGet("/api/netzlaufwerke/", (HttpRequest req) =>
{
    var (pc, fehler) = PruefeToken(req);
    return fehler ?? Datei(Pfad("netzlaufwerke", pc!["machineGuid"] + ".json"), "application/json");
});

app.MapPost("/api/telemetry/submit/", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    var (_, fehler) = PruefeToken(req, form["machineGuid"].ToString(), form["customerId"].ToString());
    if (fehler != null) return fehler;
    var datei = form.Files["file"];
    if (datei == null) return Results.BadRequest();
    Directory.CreateDirectory(Pfad("uploads"));
    using (var ziel = File.Create(Pfad("uploads", Path.GetFileName(datei.FileName))))
        await datei.CopyToAsync(ziel);
    return Results.Ok();
});

app.MapGet("/api/downloads/", (HttpRequest req, string anwendung, string? datei) =>
{
    var (_, fehler) = PruefeToken(req);
    if (fehler != null) return fehler;
    if (anwendung != "ZalneTor") return Results.NotFound();
    string spiegel = Pfad("downloads", "spiegel.txt");
    if (File.Exists(spiegel) && new Uri(File.ReadAllText(spiegel).Trim()) is var ziel && ziel.Host != req.Host.Host)
        return Results.Redirect(new Uri(ziel, req.Path + req.QueryString).AbsoluteUri);
    return datei == null
        ? Datei(Pfad("downloads", "katalog.json"), "application/json")
        : Datei(Pfad("downloads", "dateien", Path.GetFileName(datei)), "application/octet-stream");
});

app.MapGet("/api/releases/", (HttpRequest req) =>
{
    var (_, fehler) = PruefeToken(req);
    if (fehler != null) return fehler;
    string ordner = Pfad("releases");
    string[] ids = Directory.Exists(ordner) ? Directory.GetDirectories(ordner).Select(d => Path.GetFileName(d)).OrderDescending(StringComparer.Ordinal).ToArray() : [];
    return Results.Json(ids);
});

app.MapGet("/api/releases/{id}/", (HttpRequest req, string id) =>
{
    var (_, fehler) = PruefeToken(req);
    if (fehler != null) return fehler;
    string paket = Pfad("releases", Path.GetFileName(id), "paket.zip");
    string sha = Pfad("releases", Path.GetFileName(id), "sha256");
    if (!File.Exists(paket)) return Results.NotFound();
    return Results.Json(new { sha256 = File.Exists(sha) ? File.ReadAllText(sha).Trim() : Sha256(paket) });
});

app.MapGet("/api/releases/{id}/paket", (HttpRequest req, string id) =>
    PruefeToken(req).fehler ?? Datei(Pfad("releases", Path.GetFileName(id), "paket.zip"), "application/zip"));

app.MapGet("/api/updater/", (HttpRequest req) =>
{
    var (_, fehler) = PruefeToken(req);
    if (fehler != null) return fehler;
    string exe = Pfad("updater", "ZalneTor.exe");
    if (!File.Exists(exe)) return Results.NotFound();
    return Results.Json(new { version = File.ReadAllText(Pfad("updater", "version.txt")).Trim(), sha256 = Sha256(exe) });
});

app.MapGet("/api/updater/datei", (HttpRequest req) =>
    PruefeToken(req).fehler ?? Datei(Pfad("updater", "ZalneTor.exe"), "application/octet-stream"));

app.MapGet("/api/onlineaktionen/", (HttpRequest req) =>
{
    var (pc, fehler) = PruefeToken(req);
    if (fehler != null) return fehler;
    string datei = Pfad("onlineaktionen", pc!["machineGuid"] + ".json");
    return Results.Text(File.Exists(datei) ? File.ReadAllText(datei) : "[]", "application/json");
});

app.MapPost("/api/onlineaktionen/{id:int}/", async (HttpRequest req, int id) =>
{
    var (pc, fehler) = PruefeToken(req);
    if (fehler != null) return fehler;
    string datei = Pfad("onlineaktionen", pc!["machineGuid"] + ".json");
    var offen = File.Exists(datei) ? JsonNode.Parse(File.ReadAllText(datei))!.AsArray() : new JsonArray();
    var aktion = offen.FirstOrDefault(a => (int?)a?["id"] == id);
    if (aktion == null) return Results.NotFound();
    offen.Remove(aktion);
    aktion["rueckgabecode"] = (int?)(await JsonNode.ParseAsync(req.Body))?["rueckgabecode"];
    string erledigtDatei = Pfad("onlineaktionen", pc["machineGuid"] + ".erledigt.json");
    var erledigt = File.Exists(erledigtDatei) ? JsonNode.Parse(File.ReadAllText(erledigtDatei))!.AsArray() : new JsonArray();
    erledigt.Add(aktion);
    File.WriteAllText(datei, offen.ToJsonString());
    File.WriteAllText(erledigtDatei, erledigt.ToJsonString());
    return Results.Ok();
});

app.Run();
