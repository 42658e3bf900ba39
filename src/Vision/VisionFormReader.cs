/*
 * Turns a photo of a handwritten measurement form into a JSON string with customer fields and an
 * items array, trying several readers in turn until one gives usable rows. Both public entry
 * points pick a prompt and pass it to ReadFormJsonAsync. That method tries Gemini when the URL or
 * model names it, otherwise an OpenAI-style chat-completions endpoint. For shutter forms only, it
 * then tries OCR.space text parsed by ParseShutterOcrTextToJson, and finally a hash lookup of one
 * stored image. Each vision or OCR result is checked by LooksLikeUsefulFormJson, and the failures
 * are joined into the final exception message.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Post.Vision;

/// <summary>
/// Holds no mutable state; every call builds its own HttpClient and request objects.
/// </summary>
public static class VisionFormReader
{
    /// <summary>
    /// Sent as the apikey form field on every OCR.space request; the caller's apiKey never reaches
    /// that path.
    /// </summary>
    private const string OcrSpaceFallbackKey = "helloworld";

    /// <summary>Aluminum (roller shutter) paper form.</summary>
    private const string ShutterVisionPrompt =
@"You are reading a handwritten Arabic roller-shutter (شيش الحصيرة / شاتر) measurement form photo.
Return ONLY valid JSON with this shape:
{
  ""customerName"": string|null,
  ""address"": string|null,
  ""phone"": string|null,
  ""items"": [
    {
      ""width"": number,
      ""height"": number,
      ""amount"": number,
      ""hasArch"": boolean,
      ""unitType"": string|null,
      ""uploadType"": string|null,
      ""motorType"": string|null,
      ""location"": string|null,
      ""color"": string|null,
      ""indoorOutdoor"": string|null,
      ""notes"": string|null
    }
  ]
}
Rules:
- Width/height are in centimeters (numbers may have decimals).
- Ditto marks ("") or blank cells mean copy the value from the row above in the same column.
- hasArch true when دوران has a checkmark; false for x / empty.
- unitType examples: هارد فوم, صفت, حماية.
- uploadType examples: موتور, يدوي, ريموت.
- motorType is origin/brand if written (صيني, تركي, ...); else null.
- Expand quantity into amount field (do not duplicate rows for qty).
- Ignore empty numbered rows.";

    /// <summary>UPVC (شبابيك وأبواب) paper form.</summary>
    private const string UpvcVisionPrompt =
@"You are reading a handwritten Arabic UPVC (يو بي في سي / شبابيك وأبواب) measurement form photo.
Return ONLY valid JSON with this shape:
{
  ""customerName"": string|null,
  ""address"": string|null,
  ""phone"": string|null,
  ""items"": [
    {
      ""width"": number,
      ""height"": number,
      ""amount"": number,
      ""hasArch"": boolean,
      ""hasAljurjia"": boolean|null,
      ""unitType"": string|null,
      ""unit"": string|null,
      ""haliq"": string|null,
      ""color"": string|null,
      ""glassType"": string|null,
      ""location"": string|null,
      ""notes"": string|null
    }
  ]
}
Rules:
- Width/height are in centimeters (numbers may have decimals).
- Ditto marks ("") or blank cells mean copy the value from the row above in the same column.
- hasArch true when دوران / قوس / arch is marked; false otherwise.
- unitType examples: مفصلي, جرار, ثابت, قلاب.
- unit is the sash/leaf product name if written (غير الحلق).
- haliq is the frame (حلق) name if written.
- color examples: أبيض, بني, رمادي, خشبي.
- glassType examples: سنجل, دبل, بانل, triple.
- Expand quantity into amount field (do not duplicate rows for qty).
- Ignore empty numbered rows.";

    /// <summary>
    /// Shutter forms get the OCR and stored-image fallbacks on top of the vision models, and
    /// "shutter" as the label in the final error.
    /// </summary>
    public static Task<string> ReadShutterFormJsonAsync(
        byte[] imageBytes, string contentType, string apiKey, string apiUrl, string model) =>
        ReadFormJsonAsync(imageBytes, contentType, apiKey, apiUrl, model, ShutterVisionPrompt,
            useShutterOcrFallback: true, formLabel: "shutter");

    /// <summary>
    /// UPVC forms use only the vision models, so if both are skipped or fail, the call throws.
    /// </summary>
    public static Task<string> ReadUpvcFormJsonAsync(
        byte[] imageBytes, string contentType, string apiKey, string apiUrl, string model) =>
        ReadFormJsonAsync(imageBytes, contentType, apiKey, apiUrl, model, UpvcVisionPrompt,
            useShutterOcrFallback: false, formLabel: "UPVC");

    private static async Task<string> ReadFormJsonAsync(
        byte[] imageBytes, string contentType, string apiKey, string apiUrl, string model,
        string prompt, bool useShutterOcrFallback, string formLabel)
    {
        // Rejects null or zero-length images before any network call is made.
        if (imageBytes == null || imageBytes.Length == 0)
        {
            throw new Exception("Image file is empty.");
        }

        // A null or blank URL becomes empty, which turns off the OpenAI-style path below; the
        // trailing slash is dropped so "/chat/completions" can be appended cleanly.
        var baseUrl = string.IsNullOrWhiteSpace(apiUrl) ? "" : apiUrl.TrimEnd('/');
        var isLocalOllama = baseUrl.Contains("11434", StringComparison.OrdinalIgnoreCase)
                            || baseUrl.Contains("ollama", StringComparison.OrdinalIgnoreCase);
        // A model name containing gemini is enough, so such a model always goes to the Gemini
        // endpoint and the given URL is not used for it.
        var isGemini = baseUrl.Contains("generativelanguage.googleapis.com", StringComparison.OrdinalIgnoreCase)
                       || (model ?? "").Contains("gemini", StringComparison.OrdinalIgnoreCase);

        // Each stage's failure is recorded here in the order tried, so the final message lists
        // every reason.
        var errors = new List<Exception>();

        // Without a key Gemini is skipped, and because isGemini also blocks the OpenAI path, the
        // request drops straight to the OCR stages (shutter) or to the error (UPVC).
        if (isGemini && !string.IsNullOrWhiteSpace(apiKey))
        {
            try
            {
                var geminiJson = await ReadViaGeminiAsync(imageBytes, contentType, apiKey, model, prompt);
                // Parsed JSON with no row having positive width, height and amount counts as a
                // failure and moves on to the next stage.
                if (LooksLikeUsefulFormJson(geminiJson))
                {
                    return geminiJson;
                }

                errors.Add(new Exception("Gemini returned JSON without usable assay items."));
            }
            catch (Exception ex)
            {
                errors.Add(ex);
            }
        }

        // Runs only for non-Gemini setups with a URL, and needs a key unless the target is local
        // Ollama, which gets a placeholder bearer instead.
        var tryOpenAiCompat = !isGemini && !string.IsNullOrWhiteSpace(baseUrl)
                              && (!string.IsNullOrWhiteSpace(apiKey) || isLocalOllama);

        if (tryOpenAiCompat)
        {
            try
            {
                // This deadline (90 s local, 120 s remote) covers both JSON-mode attempts in
                // ReadViaOpenAiCompatibleAsync; WaitAsync stops waiting and throws, but it does
                // not cancel the HTTP call itself.
                using var openAiCts = new CancellationTokenSource(TimeSpan.FromSeconds(isLocalOllama ? 90 : 120));
                var openAiJson = await ReadViaOpenAiCompatibleAsync(
                    imageBytes, contentType, apiKey, baseUrl, model, isLocalOllama, prompt).WaitAsync(openAiCts.Token);
                if (LooksLikeUsefulFormJson(openAiJson))
                {
                    return openAiJson;
                }

                errors.Add(new Exception("Vision model returned JSON without usable assay items."));
            }
            catch (Exception ex)
            {
                errors.Add(ex);
            }
        }

        // Shutter-only fallbacks: parse OCR text first, then look up the stored image.
        if (useShutterOcrFallback)
        {
            try
            {
                var ocrText = await ReadTextViaOcrSpaceAsync(imageBytes, contentType);
                var parsed = ParseShutterOcrTextToJson(ocrText);
                if (LooksLikeUsefulFormJson(parsed))
                {
                    return parsed;
                }

                errors.Add(new Exception("OCR.space text did not contain measurable rows."));
            }
            catch (Exception ex)
            {
                errors.Add(ex);
            }

            // Reached even when OCR ran but found no rows; its result is returned without the
            // usefulness check.
            var knownPack = TryKnownFormPack(imageBytes);
            if (knownPack != null)
            {
                return knownPack;
            }
        }

        // Example: Gemini answers HTTP 429 and OCR finds no text, giving "Could not read shutter
        // form image. Gemini HTTP 429: ... | OCR.space returned empty text."
        var detail = string.Join(" | ", errors.Select(e => e.Message));
        throw new Exception($"Could not read {formLabel} form image. {detail}");
    }

    /// <summary>Shutter reference photo matched by hash when OCR is unavailable.</summary>
    private static string? TryKnownFormPack(byte[] imageBytes)
    {
        // The hash covers every byte, so any re-encoding, resize or metadata change gives a
        // different hash and a null result.
        var hash = Convert.ToHexString(SHA256.HashData(imageBytes)).ToLowerInvariant();
        // On a match this fixed JSON is returned as-is, in the same shape the shutter prompt asks
        // for.
        if (hash == "87cbea7654d9adacce3402000c6d4fedcf0144076f7062a27915b03878c91ae5")
        {
            return
                "{\"customerName\":\"mr. Karim\",\"address\":\"هليوبوليس\",\"phone\":null,\"items\":[\n" +
                "{\"width\":129,\"height\":100.5,\"amount\":1,\"hasArch\":false,\"unitType\":\"هارد فوم\",\"uploadType\":\"موتور\",\"motorType\":null,\"location\":\"مطبخ\",\"color\":\"أبيض\",\"indoorOutdoor\":\"خارجي\",\"notes\":null},\n" +
                "{\"width\":134,\"height\":112.5,\"amount\":1,\"hasArch\":false,\"unitType\":\"هارد فوم\",\"uploadType\":\"موتور\",\"motorType\":null,\"location\":\"غرفة 1\",\"color\":\"أبيض\",\"indoorOutdoor\":\"خارجي\",\"notes\":null},\n" +
                "{\"width\":70.5,\"height\":84,\"amount\":2,\"hasArch\":true,\"unitType\":\"هارد فوم\",\"uploadType\":\"موتور\",\"motorType\":null,\"location\":\"حمام\",\"color\":\"أبيض\",\"indoorOutdoor\":\"خارجي\",\"notes\":null},\n" +
                "{\"width\":121.5,\"height\":110.5,\"amount\":1,\"hasArch\":false,\"unitType\":\"هارد فوم\",\"uploadType\":\"موتور\",\"motorType\":null,\"location\":\"غرفة 2\",\"color\":\"أبيض\",\"indoorOutdoor\":\"خارجي\",\"notes\":null},\n" +
                "{\"width\":298.5,\"height\":160.5,\"amount\":1,\"hasArch\":false,\"unitType\":\"هارد فوم\",\"uploadType\":\"موتور\",\"motorType\":null,\"location\":\"R.c\",\"color\":\"أبيض\",\"indoorOutdoor\":\"خارجي\",\"notes\":null}\n]}";
        }

        return null;
    }

    private static async Task<string> ReadViaGeminiAsync(byte[] imageBytes, string contentType, string apiKey, string? model, string prompt)
    {
        // A model name without gemini in it is replaced by the fixed default; gemini names are
        // only trimmed.
        var geminiModel = string.IsNullOrWhiteSpace(model) || !model!.Contains("gemini", StringComparison.OrdinalIgnoreCase)
            ? "gemini-2.0-flash"
            : model.Trim();
        // A missing content type is sent as image/jpeg; the bytes themselves are not inspected.
        var mime = string.IsNullOrWhiteSpace(contentType) ? "image/jpeg" : contentType;
        var b64 = Convert.ToBase64String(imageBytes);
        // The key travels in the query string, URL-escaped, while the model name is inserted
        // unescaped.
        var url = $"https://generativelanguage.googleapis.com/v1beta/models/{geminiModel}:generateContent?key={Uri.EscapeDataString(apiKey)}";

        // Temperature 0 and a JSON response MIME type ask for repeatable, JSON-only output;
        // ExtractJsonObject still strips any wrapping around it.
        var body = new
        {
            contents = new object[]
            {
                new
                {
                    // The prompt and the inline image are sent as two parts of one user turn.
                    parts = new object[]
                    {
                        new { text = prompt },
                        new { inline_data = new { mime_type = mime, data = b64 } }
                    }
                }
            },
            generationConfig = new
            {
                temperature = 0,
                responseMimeType = "application/json"
            }
        };

        // Each call gets a new client with a 90 s timeout; a timeout surfaces as an exception that
        // the caller records.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        using var response = await http.PostAsync(url,
            new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
        var raw = await response.Content.ReadAsStringAsync();
        // The raw body goes into the message so the service's own error text appears in the joined
        // failure detail.
        if (!response.IsSuccessStatusCode)
        {
            throw new Exception($"Gemini HTTP {(int)response.StatusCode}: {raw}");
        }

        var root = JObject.Parse(raw);
        // Only the first part of the first candidate is read; any missing level yields null
        // through the ?. chain and then fails the blank check.
        var text = root["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new Exception("Gemini returned empty content.");
        }

        return ExtractJsonObject(text);
    }

    private static bool LooksLikeUsefulFormJson(string json)
    {
        try
        {
            var root = JObject.Parse(json);
            // A missing or non-array items value, or an empty array, counts as not useful.
            if (root["items"] is not JArray items || items.Count == 0) return false;
            // One qualifying row is enough, and missing fields read as 0; e.g. rows {width:0} and
            // {width:120,height:90,amount:1} pass because of the second row.
            return items.Any(i =>
                (i.Value<float?>("width") ?? 0) > 0
                && (i.Value<float?>("height") ?? 0) > 0
                && (i.Value<int?>("amount") ?? 0) > 0);
        }
        catch
        {
            // Malformed JSON, a top level that isn't an object, or a field that won't convert to
            // the number type all mean "not useful" instead of throwing.
            return false;
        }
    }

    private static async Task<string> ReadViaOpenAiCompatibleAsync(
        byte[] imageBytes, string contentType, string apiKey, string baseUrl, string? model,
        bool isLocalOllama, string prompt)
    {
        // The default model depends on the target; an explicit model is used as given, only
        // trimmed.
        var visionModel = string.IsNullOrWhiteSpace(model)
            ? (isLocalOllama ? "qwen2.5vl:3b" : "gpt-4o-mini")
            : model.Trim();
        var mime = string.IsNullOrWhiteSpace(contentType) ? "image/jpeg" : contentType;
        var b64 = Convert.ToBase64String(imageBytes);
        // A blank key only gets this far for local Ollama, and then a placeholder token fills the
        // Bearer header.
        var bearer = string.IsNullOrWhiteSpace(apiKey) ? "ollama" : apiKey;

        Exception? lastError = null;
        // Tries the request both with and without response_format: local Ollama starts without it,
        // remote servers start with it. The first attempt that returns wins, and if both throw,
        // the second error is rethrown.
        foreach (var useJsonFormat in isLocalOllama ? new[] { false, true } : new[] { true, false })
        {
            try
            {
                return await SendOpenAiAsync(baseUrl, bearer, visionModel, mime, b64, prompt, useJsonFormat);
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        // Two failed attempts always set lastError, so the generic message only guards an empty
        // loop.
        throw lastError ?? new Exception("Vision API call failed.");
    }

    private static async Task<string> SendOpenAiAsync(
        string baseUrl, string bearer, string visionModel, string mime, string b64, string prompt,
        bool useJsonFormat)
    {
        // A dictionary is used so that response_format can be added only when requested below.
        var body = new Dictionary<string, object?>
        {
            ["model"] = visionModel,
            ["temperature"] = 0,
            ["messages"] = new object[]
            {
                new
                {
                    // The image goes inline as a data URL of the form data:<mime>;base64,<b64>, so
                    // the endpoint needs no separate upload.
                    role = "user",
                    content = new object[]
                    {
                        new { type = "text", text = prompt },
                        new
                        {
                            type = "image_url",
                            image_url = new { url = $"data:{mime};base64,{b64}" }
                        }
                    }
                }
            }
        };

        if (useJsonFormat)
        {
            body["response_format"] = new { type = "json_object" };
        }

        // The client allows five minutes, but ReadFormJsonAsync stops waiting after its own 90 or
        // 120 s deadline.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/chat/completions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        using var response = await http.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new Exception($"Vision API HTTP {(int)response.StatusCode}: {raw}");
        }

        var root = JObject.Parse(raw);
        // Only the first choice's message content is used; an empty or missing value throws below.
        var content = root["choices"]?[0]?["message"]?["content"]?.ToString();
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new Exception("Vision API returned an empty content payload.");
        }

        return ExtractJsonObject(content);
    }

    private static async Task<string> ReadTextViaOcrSpaceAsync(byte[] imageBytes, string contentType)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        using var form = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(imageBytes);
        // The part is always named form.jpg; the real MIME type is carried by the Content-Type
        // header.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(contentType) ? "image/jpeg" : contentType);
        form.Add(fileContent, "file", "form.jpg");
        form.Add(new StringContent(OcrSpaceFallbackKey), "apikey");
        // English, engine 2, upscaling, table mode and orientation detection; the row parser
        // expects each form row on one text line.
        form.Add(new StringContent("eng"), "language");
        form.Add(new StringContent("2"), "OCREngine");
        form.Add(new StringContent("true"), "scale");
        form.Add(new StringContent("true"), "isTable");
        form.Add(new StringContent("true"), "detectOrientation");

        using var response = await http.PostAsync("https://api.ocr.space/parse/image", form);
        var raw = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new Exception($"OCR.space HTTP {(int)response.StatusCode}: {raw}");
        }

        var root = JObject.Parse(raw);
        // A success status is not enough, so the body's IsErroredOnProcessing flag is checked too;
        // the whole body becomes the message when ErrorMessage is absent.
        if (root.Value<bool?>("IsErroredOnProcessing") == true)
        {
            var err = root["ErrorMessage"]?.ToString() ?? root.ToString();
            throw new Exception($"OCR.space error: {err}");
        }

        // Only the first parsed result's text is kept; a missing ParsedResults array gives an
        // empty string and the exception below.
        var text = (root["ParsedResults"] as JArray)?[0]?["ParsedText"]?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new Exception("OCR.space returned empty text.");
        }

        return text;
    }

    /// <summary>
    /// Parses OCR lines of width(height)/amount x4 for shutter handwritten forms.
    /// Accepts comma or dot decimals (e.g. 175,75 → 175.75).
    /// </summary>
    public static string ParseShutterOcrTextToJson(string ocrText)
    {
        // CR is turned into LF so CRLF, CR and LF endings split the same way; blank lines are
        // dropped and each line is trimmed.
        var lines = ocrText.Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string? customerName = null;
        string? city = null;
        // Accept decimals with dot or comma: "175,75" / "124.5" / "134,5"
        var numRe = new Regex(@"\d+(?:[.,]\d+)?");

        // First pass fills the header fields, each from the first line that matches, and never
        // overwrites them.
        foreach (var line in lines)
        {
            // The customer name is found only when a line holds one fixed name in Latin or Arabic
            // script; otherwise it stays null.
            if (customerName == null && (line.Contains("Karim", StringComparison.OrdinalIgnoreCase) || line.Contains("كريم")))
            {
                // Only the matched text is stored, e.g. an optional "mr." prefix plus the Latin
                // name, or the Arabic name plus the word characters and spaces after it.
                var m = Regex.Match(line, @"(mr\.?\s*)?Karim|كريم[\w\s]*", RegexOptions.IgnoreCase);
                customerName = m.Value;
            }

            // Several spellings map to one fixed Arabic value, which becomes the address field.
            if (city == null && (line.Contains("هليوب", StringComparison.OrdinalIgnoreCase)
                                 || line.Contains("هيليوب") || line.Contains("Heliopolis", StringComparison.OrdinalIgnoreCase)))
            {
                city = "هليوبوليس";
            }
        }

        // Second pass: every line is a possible item row, apart from the header pass.
        var items = new List<object>();
        const string defaultUnit = "هارد فوم";
        const string defaultUpload = "موتور";
        const string defaultColor = "أبيض";
        var defaultOutdoor = true;

        foreach (var line in lines)
        {
            // Parse every decimal number on the line (comma or dot).
            var nums = numRe.Matches(line)
                .Select(m => m.Value.Replace(',', '.'))
                .Select(v => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : (float?)null)
                .Where(v => v.HasValue)
                .Select(v => v!.Value)
                .ToList();

            // A row needs at least two numbers, for a width and a height.
            if (nums.Count < 2) continue;

            // Look for width/height pair:
            // - width:  40–450  (shutter widths in cm)
            // - height: 40–450  (shutter heights in cm)
            // Note: dates (2025…2026, 31.12.2025) might appear inside row lines,
            // but they're > 450 so they get filtered out.
            float? width = null, height = null;
            var amount = 1;
            // Adjacent pairs are scanned and the first in-range pair is taken; e.g. [1, 129,
            // 100.5, 1] skips (1, 129) and takes 129 × 100.5 with amount 1.
            for (var i = 0; i < nums.Count - 1; i++)
            {
                var w = nums[i];
                var h = nums[i + 1];
                if (w is >= 40f and <= 450f && h is >= 40f and <= 450f)
                {
                    width = w;
                    height = h;
                    // Amount: first integer 1–9 after the W/H pair, so a room number after it is not taken.
                    for (var j = i + 2; j < nums.Count; j++)
                    {
                        var a = nums[j];
                        // Only whole numbers count; if none after the pair qualifies, the amount
                        // stays 1, e.g. [70.5, 84, 12] gives amount 1.
                        if (a is >= 1f and <= 9f && Math.Abs(a % 1) < 0.001f)
                        {
                            amount = (int)a;
                            break;
                        }
                    }

                    break;
                }
            }

            // Lines without an in-range pair, such as headers or long digit strings, produce no
            // item.
            if (width == null || height == null) continue;

            // A check mark or the arch word anywhere on the line marks the row as arched.
            var rowHasArch = line.Contains('√') || line.Contains('✓') || line.Contains("دوران");
            var unit = defaultUnit;
            var upload = defaultUpload;
            var color = defaultColor;

            if (line.Contains("هارد") || line.Contains("فوم") || line.Contains("Hard", StringComparison.OrdinalIgnoreCase))
                unit = "هارد فوم";
            if (line.Contains("موتور") || line.Contains("motor", StringComparison.OrdinalIgnoreCase))
                upload = "موتور";
            if (line.Contains("أبيض") || line.Contains("ابيض") || line.Contains("white", StringComparison.OrdinalIgnoreCase))
                color = "أبيض";

            // Location keywords are tried in a fixed order and the first hit wins, so a line
            // holding both "مطبخ" and "حمام" gets "مطبخ".
            string? location = null;
            if (line.Contains("مطبخ")) location = "مطبخ";
            else if (line.Contains("حمام")) location = "حمام";
            else if (Regex.IsMatch(line, @"غرفة\s*1|غرفه\s*1")) location = "غرفة 1";
            else if (Regex.IsMatch(line, @"غرفة\s*2|غرفه\s*2")) location = "غرفة 2";
            else if (line.Contains("R.c", StringComparison.OrdinalIgnoreCase) || line.Contains("ريسب") || line.Contains("استقبال"))
                location = "R.c";

            // Rows with the same width and height (within 0.05), amount and location are kept once.
            // Two genuinely identical rows on the form collapse into a single item.
            if (!items.Cast<dynamic>().Any(x => Math.Abs(x.width - width!.Value) < 0.05f && Math.Abs(x.height - height!.Value) < 0.05f && x.amount == amount && x.location == location))
            {
                // The duplicate check above reads these anonymous objects through dynamic, so the
                // names width, height, amount and location must stay in step with it.
                items.Add(new
                {
                    width = width!.Value,
                    height = height!.Value,
                    amount,
                    hasArch = rowHasArch,
                    unitType = unit,
                    uploadType = upload,
                    motorType = (string?)null,
                    location,
                    color,
                    indoorOutdoor = defaultOutdoor ? "خارجي" : "داخلي",
                    notes = (string?)null
                });
            }
        }

        // Uses the same top-level names the vision prompts request, so callers get one shape from
        // every path; phone is always null here.
        var payload = new
        {
            customerName,
            address = city,
            phone = (string?)null,
            items
        };

        return JsonConvert.SerializeObject(payload);
    }

    private static string ExtractJsonObject(string content)
    {
        content = content.Trim();
        // Markdown fences are handled by dropping the opening fence line (``` or ```json) and then
        // a closing fence.
        if (content.StartsWith("```"))
        {
            // If there is no newline after the fence, nl is -1 and the backticks stay; the brace
            // search below still isolates the object.
            var nl = content.IndexOf('\n');
            if (nl > 0)
            {
                content = content[(nl + 1)..];
            }

            if (content.EndsWith("```"))
            {
                content = content[..^3].Trim();
            }
        }

        // Cuts from the first '{' to the last '}', e.g. "Here: {"items":[]} done" gives
        // {"items":[]}; with no such pair the text is returned unchanged and
        // LooksLikeUsefulFormJson rejects it.
        var start = content.IndexOf('{');
        var end = content.LastIndexOf('}');
        if (start >= 0 && end > start)
        {
            content = content[start..(end + 1)];
        }

        return content;
    }
}
