/*
 * Shows the newest notification in a single slot and keeps older ones in a history list that opens
 * as a popup. AddNotification builds an item from the scene, moves whatever sits in the
 * last-notification slot into the history list, then places the new item in the slot.
 * RemoveNotification frees a matching item from either place and drops it from the items list.
 * Clicking the slot toggles the popup above the container and scrolls the history to the bottom.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Porifera.Services;

namespace Porifera;

public partial class NotificationContainer : VBoxContainer
{
    private PackedScene notificationItemScene = GD.Load<PackedScene>("res://NotificationItem.tscn");
    
    private Texture2D errorIcon = GD.Load<Texture2D>("res://Themes/error.png");
    private Texture2D warningIcon = GD.Load<Texture2D>("res://Themes/warning.png");
    private Texture2D successIcon = GD.Load<Texture2D>("res://Themes/success.png");
    private Texture2D infoIcon = GD.Load<Texture2D>("res://Themes/info.png");
    
    private Control lastNotification;
    private VBoxContainer itemList;
    private Popup popup;
    private ScrollContainer scrollContainer;

    private List<NotificationItem> items;
    
    public override void _Ready()
    {
        lastNotification = GetNode<Control>("%LastNotification");
        lastNotification.GuiInput += OnLastNotificationInput;
        
        itemList = GetNode<VBoxContainer>("%HistoryList");
        // Hidden until the popup first opens.
        itemList.Visible = false;
        
        items = new List<NotificationItem>();
        
        popup = GetNode<Popup>("%HistoryPopup");
        scrollContainer = GetNode<ScrollContainer>("%ScrollContainer");
    }

    public void AddNotification(Guid id, string text, UserNotificationService.NotificationType type, string? buttonText = null,
        Action? buttonAction = null)
    {
        // Properties are set before the item enters the tree, so NotificationItem caches them and
        // applies them in its _Ready.
        var notification = notificationItemScene.Instantiate<NotificationItem>();
        
        notification.Id = id;
        notification.Text = text;
        notification.Created = DateTime.Now;
        notification.Icon = GetIcon(type);
        notification.ShowSpinner = type == UserNotificationService.NotificationType.Progress;
        notification.ButtonText = buttonText;
        notification.ButtonAction = buttonAction;
        notification.ShowButton = buttonAction != null;
        
        items.Add(notification);
        
        // Moves every current child, normally the single previous item, into the history, so the
        // slot only ever holds the newest notification.
        foreach (var child in lastNotification.GetChildren())
        {
            lastNotification.RemoveChild(child);
            itemList.AddChild(child);
        }
        
        lastNotification.AddChild(notification);
    }

    public void RemoveNotification(Guid id)
    {
        foreach (var child in itemList.GetChildren())
        {
            if (child is NotificationItem item && item.Id == id)
            {
                // QueueFree also detaches the node from the history list at the end of the frame.
                child.QueueFree();
            }
        }

        if (lastNotification.GetChildren().FirstOrDefault() is NotificationItem notification && notification.Id == id)
        {
            // Removed right away so a later AddNotification in the same frame does not move this
            // item into the history.
            lastNotification.RemoveChild(notification);
            notification.QueueFree();
        }
        
        // If no id matches, FirstOrDefault gives null and Remove returns false without throwing.
        items.Remove(items.FirstOrDefault(i => i.Id == id));
    }

    private void OnLastNotificationInput(InputEvent inputEvent)
    {
        if (inputEvent is InputEventMouseButton && inputEvent.IsPressed())
        {
            var thisRect = GetGlobalRect();

            var position = thisRect.Position;
            var viewportHeight = GetViewportRect().Size.y / 2;
            
            position.y = 0;
            // The popup's top edge is at half the viewport height, aligned with the container's
            // left edge.
            popup.Position = new Vector2i((int)position.x, (int)viewportHeight);

            // Height runs from mid-viewport down to the container's top: with an 800-pixel
            // viewport and the container at y 700, the popup starts at 400 and is 300 high.
            var newSize = new Vector2i((int)thisRect.Size.x, (int)(thisRect.Position.y - viewportHeight));
            popup.Size = newSize;
            
            if (!popup.Visible)
            {
                itemList.Visible = true;
                popup.Popup();
            }
            else
            {
                popup.Hide();
            }
            
            // Waits until after rendering so MaxValue reflects the laid-out list, then scrolls to
            // the bottom, where the latest history entry is.
            Utils.AfterRender(this, () => scrollContainer.ScrollVertical = (int)scrollContainer.GetVScrollBar().MaxValue);
        }
    }

    private Texture2D GetIcon(UserNotificationService.NotificationType type)
    {
        // Progress uses the info icon, and the spinner marks it; an undefined enum value throws.
        return type switch
        {
            UserNotificationService.NotificationType.Info => infoIcon,
            UserNotificationService.NotificationType.Warning => warningIcon,
            UserNotificationService.NotificationType.Error => errorIcon,
            UserNotificationService.NotificationType.Progress => infoIcon,
            UserNotificationService.NotificationType.Success => successIcon,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }
}
