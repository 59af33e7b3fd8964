/*
 * Lets the user edit a published feed's title, description and expiry period, then saves those
 * edits to the server and to the local cache. The Feed setter fills the inputs, so it only works
 * after _Ready has fetched the nodes. SaveChanges runs on submit, when the control is hidden and
 * when it leaves the tree. It does nothing unless at least one input differs from the feed. Delete
 * asks for confirmation first, then emits Deleted with the feed id so the parent can remove it.
 */
using Godot;
using System;
using Porifera.Services;
using Porifera;

namespace Porifera
{
	public partial class EditOutgoingControl : Control
	{
		LineEdit titleBox;
		LineEdit descriptionBox;
		SpinBox expiryBox;
		OutgoingFeed feed;
		LineEdit urlValueLabel;

		[Signal]
		public delegate void DeletedEventHandler(string feedId);

		public override void _Ready()
		{
			titleBox = GetNode<LineEdit>("MarginContainer/VBoxContainer/InputContainer/TitleInput");
			descriptionBox = GetNode<LineEdit>("MarginContainer/VBoxContainer/InputContainer/DescriptionInput");
			expiryBox = GetNode<SpinBox>("MarginContainer/VBoxContainer/InputContainer/HBoxContainer/SpinBox");
			urlValueLabel = GetNode<LineEdit>("MarginContainer/VBoxContainer/InputContainer/HBoxContainer2/UrlValueLabel");

			// visibility_changed fires on both show and hide, so OnHidden checks Visible and saves
			// only when the control is hidden.
			Connect("visibility_changed", new Callable(this, nameof(OnHidden)));
		}

		public override void _ExitTree()
		{
			SaveChanges();
			base._ExitTree();
		}

		public OutgoingFeed Feed
		{
			get => feed;
			set
			{
				feed = value;
				titleBox.Text = feed.Title;
				descriptionBox.Text = feed.Description;
				// The spin box holds whole or fractional days, for example 7 for a one-week
				// expiry, and SaveChanges turns it back with TimeSpan.FromDays.
				expiryBox.Value = feed.ExpiryPeriod.TotalDays;
				Name = Utils.Truncate(feed.Title, 10);
				urlValueLabel.Text = feed.Url;
			}
		}

		public void OnSubmitButtonPressed()
		{
			SaveChanges();
			ServiceManager.Current.UserNotificationService.Notify($"Saved published feed {feed.Title}", UserNotificationService.NotificationType.Success);
		}


		public void OnDeleteButtonPressed()
		{
			var service = ServiceManager.Current.UserNotificationService;
			service.ShowConfirmDialog("Delete selected feed?", () =>
			{
				service.Notify($"Deleted published feed {feed.Title}", UserNotificationService.NotificationType.Info);
				// Emit signal so parent can remove and cleanup.
				EmitSignal(nameof(Deleted), feed.FeedId.ToString());
			});
		}

		public void OnBrowserButtonPressed()
		{
			OS.ShellOpen(feed.Url);
		}

		public void OnClipboardButtonPressed()
		{
			DisplayServer.ClipboardSet(feed.Url);
		}

		void SaveChanges()
		{
			// HasChanges is true when feed is null, so the null check is what stops the writes
			// below.
			if (!HasChanges() || feed == null) return;

			feed.Title = titleBox.Text;
			feed.Description = descriptionBox.Text;
			feed.ExpiryPeriod = TimeSpan.FromDays(expiryBox.Value);
			Name = titleBox.Text;

			// The server update is not awaited: a failure only raises an error notification, and
			// the local cache is updated either way.
			ServiceManager.Current.ApiService.UpdateFeed(feed).ContinueWith(t =>
			{
				if (t.IsFaulted) ServiceManager.Current.UserNotificationService.Notify($"Failed to send published feed {feed.Title} to the server", UserNotificationService.NotificationType.Error);
			});

			// Persist local cache too
			ServiceManager.Current.PersistenceService.UpdateFeed(feed);
		}

		/// <summary>
		/// A 7-day ExpiryPeriod and a spin value of 7 compare equal, so expiry alone does not count
		/// as a change.
		/// </summary>
		bool HasChanges() => feed?.Title != titleBox.Text || feed?.Description != descriptionBox.Text || feed?.ExpiryPeriod != TimeSpan.FromDays(expiryBox.Value);

		void OnHidden()
		{
			if (!Visible) SaveChanges();
		}
	}
}
