using System.Collections.Generic;
using System.Linq;
using Godot;
using Porifera.Filters;

namespace Porifera
{
    /// <summary>
    /// A subscribed feed. It keeps the parsed items unfiltered next to a filtered view that filters
    /// rebuild.
    /// </summary>
    public class IncomingFeed
    {
        /// <summary>
        /// A special feed readonly feed for showing all unfiltered feeds.
        /// </summary>
        public const string AllFeedsLabel = "All";
        /// <summary>
        /// A special writable (custom) feed for adding manually. This is a convenience so that a user can redirect
        /// items to this feed instead of a generic feed. This is useful when you want to manually curate items and
        /// you want to put of sorting it until later, for example when you're processing your read-it-later list.
        /// Note that filters won't be applied to feeds like this, but you could apply a filter to create new items from 
        /// this.
        /// </summary>
        public const string CombinedFeedsLabel = "Combined";
        /// <summary>
        /// A readonly feed for saved items. Filters applied here are applied to the read-it-later list afterwards.
        /// Note that there's nothing stopping you from creating a filter that filters an incoming feed to "Saved" but in 
        /// that case you don't need to use this feed because the items from the filter will be included in your 
        /// read-it-later list.
        /// </summary>
        public const string SavedFeedsLabel = "Saved";
        public string Url { get; }
        public string Title { get; private set; }
        public string Description { get; set; }
        /// <summary>
        /// The unfiltered items for the feed. This is used to reset the Items in preparation for applying filters.
        /// </summary>
        public IList<ItemData> UnfilteredItems { get; private set; }
        /// <summary>
        /// The items for the feed, after being filtered.
        /// </summary>
        public IList<ItemData> Items { get; private set; }

        public IncomingFeed(string url)
        {
            Url = url;
            UnfilteredItems = new List<ItemData>();
            Items = new List<ItemData>();
            var parser = new FeedParser();
            var parsed = parser.Parse(url);
            UnfilteredItems = parsed.items;
            // Until a filter runs, Items and UnfilteredItems are the same list instance.
            Items = UnfilteredItems;
            Title = parsed.title;
        }

        /// <summary>
        /// Reset the items to unfiltered, and remove any highlight color changes that were made by dynamic filtering.
        /// </summary>
        public void ResetFilters()
        {
            foreach (var item in UnfilteredItems)
            {
                // Highlight colours are set on the shared item objects themselves, so they must be
                // cleared here as well as restoring the list.
                item.HighlightColor = null;
            }
            Items = UnfilteredItems;
        }

        public void ApplyFilter(Filter filter)
        {
            // By default filter application results in items being hidden and/or modified. We track the state of all
            // of the original unfiltered items in UnfilteredItems, so that filters can be dynamically added or modified on
            // the fly.
            if (filter.Feeds.Contains(Url) || filter.Feeds.Contains(AllFeedsLabel))
            {
                // ToList builds a new list, so UnfilteredItems keeps every item. Items for which
                // ApplyTo returns null are dropped.
                Items = Items
                    .Select(filter.ApplyTo)
                    .Where(f => f != null).ToList();
            }
        }

        /// <summary>
        /// Update the feed Items with new data from the feed server
        /// </summary>
        /// <returns>Return true if there was any new data fetched</returns>
        public bool Update()
        {
            var parser = new FeedParser();
            var parsed = parser.Parse(Url);
            // This returns false when the fetch gave no items or only items already held, as
            // compared by ItemData equality. In that case the current items and filtering are
            // kept.
            if (!parsed.items.Any() || !parsed.items.Except(UnfilteredItems).Any()) return false;
            UnfilteredItems = parsed.items;
            // New data replaces Items with the unfiltered list, so any earlier filtering is lost
            // until filters are applied again.
            Items = UnfilteredItems;
            return true;
        }
    }
}
