// Stand-ins of the messaging gateways that Post sends through (sys-all, SMM Control, SMS Egypt,
// WhatsApp Cloud API, Bee): each checks what its caller must send, answers a missing or bad field
// with 401 or 400 and a JSON error naming it, and keeps each accepted message in an in-memory
// outbox, answered with a new id and what it took.
using System.Text.Json;
using System.Text.Json.Nodes;

static class Gateways
{
    private static readonly List<object> Outbox = [];

    public static void MapGateways(this WebApplication app)
    {
        app.MapPost("/api/Sender/SendWithFile", async (HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(request.Query["apikey"])) return Refuse(401, "apikey");
            var data = (await ReadJsonAsync(request))?["data"];
            if (data == null) return Refuse(400, "data");
            var (number, message, fileName, file) = (Text(data["Number"]), Text(data["Message"]), Text(data["FileName"]), Text(data["Base64File"]));
            if (number == null) return Refuse(400, "Number");
            if (message == null) return Refuse(400, "Message");
            if (file == null && fileName == null) return Accept(number, "text", message);
            var bytes = Decode(file);
            if (bytes == null) return Refuse(400, "Base64File");
            return fileName == null ? Refuse(400, "FileName") : Accept(number, "file", message, null, fileName, bytes.Length);
        }).RequireHost("www.sys-all.com");

        app.MapGet("/api/send", (HttpRequest request) =>
        {
            string Query(string key) => string.IsNullOrEmpty(request.Query[key]) ? null : request.Query[key].ToString();
            if (Query("instance_id") == null) return Refuse(401, "instance_id");
            if (Query("access_token") == null) return Refuse(401, "access_token");
            return Check(Query("number"), "number", Query("type"), "type", Query("message"), "message", Query("media_url"), "media_url");
        }).RequireHost("app.smmcontrol.com");

        app.MapPost("/sms/api/json/", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            if (Text(body?["Username"]) == null || Text(body["Password"]) == null) return Refuse(401, "Username/Password");
            if (Text(body["SenderName"]) == null) return Refuse(400, "SenderName");
            return Check(Text(body["Tokens"]), "Tokens", "text", "type", Text(body["Message"]), "Message", null, null);
        }).RequireHost("smssmartegypt.com");

        app.MapPost("/v16.0/{phoneNumberId}/messages", async (HttpRequest request) =>
        {
            if (Bearer(request) == null) return Refuse(401, "Authorization");
            var body = await ReadJsonAsync(request);
            return Check(Text(body?["number"]), "number", Text(body?["messageType"]), "messageType", Text(body?["body"]?["body"]), "body.body",
                Text(body?["body"]?["mediaUrl"]), "body.mediaUrl", Text(body?["body"]?["fileName"]));
        }).RequireHost("graph.facebook.com");

        app.MapPost("/api/v1/send", async (HttpRequest request) =>
        {
            if (Bearer(request) == null) return Refuse(401, "Authorization");
            var body = await ReadJsonAsync(request);
            return Check(Text(body?["to"]), "to", Text(body?["type"]), "type", Text(body?["text"]), "text", Text(body?["mediaUrl"]), "mediaUrl");
        }).RequireHost("*:4000");
    }

    // A text message needs its text, a media or document message its media URL.
    private static IResult Check(string number, string numberField, string type, string typeField,
        string text, string textField, string mediaUrl, string mediaUrlField, string fileName = null)
    {
        if (number == null) return Refuse(400, numberField);
        return type switch
        {
            "text" when text == null => Refuse(400, textField),
            "media" or "document" when mediaUrl == null => Refuse(400, mediaUrlField),
            "text" or "media" or "document" => Accept(number, type, text, mediaUrl, fileName),
            _ => Refuse(400, typeField)
        };
    }

    /// <summary>
    /// Every gateway here answers with this flat record of the message, while the WhatsApp Cloud
    /// API answers a send with messaging_product, contacts and a messages array holding the message
    /// id.
    /// </summary>
    private static IResult Accept(string number, string type, string text, string mediaUrl = null, string fileName = null, int? bytes = null)
    {
        var message = new { id = Guid.NewGuid().ToString("N"), number, type, text, mediaUrl, fileName, bytes };
        lock (Outbox)
        {
            Outbox.Add(message);
        }

        return Results.Json(message);
    }

    internal static IResult Refuse(int status, string field) =>
        Results.Json(new { error = $"{field} is missing or not valid." }, statusCode: status);

    internal static async Task<JsonObject> ReadJsonAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static string Text(JsonNode node) =>
        node is JsonValue value && value.TryGetValue(out string text) && text.Length > 0 ? text : null;

    private static string Bearer(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        return authorization.StartsWith("Bearer ") && authorization.Length > 7 ? authorization[7..] : null;
    }

    private static byte[] Decode(string base64)
    {
        try
        {
            return base64 == null ? null : Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
