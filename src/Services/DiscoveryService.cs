using System.Net.Http;
using System.Text.RegularExpressions;
using Godot;

namespace Porifera.Services;

/// <summary>
/// Finds RSS or Atom feed URLs for a user-entered address.
/// </summary>
public class DiscoveryService
{
    private readonly System.Net.Http.HttpClient http;
    private string[] headers;

    public DiscoveryService()
    {
        http = new System.Net.Http.HttpClient();
        headers = new[]
        {
            "User-Agent: Porifera (Godot)",
            "Accept: */*"
        };
        foreach (var header in headers)
        {
            var parts = header.Split(':', 2);
            http.DefaultRequestHeaders.TryAddWithoutValidation(parts[0], parts[1].Trim());
        }
    }

    /// <summary>
    /// Attempt to determine all RSS or Atom feeds at the provided url,
    /// returns empty list of none are found.
    /// </summary>
    /// <param name="url">The url to check for feed</param>
    /// <returns>List of urls to feeds</returns>
    public async Task<List<string>> GetAllFeeds(string url)
    {
        if (!url.StartsWith("http://") && !url.StartsWith("https://"))
        {
            url = "http://" + url;
        }

        // A URL that already parses as a feed is returned alone, and no page HTML is fetched.
        if (FeedParser.IsValidFeed(url) != FeedType.None)
        {
            return new()
            {
                url
            };
        }
        GD.Print("NotFeed");

        var html = await GetHtml(url);
        // A failed fetch or a non-success status gives an empty list, not an error.
        if (html == null) return new();
        List<string> results = new();
        // Counting enumerates the iterator, which starts every strategy once; the loop below
        // starts them all again.
        GD.Print("Strategies: " + DiscoveryStrategies(url, html).Count());
        foreach (var strategy in DiscoveryStrategies(url, html))
        {
            GD.Print("NExt");
            // Strategies run one after another, and null URLs from unparseable hrefs are dropped.
            List<string> latestResults = (await strategy).Where(s => s != null).ToList();
            if (latestResults.Any())
            {
                results.AddRange(latestResults);
            }
        }
        return results;
    }

    /// <summary>
    /// Returns null on a non-success status or any exception, so callers must check for null.
    /// </summary>
    private async Task<string> GetHtml(string url)
    {
        try
        {
            HttpResponseMessage response = await http.GetAsync(url);
            if (!response.IsSuccessStatusCode) return null;
            using HttpContent content = response.Content;
            return await content.ReadAsStringAsync();
        }
        catch (Exception e)
        {
            GD.Print(e);
            return null;
        }
    }


    /// <summary>
    /// Generates list of strategies to try on a HTML page to pull feeds out of it
    /// </summary>
    /// <param name="url">The url of the web page</param>
    /// <param name="html">The HTML of the web page</param>
    /// <returns></returns>
    private IEnumerable<Task<List<string>>> DiscoveryStrategies(string url, string html)
    {
        // Order sets the order of results; the strategies don't depend on each other.
        yield return AlternateLinkDiscoveryStrategy(url, html);
        yield return RedditDiscoveryStrategy(url, html);
    }

    
    /// <summary>
    /// Implements discovery according to <a href="https://www.rssboard.org/rss-autodiscovery">RSSBoard autodiscovery</a>
    /// </summary>
    /// <param name="url"></param>
    /// <param name="html"></param>
    /// <returns></returns>
    private async Task<List<string>> AlternateLinkDiscoveryStrategy(string url, string html)
    {
        Regex rssRegex = new("<link[^>]*rel=\"alternate\"[^>]*type=\"application/rss[+]xml\"[^>]*>");
        Regex atomRegex = new("<link[^>]*rel=\"alternate\"[^>]*type=\"application/atom[+]xml\"[^>]*>");
        Regex hrefRegex = new("href=\"[^\"]*\"");

        List<string> urlsFound = new();

        MatchCollection rssMatches = rssRegex.Matches(html);
        foreach (Match match in rssMatches)
        {
            MatchCollection hrefMatches = hrefRegex.Matches(match.Value);
            // Only the first href in each link tag is used, and a tag without a double-quoted href
            // is skipped. The group loop runs once, since this regex has no capture groups.
            if (hrefMatches.Count == 0) continue;
            foreach (Group group in hrefMatches[0].Groups)
            {
                urlsFound.Add(GetUrlFromHref(url, group.Value));
            }
        }
        MatchCollection atomMatches = atomRegex.Matches(html);
        foreach (Match match in atomMatches)
        {
            MatchCollection hrefMatches = hrefRegex.Matches(match.Value);
            if (hrefMatches.Count == 0) continue;
            foreach (Group group in hrefMatches[0].Groups)
            {
                urlsFound.Add(GetUrlFromHref(url, group.Value));
            }
        }
        return urlsFound;
    }

    private async Task<List<string>> RedditDiscoveryStrategy(string url, string html)
    {
        if (url.Contains("reddit"))
        {
            var redditUrl = url + (url.EndsWith("/") ? "" : "/") + ".rss";
            if (FeedParser.IsValidFeed(redditUrl) != FeedType.None)
            {
                return new()
                {
                    redditUrl
                };
            }
        }
        return new List<string>();
    }

    private static string GetUrlFromHref(string baseUrl, string text)
    {
        Regex regex = new("href=\"([^\"]*)\"");
        MatchCollection matches = regex.Matches(text);
        foreach (Match match in matches)
        {
            var ret = match.Groups[1].Value;
            // A root-relative href is joined to the site, any other relative one to the page's
            // directory.
            if (ret.StartsWith("/"))
            {
                ret = new Uri(new Uri(baseUrl), ret).AbsoluteUri;
            }
            if (!ret.StartsWith("http"))
            {
                ret = new Uri(new Uri(baseUrl), ret).AbsoluteUri;
            }
            return ret;
        }
        return null;
    }
}
