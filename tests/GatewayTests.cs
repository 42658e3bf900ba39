using System.Net;
using Newtonsoft.Json.Linq;
using Post.AllSys;
using Post.Bee;
using Post.SMMControl;
using Post.SMSEgypt;
using Post.WhatsApp;

namespace Post.Tests;

// These send to the stand-ins of stubs/StandIns, so they run under stubs/run.
public class GatewayTests
{
    private const string Number = "201001234567";

    private static async Task<JObject> Accepted(Task<HttpResponseMessage> send)
    {
        using var response = await send;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        var sent = JObject.Parse(body);
        Assert.False(string.IsNullOrEmpty(sent.Value<string>("id")));
        Assert.Equal(Number, sent.Value<string>("number"));
        return sent;
    }

    [Fact]
    public async Task AllSysSendsAFile()
    {
        var sent = await Accepted(AllSysInterceptor.SendMessage("key", Number, "Your invoice", "invoice.txt", Convert.ToBase64String("hello"u8.ToArray())));

        Assert.Equal("Your invoice", sent.Value<string>("text"));
        Assert.Equal("invoice.txt", sent.Value<string>("fileName"));
        Assert.Equal(5, sent.Value<int>("bytes"));
    }

    [Fact]
    public async Task BeeSendsTextToTheDefaultUrl()
    {
        var sent = await Accepted(BeeInterceptor.SendMessage("token", null, Number, "Hello"));

        Assert.Equal("text", sent.Value<string>("type"));
        Assert.Equal("Hello", sent.Value<string>("text"));
    }

    [Fact]
    public async Task BeeSendsADocumentToAnApiUrlEndingInApiV1()
    {
        var sent = await Accepted(BeeInterceptor.SendDocument("token", "http://127.0.0.1:4000/api/v1", Number, "Invoice", "https://files.test/invoice.pdf"));

        // A Bee document reaches the gateway as type "media".
        Assert.Equal("media", sent.Value<string>("type"));
        Assert.Equal("https://files.test/invoice.pdf", sent.Value<string>("mediaUrl"));
    }

    [Fact]
    public async Task SMMControlSendsTextAndMedia()
    {
        var text = await Accepted(SMMControlInterceptor.SendMessage(Number, "Hello & welcome", "instance", "token"));
        var media = await Accepted(SMMControlInterceptor.SendMessage(Number, "Photo", "https://files.test/a.png", "instance", "token"));

        Assert.Equal("Hello & welcome", text.Value<string>("text"));
        Assert.Equal("media", media.Value<string>("type"));
        Assert.Equal("https://files.test/a.png", media.Value<string>("mediaUrl"));
    }

    [Fact]
    public async Task SMSEgyptSendsText()
    {
        var sent = await Accepted(SMSEgyptInterceptor.SendMessage("user", "secret", "Post", Number, "Hello"));

        Assert.Equal("Hello", sent.Value<string>("text"));
    }

    [Fact]
    public async Task WhatsAppSendsTextAndADocument()
    {
        var text = await Accepted(WhatsAppInterceptor.SendTextMessage("token", "1234567890", Number, "Hello"));
        var document = await Accepted(WhatsAppInterceptor.SendDocument("token", "1234567890", Number, "Invoice", "https://files.test/invoice.pdf", "invoice.pdf"));

        Assert.Equal("Hello", text.Value<string>("text"));
        Assert.Equal("document", document.Value<string>("type"));
        Assert.Equal("invoice.pdf", document.Value<string>("fileName"));
    }

    [Fact]
    public async Task AGatewayRefusalReachesTheCallerAsItsResponse()
    {
        using var response = await BeeInterceptor.SendDocument("token", null, Number, "Invoice", "");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("mediaUrl", await response.Content.ReadAsStringAsync());
    }
}
