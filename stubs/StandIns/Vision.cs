// Stand-ins of the servers that VisionFormReader reads forms through. OCR.space is replaced by
// Debian's tesseract-ocr, which reads the sent image for real. No vision model can be had here, so
// Gemini and the OpenAI-compatible (and Ollama) chat endpoint are plain stand-ins: they check that
// the request carries a key (Gemini), the prompt and the image, and answer with the text of the
// reply file, VISION_REPLY_FILE or stubs/vision-reply.txt.
using System.Diagnostics;
using System.Text.Json.Nodes;

static class Vision
{
    public static void MapVision(this WebApplication app)
    {
        // No API key is checked here, while OCR.space refuses a request that carries none.
        app.MapPost("/parse/image", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null || file.Length == 0) return OcrResult(null, "No file was sent.");
            var path = Path.GetTempFileName();
            try
            {
                await using (var stream = File.Create(path))
                {
                    await file.CopyToAsync(stream);
                }

                var language = string.IsNullOrEmpty(form["language"]) ? "eng" : form["language"].ToString();
                using var tesseract = Process.Start(new ProcessStartInfo("tesseract", [path, "stdout", "-l", language])
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                })!;
                var text = tesseract.StandardOutput.ReadToEndAsync();
                var error = await tesseract.StandardError.ReadToEndAsync();
                await tesseract.WaitForExitAsync();
                return tesseract.ExitCode == 0 ? OcrResult(await text, null) : OcrResult(null, "tesseract: " + error);
            }
            catch (Exception ex)
            {
                return OcrResult(null, "tesseract: " + ex.Message);
            }
            finally
            {
                File.Delete(path);
            }
        }).RequireHost("api.ocr.space");

        app.MapPost("/v1beta/models/{model}:generateContent", async (HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(request.Query["key"])) return Gateways.Refuse(400, "key");
            var parts = Objects(Objects((await Gateways.ReadJsonAsync(request))?["contents"]).FirstOrDefault()?["parts"]);
            if (!parts.Any(part => Gateways.Text(part["text"]) != null)) return Gateways.Refuse(400, "text");
            if (!parts.Any(part => Gateways.Text(part["inline_data"]?["data"]) != null)) return Gateways.Refuse(400, "inline_data");
            return Results.Json(new { candidates = new[] { new { content = new { parts = new[] { new { text = Reply() } } } } } });
        }).RequireHost("generativelanguage.googleapis.com");

        // No Authorization header is checked here, unlike OpenAI's own API, which answers 401
        // without a key; Ollama asks for none, as here.
        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            var content = Objects(Objects((await Gateways.ReadJsonAsync(request))?["messages"]).FirstOrDefault()?["content"]);
            if (!content.Any(part => Gateways.Text(part["text"]) != null)) return Gateways.Refuse(400, "text");
            if (!content.Any(part => Gateways.Text(part["image_url"]?["url"]) is { } url && url.StartsWith("data:") && url.Contains(";base64,")))
                return Gateways.Refuse(400, "image_url");
            return Results.Json(new { choices = new[] { new { message = new { role = "assistant", content = Reply() } } } });
        }).RequireHost("*:4000", "*:11434");
    }

    private static IResult OcrResult(string text, string error) => text != null
        ? Results.Json(new { ParsedResults = new[] { new { ParsedText = text } }, IsErroredOnProcessing = false })
        : Results.Json(new { IsErroredOnProcessing = true, ErrorMessage = error });

    private static List<JsonObject> Objects(JsonNode node) => (node as JsonArray ?? []).OfType<JsonObject>().ToList();

    private static string Reply() =>
        File.ReadAllText(Environment.GetEnvironmentVariable("VISION_REPLY_FILE") ?? "stubs/vision-reply.txt");
}
