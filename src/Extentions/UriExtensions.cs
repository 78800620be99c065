/*
 * Rebuilds a request's URL from scheme, host, path base and path, leaving out the query string.
 */
using System.Text;
using Microsoft.AspNetCore.Http;

namespace PublisherBackend.CustomerManagement.Extentions;

public static class UriExtensions
{
    public static string GetDisplayUrlWithoutQuery(this HttpRequest request)
    {
        var scheme = request.Scheme ?? string.Empty;
        var host = request.Host.Value ?? string.Empty;
        var pathBase = request.PathBase.Value ?? string.Empty;
        var path = request.Path.Value ?? string.Empty;

        // The capacity equals the exact output length: "https" + "://" + host + "/app" + "/orders"
        // fills the builder without it growing.
        return new StringBuilder(capacity: scheme.Length + Uri.SchemeDelimiter.Length + host.Length + pathBase.Length + path.Length)
            .Append(scheme)
            .Append(Uri.SchemeDelimiter)
            .Append(host)
            .Append(pathBase)
            .Append(path)
            .ToString();
    }
}
