/*
 * Holds one feed item with defaults of empty strings, the current time and an RSS type. Equality
 * and hashing both use a hash of Link followed by Title, so items sharing link and title are equal
 * even when content, dates or colour differ.
 */
using Godot;
using System;
using System.Security.Cryptography;


namespace Porifera
{
	public class ItemData
	{
		public string Link { get; set; }
		public string Title { get; set; }
		public string Content { get; set; }
		public DateTime PublishDate { get; set; }
		public DateTime RepublishDate { get; set; }
		public FeedType FeedType { get; set; }
		public Color? HighlightColor { get; set; }

		public ItemData()
		{
			Link = "";
			Title = "";
			Content = "";
			PublishDate = DateTime.Now;
			RepublishDate = DateTime.Now;
			FeedType = FeedType.RSS;
			HighlightColor = null;
		}

		public string GetDeterministicHash()
		{
			return Utils.GetDeterministicHash(Link + Title);
		}

		public override bool Equals(object other)
		{
			var otherData = other as ItemData;
			if (otherData == null) return false;

			return otherData.GetDeterministicHash() == GetDeterministicHash();
		}

		public override int GetHashCode()
		{
			return GetDeterministicHash().GetHashCode();
		}
	}
}
