// Stand-in for the LANVITOR Junction licence server (Licence.BaseUrl, pointed at this with
// env LANVITOR_LICENCE_URL=http://127.0.0.1:<port>): it answers the routes Licence
// (ThermReport.Core/src/Licensing/Licence.cs) and CatalogueSubmit (CatalogueSubmit.cs) call,
// POST /register, /activate, /check, /release, /catalogue, /catalogue/complete and the PUT to
// an upload_url, and refuses every one of them the way the real server refuses a key it doesn't
// know: a JSON body {"error": …, "reason": …} with the status code Licence.Apply reads. It knows
// no keys, makes none, signs nothing and never grants a licence.
//
// Usage: dotnet LicenceServer.dll [port]   (default 5731), on 127.0.0.1 only.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 5731;

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port} (refuses every key)");

while (true)
{
    var ctx = await listener.GetContextAsync();
    try { await Answer(ctx); }
    catch (Exception ex) { Console.Error.WriteLine("answer failed: " + ex.Message); }
    finally { ctx.Response.Close(); }
}

static async Task Answer(HttpListenerContext ctx)
{
    var req = ctx.Request;
    var route = req.Url!.AbsolutePath.Trim('/').ToLowerInvariant();
    // The request body is read whole (the client sends JSON) so the connection stays clean.
    string text;
    using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) text = await r.ReadToEndAsync();
    JsonObject? body = null;
    try { body = JsonNode.Parse(text) as JsonObject; } catch { }

    var (code, reply) = req.HttpMethod switch
    {
        // Registration would email a new key: this server issues none.
        "POST" when route == "register" => (403, Refusal(
            "This licence server takes no registrations: no licence key is issued here.", "closed")),
        // An unknown key: Licence.Apply forgets it when activating, holds it as revoked when checking.
        "POST" when route is "activate" or "check" or "release" => (404, Refusal(
            "Licence not found: this licence server doesn't know the key " + Key(body, "key") + ".", "not_found")),
        // The catalogue starts and completes a submission only for a known, active licence.
        "POST" when route is "catalogue" or "catalogue/complete" => (404, Refusal(
            "Licence not found: the catalogue doesn't know the key " + Key(body, "license_key") + ".", "not_found")),
        // An upload URL is only ever minted by /catalogue, which refuses, so no upload is expected.
        "PUT" => (403, Refusal("No upload was granted for this address.", "forbidden")),
        "POST" => (404, Refusal("No such route: /" + route + ".", "not_found")),
        _ => (405, Refusal("Method not allowed.", "method")),
    };

    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} /{route} -> {code}");
    var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
    ctx.Response.StatusCode = code;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    ctx.Response.ContentLength64 = bytes.Length;
    await ctx.Response.OutputStream.WriteAsync(bytes);
}

static JsonObject Refusal(string error, string reason) => new() { ["error"] = error, ["reason"] = reason };

// The key as sent (trimmed), quoted, or a plain phrase when none came.
static string Key(JsonObject? body, string name) =>
    body?[name] is JsonValue v && v.TryGetValue<string>(out var k) && k.Trim().Length > 0
        ? "\"" + k.Trim() + "\"" : "(none sent)";
