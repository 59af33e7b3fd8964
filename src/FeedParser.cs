using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using Godot;

namespace Porifera
{
	/// <summary>
	/// Reads RSS, RDF (RSS 1.0) and Atom feeds. Elements are found by local name, whatever their
	/// namespace, so content:encoded, dc:date and Atom elements written without a namespace are read
	/// alike.
	/// </summary>
	public class FeedParser
	{
		private static readonly System.Net.Http.HttpClient http = new();

		/// <summary>
		/// Fetches the url and tells which kind of feed it holds; None for anything else, for a body
		/// that is not XML and for a failed fetch.
		/// </summary>
		public static FeedType IsValidFeed(string url)
		{
			return GetFeedType(Fetch(url)?.Root);
		}

		/// <summary>
		/// A failed fetch or a body that is no feed gives no items and the url as the title.
		/// </summary>
		public (IList<ItemData> items, string title) Parse(string url)
		{
			var root = Fetch(url)?.Root;
			switch (GetFeedType(root))
			{
				case FeedType.RSS:
					var channel = root.LocalElement("channel");
					return (ParseItems(Children(channel, "item"), FeedType.RSS), channel?.LocalElement("title")?.Value ?? url);
				case FeedType.RDF:
					return (ParseItems(Children(root, "item"), FeedType.RDF), root.LocalElement("channel")?.LocalElement("title")?.Value ?? url);
				case FeedType.Atom:
					return (ParseAtom(root.Document).ToList(), root.LocalElement("title")?.Value ?? url);
				default:
					return (new List<ItemData>(), url);
			}
		}

		/// <summary>
		/// Reads the entries of an Atom document, as FeedEncoder writes them: RepublishDate comes from
		/// updated.
		/// </summary>
		public IEnumerable<ItemData> ParseAtom(XDocument document)
		{
			foreach (var entry in Children(document.Root, "entry"))
			{
				var links = Children(entry, "link").ToList();
				var link = links.FirstOrDefault(l => (string)l.Attribute("rel") is null or "alternate") ?? links.FirstOrDefault();
				var item = new ItemData
				{
					Title = entry.LocalElement("title")?.Value ?? "",
					Link = (string)link?.Attribute("href") ?? link?.Value ?? "",
					Content = (entry.LocalElement("content") ?? entry.LocalElement("summary"))?.Value ?? "",
					FeedType = FeedType.Atom,
				};
				item.PublishDate = ParseDate(entry.LocalElement("published") ?? entry.LocalElement("updated")) ?? item.PublishDate;
				item.RepublishDate = ParseDate(entry.LocalElement("updated")) ?? item.RepublishDate;
				yield return item;
			}
		}

		private static List<ItemData> ParseItems(IEnumerable<XElement> items, FeedType feedType)
		{
			return items.Select(i =>
			{
				var item = new ItemData
				{
					Title = i.LocalElement("title")?.Value ?? "",
					Link = i.LocalElement("link")?.Value ?? "",
					Content = (i.LocalElement("description") ?? i.LocalElement("encoded"))?.Value ?? "",
					FeedType = feedType,
				};
				item.PublishDate = ParseDate(i.LocalElement("pubDate") ?? i.LocalElement("date")) ?? item.PublishDate;
				return item;
			}).ToList();
		}

		private static FeedType GetFeedType(XElement root)
		{
			return root?.Name.LocalName switch
			{
				"rss" => FeedType.RSS,
				"RDF" => FeedType.RDF,
				"feed" => FeedType.Atom,
				_ => FeedType.None,
			};
		}

		private static IEnumerable<XElement> Children(XElement parent, string localName)
		{
			return parent?.Elements().Where(e => e.Name.LocalName == localName) ?? Enumerable.Empty<XElement>();
		}

		/// <summary>
		/// RFC 822 dates (pubDate) may end in a zone name or a +hhmm offset; ISO 8601 dates are read
		/// as they are.
		/// </summary>
		private static DateTime? ParseDate(XElement element)
		{
			var text = element?.Value.Trim();
			if (string.IsNullOrEmpty(text)) return null;
			if (text.Length > 5 && (text[^5] == '+' || text[^5] == '-') && text[^4..].All(char.IsDigit))
			{
				text = text[..^2] + ":" + text[^2..];
			}
			if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date))
			{
				return date.LocalDateTime;
			}
			return null;
		}

		private static XDocument Fetch(string url)
		{
			try
			{
				var response = http.GetAsync(url).GetAwaiter().GetResult();
				if (!response.IsSuccessStatusCode) return null;
				return XDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
			}
			catch (Exception e)
			{
				GD.Print($"Failed to read feed {url}: {e.Message}");
				return null;
			}
		}
	}
}
