/*
 * Plain data record for a feed: its identifier, content text, owner identifier and title.
 */
using System;

namespace Porifera.Api
{
	public class ApiFeed
	{
		public Guid FeedId { get; set; }
		public string Content { get; set; }
		public Guid OwnerId { get; set; }
		public string Title { get; set; }
	}
}
