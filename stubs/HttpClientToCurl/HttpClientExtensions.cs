// Stand-in for the HttpClientToCurl package (no registry serves the version used): builds the curl
// command line of a request (method, URL, headers, body).
using System.Text;

namespace HttpClientToCurl;

public static class HttpClientExtensions
{
    public static string GenerateCurlInString(this HttpClient httpClient, HttpRequestMessage httpRequestMessage)
    {
        var uri = httpRequestMessage.RequestUri is { IsAbsoluteUri: false } && httpClient.BaseAddress != null
            ? new Uri(httpClient.BaseAddress, httpRequestMessage.RequestUri)
            : httpRequestMessage.RequestUri;
        var curl = new StringBuilder($"curl -X {httpRequestMessage.Method.Method} '{uri}'");
        var headers = httpRequestMessage.Headers.AsEnumerable();
        if (httpRequestMessage.Content != null)
        {
            headers = headers.Concat(httpRequestMessage.Content.Headers);
        }
        foreach (var header in headers)
        {
            curl.Append($" -H '{header.Key}: {string.Join(", ", header.Value)}'");
        }
        if (httpRequestMessage.Content != null)
        {
            var body = httpRequestMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            curl.Append($" -d '{body.Replace("'", "'\\''")}'");
        }
        return curl.ToString();
    }
}
