/*
 * Shows one feed's items as instances of the item scene, newest first, in a scroll container. Data
 * passed to SetData before _Ready is only buffered in items, and _Ready then replays it. The
 * control also refreshes every item when persisted view settings change, unsubscribes from the
 * feed after confirmation, and marks all shown items as read.
 */
using Godot;
using Porifera.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Porifera
{
    public partial class ItemsControl : Control
    {
        private PackedScene itemScene;
        private Control itemContainer;
        private Button unsubButton;

        public Guid FeedId { get; set; }
        public string FeedUrl { get; set; }

        /// <summary>
        /// Holds the current items sorted by descending PublishDate; it is also the buffer for data
        /// set before the node is ready.
        /// </summary>
        private IList<ItemData> items;
        private bool isReady = false;

        private bool isCustomFeed = false;

        public override void _Ready()
        {
            itemScene = GD.Load<PackedScene>("res://ItemControl.tscn");

            itemContainer = GetNode<Control>("VBoxContainer/ScrollContainer/ItemContainer");

            unsubButton = GetNode<Button>("%UnsubscribeButton");
            isReady = true;

            if (items != null)
            {
                SetData(items);
            }

            ServiceManager.Current.PersistenceService.ViewSettingsChanged += UpdateAllItems;
        }

        public override void _ExitTree()
        {
            base._ExitTree();
            ServiceManager.Current.PersistenceService.ViewSettingsChanged -= UpdateAllItems;
        }


        /// <summary>
        /// Must be set after _Ready, because the setter uses unsubButton, which _Ready assigns.
        /// Setting false does not show the button again.
        /// </summary>
        public bool IsCustomFeed
        {
            get => isCustomFeed;
            set
            {
                isCustomFeed = value;
                if(value == true)
                    unsubButton.Visible = false;
            }
        }

        public void SetData(IList<ItemData> data)
        {
            // The sorted copy is taken before items is cleared, because _Ready passes items itself
            // as data and clearing first would empty the input.
            var sortedData = new List<ItemData>(data.OrderByDescending(i => i.PublishDate));
            if (items == null)
                items = new List<ItemData>();
            items.Clear();

            if (isReady == false)
            {
                Utils.AddRange(items, sortedData);
                return;
            }
            
            // QueueFree defers deletion, so the old item controls stay in the container until the
            // end of the frame.
            foreach (Node child in itemContainer.GetChildren())
            {
                if (child is ItemControl item)
                {
                    item.QueueFree();
                }
            }

            if (isReady && sortedData.Any())
            {
                AddData(sortedData);
            }
        }

        private void AddData(IList<ItemData> feedItems)
        {
            if (feedItems.Any() == false)
                return;

            // items was just cleared by SetData, so after this it holds exactly feedItems, and the
            // loop below builds one control per entry.
            Utils.AddRange(items, feedItems);

            foreach (var item in items)
            {
                try
                {
                    var itemControl = itemScene.Instantiate<ItemControl>();
                    if (itemControl == null)
                    {
                        GD.Print("ERROR: failed to create item instance");
                        continue;
                    }
                    itemControl.Data = item;
                    // The persistence service checks each control before it joins the tree.
                    ServiceManager.Current.PersistenceService.CheckEachItem(new[] { itemControl });
                    itemContainer.AddChild(itemControl);
                }
                catch (Exception ex)
                {
                    GD.Print(ex.Message);
                    continue;
                }
            }
            // The count can still include controls queued for freeing in SetData.
            GD.Print("Feed updated, items: ", itemContainer.GetChildCount());
        }

        private void OnUnsubscribeButtonPressed()
        {
            if (FeedUrl != null)
            {
                // The title is read once here and captured, so the confirm callback uses it even
                // after the feed is removed.
                var feedName = ServiceManager.Current.PersistenceService.GetIncomingFeed(FeedUrl).Title;
                ServiceManager.Current.UserNotificationService.ShowConfirmDialog(
                    $"Unsubscribe from {feedName}",
                    () =>
                    {
                        ServiceManager.Current.UserNotificationService.Notify($"Unsubscribed from feed {feedName}", UserNotificationService.NotificationType.Info);
                        ServiceManager.Current.PersistenceService.RemoveIncomingFeed(FeedUrl);
                    }
                    );
            }
        }

        private void OnMarkAllReadButtonPressed()
        {
            foreach (Node child in itemContainer.GetChildren())
            {
                if (child is ItemControl item)
                {
                    item.MarkAsRead();
                }
            }
        }

        private void UpdateAllItems()
        {
            // TimeStampWidth is static, so this reset affects every ItemControl, not only those in
            // this container.
            ItemControl.TimeStampWidth = 0;
            // The handler is removed in _ExitTree, before the container is freed.
            if (IsInstanceValid(itemContainer) == false)
                return;
            foreach (Node child in itemContainer.GetChildren())
            {
                if (child is ItemControl item)
                    item.UpdateState();
            }
        }
    }
}
