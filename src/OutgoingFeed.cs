using System;
using System.Collections.Generic;

namespace Porifera
{
	/// <summary>
	/// One of my published feeds: the items republished into it, kept for ExpiryPeriod after their
	/// RepublishDate.
	/// </summary>
	public class OutgoingFeed
	{
		public Guid FeedId { get; }
		public string Url { get; }
		public string Title { get; set; }
		public string Description { get; set; }
		public TimeSpan ExpiryPeriod { get; set; }
		/// <summary>
		/// When the items last changed.
		/// </summary>
		public DateTime Updated { get; set; }
		public string AuthorName { get; set; }
		public List<ItemData> Items { get; } = new();

		public OutgoingFeed(Guid feedId, string url, string title, string description, TimeSpan expiryPeriod)
		{
			FeedId = feedId;
			Url = url;
			Title = title;
			Description = description;
			ExpiryPeriod = expiryPeriod;
			Updated = DateTime.Now;
		}

		public void AddItem(ItemData item)
		{
			item.RepublishDate = DateTime.Now;
			Items.Add(item);
			Updated = item.RepublishDate;
		}

		/// <summary>
		/// Items that were republished elsewhere, such as the server's copy, keep their dates.
		/// </summary>
		public void AddItems(IEnumerable<ItemData> items)
		{
			Items.AddRange(items);
		}

		public void RemoveItem(ItemData item)
		{
			Items.Remove(item);
			Updated = DateTime.Now;
		}

		/// <summary>
		/// Drops the items republished longer ago than ExpiryPeriod.
		/// </summary>
		/// <returns>True if any item was dropped</returns>
		public bool CheckExpired()
		{
			var now = DateTime.Now;
			if (Items.RemoveAll(i => i.RepublishDate + ExpiryPeriod < now) == 0) return false;
			Updated = now;
			return true;
		}
	}
}
