/*
 * xUnit tests for the feed pipeline. Sample feeds and pages from tests/data are served through the
 * shared App.Feeds test server, then read back through the parser and discovery service. Other
 * tests cover the Atom encoder round trip, expiry in outgoing feeds, issuer and endpoint checks,
 * and keyword filtering. Each test builds its own parser, feed or filter, so the only state they
 * share is the server.
 */
using System.Xml.Linq;
using Godot;
using Porifera;
using Porifera.Filters;
using Porifera.Services;
using Xunit;

namespace FeedReader.Tests;

/// <summary>
/// xUnit runs classes in the same named collection one after another, so tests that register paths
/// on App.Feeds do not run in parallel.
/// </summary>
[Collection("App")]
public class RuleTests
{
	[Theory]
	[InlineData("feed.rss", FeedType.RSS, "RSS sample", "First RSS item", "http://feeds.test/rss/1", "<p>RSS body</p>", "2024-01-01T10:00:00Z")]
	[InlineData("feed.rdf", FeedType.RDF, "RDF sample", "First RDF item", "http://feeds.test/rdf/1", "<p>RDF body</p>", "2024-01-02T10:00:00Z")]
	[InlineData("feed.atom", FeedType.Atom, "Atom sample", "First Atom entry", "http://feeds.test/atom/1", "<p>Atom body</p>", "2024-01-03T10:00:00Z")]
	public void ParseReadsEachKindOfFeed(string file, FeedType type, string title, string itemTitle, string link, string content, string published)
	{
		// Serve registers the file's text under the given path and returns its absolute address on
		// the test server.
		var url = App.Feeds.Serve("/data/" + file, File.ReadAllText(Path.Combine(App.Repo, "tests", "data", file)));
		// The static type check must recognise the format before Parse runs.
		Assert.Equal(type, FeedParser.IsValidFeed(url));
		var (items, feedTitle) = new FeedParser().Parse(url);
		var item = Assert.Single(items);
		Assert.Equal((title, itemTitle, link, content, type), (feedTitle, item.Title, item.Link, item.Content, item.FeedType));
		// The Z-suffixed timestamp is converted to local time before comparing, so PublishDate is
		// expected in local time, shifted by the machine's UTC offset.
		Assert.Equal(DateTimeOffset.Parse(published).LocalDateTime, item.PublishDate);
	}

	[Fact]
	public void ParseOfAPageOrAFailedFetchGivesNoItemsAndTheAddress()
	{
		// Nothing is served at missing.xml, so fetching it fails. The server root is asserted not
		// to be a feed.
		var missing = App.Feeds.Url + "missing.xml";
		Assert.Equal(FeedType.None, FeedParser.IsValidFeed(App.Feeds.Url));
		Assert.Equal(FeedType.None, FeedParser.IsValidFeed(missing));
		var (items, title) = new FeedParser().Parse(missing);
		// On failure Parse returns an empty list and uses the requested address as the title.
		Assert.Equal((0, missing), (items.Count, title));
	}

	[Fact]
	public void FeedEncoderDocumentReadsBackThroughParseAtom()
	{
		var feed = new OutgoingFeed(Guid.NewGuid(), "http://feeds.test/out", "Out", "", TimeSpan.FromDays(7));
		var item = new ItemData { Title = "Shared", Link = "http://feeds.test/shared", Content = "<p>Body</p>", PublishDate = new DateTime(2024, 1, 2, 3, 4, 5) };
		feed.AddItem(item);
		// Encode returns XML text, which is parsed here so its Atom-namespaced elements can be
		// inspected.
		var document = XDocument.Parse(FeedEncoder.Encode(feed));
		XNamespace atom = "http://www.w3.org/2005/Atom";
		Assert.Equal("Out", document.Root!.Element(atom + "title")!.Value);
		Assert.Equal("http://feeds.test/out", (string)document.Root.Element(atom + "link")!.Attribute("href"));
		Assert.Single(document.Root.Elements(atom + "entry"));
		// ParseAtom takes the document directly, with no fetch, so this checks the encoder's
		// output against the parser's own reading.
		var read = Assert.Single(new FeedParser().ParseAtom(document));
		Assert.Equal((item.Title, item.Link, item.Content, item.PublishDate, item.RepublishDate), (read.Title, read.Link, read.Content, read.PublishDate, read.RepublishDate));
	}

	[Fact]
	public void OutgoingFeedExpiresOnlyItemsRepublishedLongerAgoThanItsPeriod()
	{
		var feed = new OutgoingFeed(Guid.NewGuid(), "http://feeds.test/out", "Out", "", TimeSpan.FromDays(1));
		// The period is one day, so the item republished two days ago is past it. The other item
		// keeps its default RepublishDate.
		feed.AddItems(new[] { new ItemData { Title = "Old", RepublishDate = DateTime.Now.AddDays(-2) } });
		feed.AddItem(new ItemData { Title = "New" });
		Assert.True(feed.CheckExpired());
		Assert.Equal("New", Assert.Single(feed.Items).Title);
		// CheckExpired returns true only when it removed something, so the second call finds
		// nothing left to expire.
		Assert.False(feed.CheckExpired());
	}

	[Fact]
	public void DiscoveryResolvesHrefsAgainstThePageKeepsAbsoluteOnesAndSkipsTagsWithoutOne()
	{
		var page = App.Feeds.Serve("/blog/index.html", File.ReadAllText(Path.Combine(App.Repo, "tests", "data", "page.html")));
		var site = App.Feeds.Url.TrimEnd('/');
		// Expected addresses follow their order in the page. Relative hrefs become addresses on
		// the test server. .Result blocks on the async call.
		Assert.Equal(new[] { site + "/alt.xml", "http://feeds.test/elsewhere.xml", site + "/blog/feed.atom" }, new DiscoveryService().GetAllFeeds(page).Result);
	}

	[Fact]
	public void AuthorityStrategyIgnoresOnlySchemeAndTrailingSlash()
	{
		var strategy = new HerokuAuthorityValidationStrategy();
		Assert.True(strategy.IsIssuerNameValid("http://feeds.test", "https://feeds.test/").Success);
		Assert.False(strategy.IsIssuerNameValid("https://other.test", "https://feeds.test/").Success);
		Assert.True(strategy.IsEndpointValid("http://feeds.test/connect/token", new[] { "https://feeds.test/" }).Success);
		// A host that only begins with the allowed host is refused, and the error message names
		// it.
		var refused = strategy.IsEndpointValid("https://feeds.test.other/connect/token", new[] { "https://feeds.test" });
		Assert.False(refused.Success);
		Assert.Contains("feeds.test.other", refused.ErrorMessage);
	}

	[Fact]
	public void FilterMatchesKeywordsWithOrAndRegexNotAndColour()
	{
		var item = new ItemData { Title = "Rust release", Content = "a new compiler" };
		// An item counts as hidden when ApplyTo returns null.
		bool Hidden(Filter filter) => filter.ApplyTo(item) == null;
		Assert.True(Hidden(new Filter { FilterQuery = "go, rust" }));
		Assert.False(Hidden(new Filter { FilterQuery = "go, rust", And = true }));
		Assert.True(Hidden(new Filter { FilterQuery = "rust, compiler", And = true }));
		// With IgnoreContent only the title is searched, so a keyword found only in the content
		// does not hide the item.
		Assert.False(Hidden(new Filter { FilterQuery = "compiler", IgnoreContent = true }));
		// Keyword matching ignores case, but this regex does not match the capitalised title.
		Assert.False(Hidden(new Filter { FilterQuery = "^rust", UseRegex = true }));
		// A null Content does not stop a regex from matching the title.
		Assert.Null(new Filter { FilterQuery = "^Rust", UseRegex = true }.ApplyTo(new ItemData { Title = "Rust", Content = null }));
		Assert.True(Hidden(new Filter { FilterQuery = "java", Not = true }));
		// With UseColor a match is returned with the colour set instead of being hidden.
		Assert.Equal(Colors.Blue, new Filter { FilterQuery = "rust", UseColor = true, Color = Colors.Blue }.ApplyTo(item).HighlightColor);
		Assert.Null(new Filter { FilterQuery = "java", UseColor = true, Color = Colors.Blue }.ApplyTo(item).HighlightColor);
	}
}
