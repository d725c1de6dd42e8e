/*
 * Holds the notification channel name and derives a display file name from an external asset URL.
 */
using System;
using System.IO;
using System.Net;
using System.Web;

namespace EPiServer.Cms.WelcomeIntegration.UI;

public static class Helper
{
    public const string ChannelName = "epi-dam-integration";

    public static string GetFileName(string externalUrl)
    {
        var url = new UrlBuilder(WebUtility.UrlDecode(externalUrl).TrimStart('/').TrimEnd('/'));
        // The whole URL is decoded and its edge slashes are trimmed first. A title query value
        // wins; otherwise the last path segment minus its extension is used, so ".../photo.jpg"
        // gives "photo".
        return url.QueryCollection?["title"]?.ToString() ?? Path.GetFileNameWithoutExtension(url.Path);
    }
}
