/*
 * Turns the CRM server address typed by the user into a base URI, or reports why it was rejected.
 * It also normalizes the pairing code to its eight-digit form and returns null when the code does
 * not fit.
 */
using System;
using System.Linq;

namespace Softphone;

public static class CrmEndpoint
{
    public static bool TryParse(string input, out Uri baseUri, out CrmError error)
    {
        baseUri = null;
        var text = (input ?? "").Trim();
        if (text.Length == 0)
        {
            // Empty input selects the built-in default server.
            text = "https://crmapi.example";
        }

        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text;
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out var parsed) ||
            (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp) ||
            parsed.UserInfo.Length > 0 || parsed.Query.Length > 0 || parsed.Fragment.Length > 0 ||
            parsed.Host.Length == 0)
        {
            error = CrmError.InvalidAddress;
            return false;
        }

        if (parsed.Scheme == Uri.UriSchemeHttp && !parsed.IsLoopback)
        {
            error = CrmError.InsecureAddress;
            return false;
        }

        var path = parsed.AbsolutePath.TrimEnd('/') + "/";
        baseUri = new UriBuilder(parsed.Scheme, parsed.Host, parsed.Port, path).Uri;
        error = CrmError.None;
        return true;
    }

    public static string NormalizeCode(string input)
    {
        // The length cap applies to the raw input, before spaces and dashes are removed; 1234-5678
        // normalizes to 12345678.
        if (string.IsNullOrWhiteSpace(input) || input.Length > 32)
        {
            return null;
        }

        // Spaces and dashes are display formatting only.
        var compact = new string(input.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        return compact.Length == 8 && compact.All(char.IsAsciiDigit) ? compact : null;
    }
}
