/*
 * Sends a message, optionally with a base64-encoded file, by posting JSON to a remote HTTP API and
 * returning the raw response for the caller to inspect.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Net.Http.Json;
using Newtonsoft.Json;
using Post.AllSys.Dto;
using System.Threading.Tasks;

namespace Post.AllSys;

public static class AllSysInterceptor
{
    private const string Url = "https://www.sys-all.com/api";
    
    public static async Task<HttpResponseMessage> SendMessage(string apikey, string number, string message, string fileName = null, string base64File = null)
    {
        // A null or empty key throws before any request is built.
        if (string.IsNullOrEmpty(apikey))
            throw new Exception("sys-all Config Not Found");
        // The fields are wrapped under a data property, giving a body like
        // {"data":{"Message":...,"Number":...}}.
        var body = JsonConvert.SerializeObject(new BaseRequestDto<SendOtpRequestDto>(new SendOtpRequestDto
        { Message = message, Number = number, Base64File = base64File, FileName = fileName}));
        
        using var httpClient = new HttpClient();
        
        var request = new HttpRequestMessage(HttpMethod.Post, GenerateRequestUrl("Sender/SendWithFile", apikey))
        {
            Headers =
            {
                { "accept", "*/*" }
            },
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        
        return await httpClient.SendAsync(request);
    }

    /// <summary>
    /// Endpoint Sender/SendWithFile and key k1 yield the base address followed by
    /// /Sender/SendWithFile?apikey=k1.
    /// </summary>
    private static string GenerateRequestUrl(string endPoint, string apikey) => $"{Url}/{endPoint}?apikey={apikey}";
}
