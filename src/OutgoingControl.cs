using System;
using System.Linq;
using Godot;
using Porifera.Services;

namespace Porifera
{
    public partial class OutgoingControl : VBoxContainer
    {
        private PackedScene editOutgoingControlScene;
        private TabContainer feedsContainer;

        public override void _Ready()
        {
            editOutgoingControlScene = GD.Load<PackedScene>("res://EditOutgoingControl.tscn");
            feedsContainer = GetNode<TabContainer>("FeedsContainer");

            RefreshFeedList();
            // Detached in _ExitTree so the services stop calling into a freed node.
            ServiceManager.Current.PersistenceService.FeedListChanged += RefreshFeedListHandler;
            ServiceManager.Current.AuthenticationService.LoggedIn += OnLoggedIn;
        }

        public override void _ExitTree()
        {
            base._ExitTree();
            ServiceManager.Current.PersistenceService.FeedListChanged -= RefreshFeedListHandler;
            ServiceManager.Current.AuthenticationService.LoggedIn -= OnLoggedIn;
        }

        public void OnNewFeedButtonPressed()
        {
            var feedId = Guid.NewGuid();
            // The address is the one GetMyFeeds builds for the server's copy.
            var feed = new OutgoingFeed(feedId, AuthenticationService.FeedBaseUri + feedId, "New feed", "", TimeSpan.FromDays(7));
            ServiceManager.Current.PersistenceService.AddOutgoingFeed(feed);
            ServiceManager.Current.ApiService.CreateFeed(feed).ContinueWith(t => { });
        }

        private void OnFeedDeleted(string feedId)
        {
            var id = Guid.Parse(feedId);
            ServiceManager.Current.ApiService.DeleteFeed(id).ContinueWith(t => { });
            ServiceManager.Current.PersistenceService.RemoveOutGoingFeed(id);
            foreach (var tab in feedsContainer.GetChildren().OfType<EditOutgoingControl>().Where(c => c.Feed?.FeedId == id))
            {
                // Fields set back from the feed leave no edit for _ExitTree to save, which would add the feed again.
                tab.Feed = tab.Feed;
                tab.QueueFree();
            }
        }

        /// <summary>
        /// After sign-in the server's feeds that are not held here are added; those held here stay,
        /// since the local copy is the one that is pushed.
        /// </summary>
        private void OnLoggedIn()
        {
            ServiceManager.Current.ApiService.GetMyFeeds().ContinueWith(t =>
            {
                var held = ServiceManager.Current.PersistenceService.GetOutgoingFeeds().ToList();
                ServiceManager.Current.PersistenceService.SynchroniseOutgoing(held.Concat(t.Result.Where(f => held.All(h => h.FeedId != f.FeedId))));
            });
        }

        private void RefreshFeedListHandler(bool incoming)
        {
            // Changes to the incoming list are ignored here.
            if (incoming) return;
            RefreshFeedList();
        }

        private void RefreshFeedList()
        {
            foreach (var child in feedsContainer.GetChildren())
            {
                child.QueueFree();
            }

            foreach (var feed in ServiceManager.Current.PersistenceService.GetOutgoingFeeds())
            {
                if (editOutgoingControlScene.Instantiate() is not EditOutgoingControl tab) continue;
                // The tab enters the tree first, so the Feed setter finds the fields that _Ready
                // looked up.
                feedsContainer.AddChild(tab);
                tab.Feed = feed;
                tab.Deleted += OnFeedDeleted;
            }
        }
    }
}
