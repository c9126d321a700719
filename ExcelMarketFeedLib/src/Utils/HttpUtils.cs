using System.Net.Http;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ExcelMarketFeedLib.Utils
{
    public static class HttpUtils
    {
        /// <summary>
        /// GETs the URL and returns its body, whatever the status, which comes out in statusCode.
        /// </summary>
        public static string GetString(HttpClient httpClient, string url, out HttpStatusCode statusCode)
        {
            using var response = httpClient.GetAsync(url).GetAwaiter().GetResult();
            statusCode = response.StatusCode;
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// POSTs the body as JSON; throws where the server refuses it.
        /// </summary>
        public static void PostJson(HttpClient httpClient, string url, JObject body)
        {
            using var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            using var response = httpClient.PostAsync(url, content).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
        }
    }
}
