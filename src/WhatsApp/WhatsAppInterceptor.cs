/*
 * Sends WhatsApp messages as JSON over HTTP. The text and document methods each build an anonymous
 * payload and pass it to the shared Send helper. Send checks both credentials, serializes the
 * payload, adds a bearer token and returns the raw response without checking its status.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Post.WhatsApp;

public static class WhatsAppInterceptor
{
    /// <summary>
    /// Send appends the phone number id and "/messages" directly, so this root must end with a
    /// slash.
    /// </summary>
    private static readonly string ApiBaseUri = "https://graph.facebook.com/v16.0/";

    public static Task<HttpResponseMessage> SendTextMessage(
        string accessToken,
        string phoneNumberId,
        string number,
        string message)
    {
        // JSON property names come straight from the anonymous members, so "number" keeps the
        // parameter's name.
        return Send(accessToken, phoneNumberId, new
        {
            type = "whatsapp",
            number,
            messageType = "text",
            body = new
            {
                mediaUrl = false,
                body = message
            }
        });
    }

    public static Task<HttpResponseMessage> SendDocument(
        string accessToken,
        string phoneNumberId,
        string number,
        string message,
        string documentUrl,
        string fileName)
    {
        return Send(accessToken, phoneNumberId, new
        {
            type = "whatsapp",
            number,
            messageType = "document",
            body = new
            {
                mediaUrl = documentUrl,
                body = message,
                fileName
            }
        });
    }

    private static async Task<HttpResponseMessage> Send(string accessToken, string phoneNumberId, object body)
    {
        // Both checks run before any request is built, rejecting null, empty or whitespace-only
        // values.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new Exception("WhatsApp access token is not configured.");
        }

        if (string.IsNullOrWhiteSpace(phoneNumberId))
        {
            throw new Exception("WhatsApp phone number id is not configured.");
        }

        // For example, id "123" gives the root followed by "123/messages".
        var request = new HttpRequestMessage(HttpMethod.Post, ApiBaseUri + phoneNumberId + "/messages")
        {
            Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // A new client is created per call and disposed after the response arrives; the caller
        // owns the returned response.
        using var client = new HttpClient();
        return await client.SendAsync(request);
    }
}
