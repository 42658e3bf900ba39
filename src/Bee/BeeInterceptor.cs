/*
 * Posts text or document messages as JSON to a configurable HTTP endpoint with a bearer token.
 * Both public methods build an anonymous payload and pass it to one shared sender. That sender
 * checks the token, normalizes the base address and appends the fixed send path.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Post.Bee;

public static class BeeInterceptor
{
    private const string DefaultBaseUrl = "http://localhost:4000";

    public static Task<HttpResponseMessage> SendMessage(string accessToken, string apiUrl, string number, string message)
    {
        return SendInternal(accessToken, apiUrl, new
        {
            to = number,
            type = "text",
            text = message
        });
    }

    public static Task<HttpResponseMessage> SendDocument(string accessToken, string apiUrl, string number, string message, string mediaUrl)
    {
        // Document messages repeat the message as both caption and text.
        return SendInternal(accessToken, apiUrl, new
        {
            to = number,
            type = "media",
            mediaUrl,
            mediaType = "document",
            caption = message,
            text = message
        });
    }

    private static async Task<HttpResponseMessage> SendInternal(string accessToken, string apiUrl, object model)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new Exception("Bee access token is not configured.");
        }

        var baseUrl = NormalizeBaseUrl(apiUrl);
        var requestMessage = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/send")
        {
            Content = new StringContent(
                JsonConvert.SerializeObject(model),
                Encoding.UTF8,
                "application/json")
        };
        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var client = new HttpClient();
        return await client.SendAsync(requestMessage);
    }

    private static string NormalizeBaseUrl(string apiUrl)
    {
        // A blank address falls back to the local default, and whitespace and trailing slashes are
        // removed before suffix matching.
        var baseUrl = (string.IsNullOrWhiteSpace(apiUrl) ? DefaultBaseUrl : apiUrl).Trim().TrimEnd('/');
        foreach (var suffix in new[] { "/api/v1/send", "/api/v1", "/api" })
        {
            if (baseUrl.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = baseUrl[..^suffix.Length].TrimEnd('/');
                break;
            }
        }

        return baseUrl;
    }
}
