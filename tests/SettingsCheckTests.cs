/*
 * Checks that each sender throws a plain Exception with a fixed message when a required setting is
 * empty, whitespace or null. It also checks that the vision reader rejects an empty image. Fails
 * compares the message exactly, and Assert.ThrowsAsync<Exception> passes only for Exception
 * itself, not for a subclass.
 */
using Post.AllSys;
using Post.Bee;
using Post.SMMControl;
using Post.SMSEgypt;
using Post.Vision;
using Post.WhatsApp;

namespace Post.Tests;

public class SettingsCheckTests
{
    private static async Task Fails(string message, Func<Task> call) =>
        Assert.Equal(message, (await Assert.ThrowsAsync<Exception>(call)).Message);

    [Fact]
    public async Task EachSenderRejectsAMissingSettingBeforeAnyRequest()
    {
        await Fails("sys-all Config Not Found", () => AllSysInterceptor.SendMessage("", "201000000000", "hi"));
        // A token of one space counts as missing.
        await Fails("Bee access token is not configured.", () => BeeInterceptor.SendMessage(" ", null, "201000000000", "hi"));
        await Fails("SMM Control Config Not Found", () => SMMControlInterceptor.SendMessage("201000000000", "hi", "", "token"));
        // A null token on the media overload gives the same message as an empty instance id.
        await Fails("SMM Control Config Not Found", () => SMMControlInterceptor.SendMessage("201000000000", "hi", "http://files/a.png", "instance", null));
        await Fails("SMS Egypt username/password is not configured.", () => SMSEgyptInterceptor.SendMessage("user", " ", "Post", "201000000000", "hi"));
        await Fails("SMS Egypt sender name is not configured.", () => SMSEgyptInterceptor.SendMessage("user", "secret", "", "201000000000", "hi"));
        await Fails("WhatsApp access token is not configured.", () => WhatsAppInterceptor.SendTextMessage("", "1234", "201000000000", "hi"));
        await Fails("WhatsApp phone number id is not configured.", () => WhatsAppInterceptor.SendDocument("token", " ", "201000000000", "hi", "http://files/a.pdf", "a.pdf"));
    }

    [Fact]
    public async Task TheReaderRejectsAnEmptyImage()
    {
        // The image is rejected even though a key and a model are given.
        await Fails("Image file is empty.", () => VisionFormReader.ReadShutterFormJsonAsync([], "image/png", "key", null, "gemini-2.0-flash"));
    }
}
