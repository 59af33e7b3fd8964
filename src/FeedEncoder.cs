/*
 * Turns an outgoing feed and its items into an Atom XML string. Each item becomes an entry element
 * whose id is its link. Dates are written in the round-trip "o" format. Missing text becomes an
 * empty string, except the author name and entry title, which fall back to "anonymous" and
 * "Untitled".
 */
using System.Linq;
using System.Xml.Linq;

namespace Porifera
{
	public class FeedEncoder
	{
		public static string Encode(OutgoingFeed outgoingFeed)
		{
			XDocument doc = new XDocument();

			XNamespace atom = "http://www.w3.org/2005/Atom";
			XNamespace webfeeds = "http://webfeeds.org/rss/1.0";

			XElement feed = new XElement(atom + "feed",
				new XAttribute("xmlns", "http://www.w3.org/2005/Atom"),
				new XAttribute(XNamespace.Xmlns + "webfeeds", "http://webfeeds.org/rss/1.0"),
				new XElement(atom + "title", outgoingFeed.Title ?? ""),
				new XElement(atom + "link", new XAttribute("href", outgoingFeed.Url ?? "")),
				new XElement(atom + "updated", outgoingFeed.Updated.ToString("o")),
				new XElement(atom + "id", outgoingFeed.FeedId.ToString() ?? ""),
				new XElement(atom + "author", new XElement(atom + "name", outgoingFeed.AuthorName ?? "anonymous")),
				outgoingFeed.Items.Select(i => new XElement(atom + "entry",
					new XElement(atom + "title", i.Title ?? "Untitled"),
					new XElement(atom + "link", new XAttribute("href", i.Link ?? "")),
					new XElement(atom + "published", i.PublishDate.ToString("o")),
					new XElement(atom + "updated", i.RepublishDate.ToString("o")),
					new XElement(atom + "id", i.Link ?? ""),
					new XElement(atom + "content", new XAttribute("type", "html"), i.Content ?? "")
				))
			);

			doc.Add(feed);

			return doc.ToStringWithDeclaration();
		}
	}
}
