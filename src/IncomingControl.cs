/*
 * Builds and keeps up to date the tab set of subscribed feeds: a Combined tab made at ready, a
 * Saved tab once saved items exist, and one tab per incoming feed from the persistence service.
 * FeedListChanged leads to RefreshFeedList, which removes tabs whose URL left the list and adds
 * tabs for new feeds. FeedChanged leads to UpdateFeed, which re-filters the matching tabs. Both
 * paths end in UpdateCustomFeeds, which recomputes the Combined and Saved tabs. Adding a feed runs
 * discovery as a task and posts the result back through the dispatcher's synchronization context
 * to OnNewFeedsFound, which subscribes the first URL found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Porifera.Filters;
using Porifera.Services;

namespace Porifera
{
    public partial class IncomingControl : VBoxContainer
    {
        private TextEdit newFeedInput;
        private ItemsControl combinedFeed;
        private ItemsControl savedFeed;
        private PackedScene itemsControlScene;
        private TabContainer itemsControlContainer;
        /// <summary>
        /// Set by OnAddFeedPressed and passed to the success notification in OnNewFeedsFound.
        /// </summary>
        private Guid addingFeedsNotificationId;

        public override void _Ready()
        {
            newFeedInput = GetNode<TextEdit>("HBoxContainer/TextEdit");
            itemsControlScene = GD.Load<PackedScene>("res://ItemsControl.tscn");
            itemsControlContainer = GetNode("FeedControl") as TabContainer;
            // The Combined tab is marked custom, so RefreshFeedList skips it when removing tabs.
            if (itemsControlScene.Instantiate() is ItemsControl combined)
            {
                combined.Name = "Combined";
                itemsControlContainer?.AddChild(combined);
                combinedFeed = combined;
                combined.IsCustomFeed = true;
            }
            
            // Saved feed tab
            if (ServiceManager.Current.PersistenceService.GetSavedItems().Any())
            {
                // When there are no saved items yet, UpdateCustomFeeds creates this tab later,
                // once some exist.
                AddSavedFeed();
            }

            // Add other feed tabs
            RefreshFeedList();
            // These handlers are detached again in _ExitTree.
            ServiceManager.Current.PersistenceService.FeedListChanged += RefreshFeedListHandler;
            ServiceManager.Current.PersistenceService.FeedChanged += UpdateFeed;
            Utils.AfterRender(this, () =>
                ServiceManager.Current.UserNotificationService.Notify(
                    $"Loaded {ServiceManager.Current.PersistenceService.GetIncomingFeeds().Count} subscribed feeds"));
        }

        public override void _ExitTree()
        {
            base._ExitTree();
            ServiceManager.Current.PersistenceService.FeedListChanged -= RefreshFeedListHandler;
            ServiceManager.Current.PersistenceService.FeedChanged -= UpdateFeed;
        }

        public void OnAddFeedPressed()
        {
            GD.Print("attempting to find feeds");
            addingFeedsNotificationId = ServiceManager.Current.UserNotificationService.Notify("Attempting to find feeds", UserNotificationService.NotificationType.Progress);
            // The continuation runs wherever the task finishes, so it posts to the dispatcher
            // context and OnNewFeedsFound then works with the nodes there.
            ServiceManager.Current.DiscoveryService.GetAllFeeds(newFeedInput.Text)
                .ContinueWith(t => Dispatcher.SynchronizationContext.Post(_ => OnNewFeedsFound(t.Result), null));
        }

        public void OnAddFeedKeyPressed()
        {
            // Acts as Enter handling: nothing happens until the text holds a newline, then only
            // the text before the first newline is kept, so "abc\ndef" becomes "abc".
            if (!newFeedInput.Text.Contains('\n')) return;
            var text = newFeedInput.Text.Substring(0, newFeedInput.Text.IndexOf("\n", StringComparison.InvariantCulture));
            newFeedInput.Text = text;
            ServiceManager.Current.DiscoveryService.GetAllFeeds(text)
                .ContinueWith(t => Dispatcher.SynchronizationContext.Post(_ => OnNewFeedsFound(t.Result), null));
        }

        private void AddSavedFeed()
        {
            if (itemsControlScene.Instantiate() is ItemsControl saved)
            {
                saved.Name = "Saved";
                itemsControlContainer?.AddChild(saved);
                savedFeed = saved;
                saved.IsCustomFeed = true;
            }
        }

        /// <summary>
        /// Only the first discovered URL is subscribed and the rest are ignored; an empty list
        /// shows a dialog instead.
        /// </summary>
        private void OnNewFeedsFound(List<string> urls)
        {
            ServiceManager.Current.UserNotificationService.Notify($"Feeds found: {urls.Count}");
            var url = urls.FirstOrDefault();
            if (url == null)
            {
                ServiceManager.Current.UserNotificationService.ShowAcceptDialog("No feeds found for this Url");
            }
            else
            {
                ServiceManager.Current.PersistenceService.AddIncomingFeed(url);
                newFeedInput.Text = "";
                ServiceManager.Current.UserNotificationService.Notify("Feed successfully subscribed", UserNotificationService.NotificationType.Success, addingFeedsNotificationId);
                // Selects the last tab, which is where AddNewFeedTab appends feed tabs.
                itemsControlContainer.CurrentTab = itemsControlContainer.GetChildren().Count - 1;
            }
        }

        private void AddNewFeedTab(IncomingFeed feed)
        {
            if (itemsControlScene.Instantiate() is ItemsControl itemsControl)
            {
                // The tab title is the feed title cut by Utils.Truncate to 20, while the URL stays
                // the key used to match tabs to feeds.
                itemsControl.Name = Utils.Truncate(feed.Title, 20);
                itemsControl.FeedUrl = feed.Url;
                itemsControlContainer?.AddChild(itemsControl);
                itemsControl.SetData(feed.Items);
            }
        }

        private void RefreshFeedListHandler(bool incoming)
        {
            // Events with incoming set to false do not concern incoming feeds and are ignored.
            if (!incoming) return;
            RefreshFeedList();
            GD.Print("Refreshed feed list");
        }

        private void RefreshFeedList()
        {
            // This uses a very naive algorithm but the collection sizes are likely to be very small so it shouldn't matter
            
            var feedList = ServiceManager.Current.PersistenceService.GetIncomingFeeds();
            var existingChildren = itemsControlContainer.GetChildren();
            // Remove any feeds that no longer in our list of feeds
            var filters = ServiceManager.Current.PersistenceService.GetFilters();
            foreach (var child in existingChildren)
            {
                // Only feed tabs can be removed: custom tabs and children that are not
                // ItemsControl are skipped.
                if (child is not ItemsControl tab || tab.IsCustomFeed) continue;
                if (feedList.All(f => f.Url != tab.FeedUrl))
                {
                    tab.QueueFree();
                }
            }
            // Add new feeds that aren't already in our list of feed tabs
            foreach (var feed in feedList)
            {
                // Resetting first makes the filters run on the unfiltered items, so they do not
                // stack on the results of an earlier refresh.
                feed.ResetFilters();
                foreach (var filter in filters)
                {
                    feed.ApplyFilter(filter);
                }
                // A tab is added only when no existing ItemsControl already has this feed's URL.
                if (existingChildren.All(c => c is not ItemsControl x || x.FeedUrl != feed.Url))
                {
                    AddNewFeedTab(feed);
                }
            }

            UpdateCustomFeeds();
        }

        private void UpdateCustomFeeds()
        {
            var filters = ServiceManager.Current.PersistenceService.GetFilters();
            // All feeds' items are flattened into one list, and then every filter is applied in
            // order through filter.ApplyTo, with no check of filter.Feeds as ApplyFilter does.
            var incomingFeeds = ServiceManager.Current.PersistenceService.GetIncomingFeeds().SelectMany(f => f.Items).ToList();
            foreach (var filter in filters)
            {
                incomingFeeds = filter.ApplyTo(incomingFeeds); 
            }
            combinedFeed.SetData(incomingFeeds);
            var saved = ServiceManager.Current.PersistenceService.GetSavedItems();
            // The Saved tab is created on demand the first time saved items exist; nothing here
            // removes it when they are gone.
            if (savedFeed == null)
            {
                if (saved.Any())
                {
                    AddSavedFeed();
                } 
            }
            savedFeed?.SetData(saved);
        }

        private void UpdateFeed(bool incoming, string feedId)
        {
            if (!incoming) return;
            // Refresh the item tab
            var filters = ServiceManager.Current.PersistenceService.GetFilters();
            // A filter for All changes every feed's tab.
            foreach (var incomingFeed in ServiceManager.Current.PersistenceService.GetIncomingFeeds().Where(f => f.Url == feedId || feedId == IncomingFeed.AllFeedsLabel))
            {
                // For each matching feed, its tab is found by URL, the feed's filters are reset
                // and reapplied, and the filtered items are pushed to the tab.
                foreach (var child in itemsControlContainer.GetChildren())
                {
                    if (child is not ItemsControl itemsControl || itemsControl.FeedUrl != incomingFeed.Url) continue;
                    incomingFeed.ResetFilters();
                    foreach (var filter in filters)
                    {
                        incomingFeed.ApplyFilter(filter);
                    }
                    itemsControl.SetData(incomingFeed.Items);
                }
            }

            UpdateCustomFeeds();
        }
    }
}
