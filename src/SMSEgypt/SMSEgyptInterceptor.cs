/*
 * Sends one SMS by posting credentials, sender name, recipient and text as JSON to a fixed
 * address, returning the raw HTTP response.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Post.SMSEgypt;

public static class SMSEgyptInterceptor
{
    private static readonly string ApiBaseUri = "https://smssmartegypt.com/sms/api/json/";
    public static async Task<HttpResponseMessage> SendMessage(string username, string password, string senderName, string number, string message)
    {
        // Credentials and sender name are required, and blank values throw before any request. The
        // number and message are sent as given.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            throw new Exception("SMS Egypt username/password is not configured.");

        if (string.IsNullOrWhiteSpace(senderName))
            throw new Exception("SMS Egypt sender name is not configured.");

        // The recipient goes in a field named Tokens, and the property names serialize exactly as
        // written here.
        var requestModel = new
        {
            Username = username,
            Password = password,
            Tokens = number,
            Message = message,
            SenderName = senderName
        };
        var requestMessage = new HttpRequestMessage(HttpMethod.Post, ApiBaseUri)
        {
            Content = new StringContent(
                JsonConvert.SerializeObject(requestModel),
                Encoding.UTF8,
                "application/json")
        };
        // The request asks for a JSON reply in US English.
        requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        requestMessage.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue("en-US"));

        using var client = new HttpClient();
        return await client.SendAsync(requestMessage);
    }
}
