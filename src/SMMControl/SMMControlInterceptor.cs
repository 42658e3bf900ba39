/*
 * Sends text or media messages to a fixed HTTP API by placing every field, credentials included,
 * in the query string of a GET request. Both public overloads check the instance and token, build
 * a parameter dictionary and pass it to the private overload that encodes and sends it.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Linq;

namespace Post.SMMControl;

public static class SMMControlInterceptor
{
    public static async Task<HttpResponseMessage> SendMessage(string number, string message, string mediaUrl, string instanceId, string accessToken)
    {
        if (string.IsNullOrEmpty(instanceId) || string.IsNullOrEmpty(accessToken))
            throw new Exception("SMM Control Config Not Found");

        // The media variant differs only by the type value media and an extra media_url entry.
        return await SendMessage(new Dictionary<string, string>
        {
            { "number", number },
            { "type", "media" },
            { "message", message },
            { "instance_id", instanceId },
            { "access_token", accessToken },
            { "media_url", mediaUrl }
        });
    }
    public static async Task<HttpResponseMessage> SendMessage(string number, string message, string instanceId, string accessToken)
    {
        if (string.IsNullOrEmpty(instanceId) || string.IsNullOrEmpty(accessToken))
            throw new Exception("SMM Control Config Not Found");

        return await SendMessage(new Dictionary<string, string>
        {
            { "number", number },
            { "type", "text" },
            { "message", message },
            { "instance_id", instanceId },
            { "access_token", accessToken }
        });
    }
    private static async Task<HttpResponseMessage> SendMessage(Dictionary<string, string> queryParams)
    {
        // Each key and value is percent-encoded before joining with ampersands, so a message a b
        // becomes message=a%20b. A null value, such as a missing media URL, makes the encoding
        // throw ArgumentNullException.
        var queryString = string.Join("&", queryParams.Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}"));

        using HttpClient httpClient = new HttpClient();
        var url = $"https://app.smmcontrol.com/api/send?{queryString}";
        var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
        return await httpClient.SendAsync(requestMessage);
    }
}
