using Newtonsoft.Json.Linq;
using Post.Vision;

namespace Post.Tests;

// These read through the stand-ins of stubs/StandIns, so they run under stubs/run; the vision
// models' stand-ins answer with stubs/vision-reply.txt.
public class VisionFormReaderTests
{
    /// <summary>
    /// The image is read once from the working folder when the class is first used; if the file is
    /// missing, every test here fails.
    /// </summary>
    private static readonly byte[] Image = File.ReadAllBytes("shutter-form.png");

    private static float[] Widths(string json) =>
        JObject.Parse(json)["items"]!.Select(item => item.Value<float>("width")).ToArray();

    [Fact]
    public async Task ReadsAShutterFormThroughOcrSpaceAndTheParser()
    {
        var form = JObject.Parse(await VisionFormReader.ReadShutterFormJsonAsync(Image, "image/png", null, null, null));

        Assert.Equal("mr. Karim", form.Value<string>("customerName"));
        Assert.Equal("هليوبوليس", form.Value<string>("address"));
        Assert.Equal(new[] { "129:100.5:1", "134:112.5:2", "70.5:84:1" },
            form["items"]!.Select(item => $"{item["width"]}:{item["height"]}:{item["amount"]}"));
    }

    [Fact]
    public async Task ReadsAShutterFormThroughGemini()
    {
        var json = await VisionFormReader.ReadShutterFormJsonAsync(Image, "image/png", "key", null, "gemini-2.0-flash");

        // The widths 120 and 90 come from the reply file, not from the image.
        Assert.Equal(new[] { 120f, 90f }, Widths(json));
    }

    [Fact]
    public async Task ReadsAUpvcFormThroughAnOpenAiCompatibleEndpointAndOllama()
    {
        var openAi = await VisionFormReader.ReadUpvcFormJsonAsync(Image, "image/png", "key", "http://127.0.0.1:4000/v1", "gpt-4o-mini");
        // Ollama is called with neither key nor model, and the trailing slash in its URL must
        // still reach the chat path.
        var ollama = await VisionFormReader.ReadUpvcFormJsonAsync(Image, "image/png", null, "http://127.0.0.1:11434/v1/", null);

        Assert.Equal(new[] { 120f, 90f }, Widths(openAi));
        Assert.Equal(new[] { 120f, 90f }, Widths(ollama));
    }

    [Fact]
    public async Task AUpvcFormWithNoKeyAndNoUrlCannotBeRead()
    {
        var error = await Assert.ThrowsAsync<Exception>(() => VisionFormReader.ReadUpvcFormJsonAsync(Image, "image/png", null, null, null));

        Assert.Equal("Could not read UPVC form image.", error.Message.Trim());
    }
}
