/*
 * Shows one feed item as a collapsible row: a header with title and timestamp, an HTML body
 * converted to BBCode, a link button, a save/delete button and a republish selector. _Ready
 * fetches the child nodes, sets isReady and renders if Data was already assigned. After that,
 * setting Data or WasRead re-renders through UpdateState, which reads display and offline settings
 * from the persistence service each time. The control listens to the service's FeedChanged event
 * until it leaves the tree. The static TimeStampWidth is shared by every instance and holds the
 * widest timestamp measured so far.
 */
using Godot;
using System;
using System.Collections.Generic;

using Porifera.Services;


namespace Porifera
{
	public partial class ItemControl : Control
	{
		private ItemData data;
		private bool expanded;

		private RichTextLabel titleBox;
		private RichTextLabel timeStamp;
		private RichTextLabel contentBox;

		private Button linkButton;
		private Button saveButton;
		private ColorRect colorRect;

		private bool wasRead;

		private bool isReady = false;

		private HBoxContainer headerContainer;
		private MultiSelectorControl outGoingSelector;
		List<MultiSelectorPanel.MultiSelectorItem> outGoingOptions;

		public string DisplayText { get; private set; }
		public static int TimeStampWidth { get; set; }

		private bool IsSaved;

		public override void _Ready()
		{
			titleBox = GetNode<RichTextLabel>("%Title");
			timeStamp = GetNode<RichTextLabel>("%TimeStamp");
			headerContainer = GetNode<HBoxContainer>("%Header");

			contentBox = GetNode<RichTextLabel>("%Content");
			linkButton = GetNode<Button>("%LinkButton");
			saveButton = GetNode<Button>("%SaveButton");
			colorRect = GetNode<ColorRect>("%ColorRect");

			// data is still null here if Data is assigned only after the node enters the tree.
			outGoingOptions = ServiceManager.Current.PersistenceService.GetPublishOptions(data);
			ServiceManager.Current.PersistenceService.FeedChanged += OnFeedChanged;

			contentBox.Visible = expanded;

			outGoingSelector = new MultiSelectorControl
			{
				Text = "Republish",
				Options = outGoingOptions
			};

			outGoingSelector.Connect("OptionsChanged", new Callable(this, nameof(OnOutgoingOptionsChanged)));
			headerContainer.AddChild(outGoingSelector);

			// UpdateState returns early until this flag is set, so a Data assigned before _Ready
			// is rendered here instead.
			isReady = true;
			if (data != null)
				UpdateState();
		}

		public override void _ExitTree()
		{
			base._ExitTree();
			// Unsubscribing stops the service from calling back into a control that has left the
			// tree.
			ServiceManager.Current.PersistenceService.FeedChanged -= OnFeedChanged;
		}

		public bool WasRead
		{
			get => wasRead; set
			{
				wasRead = value;
				UpdateState();
			}
		}

		public ItemData Data
		{
			get => data;
			set
			{
				data = value;
				// A null titleBox means _Ready has not run yet; _Ready renders the item later.
				if (titleBox == null) return;
				UpdateState();
			}
		}

		public void UpdateState()
		{
			if (!isReady) return;

			bool showDate = ServiceManager.Current.PersistenceService.ShowDate;
			bool showTime = ServiceManager.Current.PersistenceService.ShowTime;
			string dateFormat = ServiceManager.Current.PersistenceService.DateFormat;
			string timeFormat = ServiceManager.Current.PersistenceService.TimeFormat;

			// Example: with ShowDate off and ShowTime on, the text is a space followed by the
			// time; with both off it is a single space.
			string timeText = $"{(showDate ? data.PublishDate.ToString(dateFormat) : "")} {(showTime ? data.PublishDate.ToString(timeFormat) : "")}";
			Vector2 size = GetThemeDefaultFont().GetStringSize(timeText);
			// The shared width only grows: if an earlier item measured 120 pixels and this one 90,
			// every timestamp keeps a minimum of 120.
			TimeStampWidth = Math.Max(TimeStampWidth, (int)size.x);
			timeStamp.CustomMinimumSize = new Vector2i(TimeStampWidth, 0);

			// The body is converted only while the box is empty, so a later Data with different
			// content keeps the first text; DisplayText stays null when Content is empty.
			if (string.IsNullOrEmpty(contentBox.Text) && !string.IsNullOrEmpty(data.Content))
			{
				DisplayText = HtmlConversionService.ConvertHtmlToBbcode(data.Content);
				contentBox.Text = DisplayText;
			}

			if (WasRead)
			{
				titleBox.Text = "[url][color=#999999]" + data.Title + "[/color][/url]";
				timeStamp.Text = "[url][color=#999999]" + timeText + "[/color][/url]";
				linkButton.AddThemeColorOverride("LinkColour", Colors.WebPurple);
			}
			else
			{
				titleBox.Text = "[url][color=white]" + data.Title + "[/color][/url]";
				timeStamp.Text = "[url][color=white]" + timeText + "[/color][/url]";
				linkButton.AddThemeColorOverride("LinkColour", Colors.Blue);
			}

			if (data.HighlightColor != null)
			{
				colorRect.Color = (Color)data.HighlightColor;
				colorRect.Visible = true;
			}
			else
			{
				colorRect.Visible = false;
			}

			// Offline mode swaps the republish selector for the save button.
			outGoingSelector.Visible = !ServiceManager.Current.PersistenceService.StayOffline;
			saveButton.Visible = ServiceManager.Current.PersistenceService.StayOffline;

			// The cached flag decides whether OnSaveButtonPressed saves or deletes.
			IsSaved = ServiceManager.Current.PersistenceService.IsSaved(data);
			saveButton.Text = IsSaved ? "Delete" : "Save";
		}

		public void OnExpandButtonClicked(Variant meta)
		{
			contentBox.Visible = !expanded;
			expanded = !expanded;

			if (ServiceManager.Current.PersistenceService.MarkReadOnExpand)
			{
				MarkAsRead();
			}
		}

		public void OnLinkButtonPressed()
		{
			WasRead = true;
			ServiceManager.Current.PersistenceService.MarkItemRead(data);
			linkButton.AddThemeColorOverride("LinkColour", Colors.WebPurple);
			if (IsWebLink(data.Link))
				OS.ShellOpen(data.Link);
		}

		private static bool IsWebLink(string link)
		{
			// Only absolute http and https URIs pass, so relative paths and other schemes are
			// never handed to ShellOpen.
			return Uri.TryCreate(link, UriKind.Absolute, out Uri uri)
				&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
		}

		/// <summary>
		/// The button label changes only when UpdateState runs again.
		/// </summary>
		public void OnSaveButtonPressed()
		{
			if (IsSaved)
			{
				ServiceManager.Current.PersistenceService.DeleteSavedItem(data);
			}
			else
			{
				ServiceManager.Current.PersistenceService.SaveItem(data);
			}
		}

		public void MarkAsRead()
		{
			WasRead = true;
			ServiceManager.Current.PersistenceService.MarkItemRead(data);
		}

		public void OnOutgoingOptionsChanged(string id, Godot.Collections.Dictionary<string, bool> options)
		{
			ServiceManager.Current.PersistenceService.SetPublishOptions(data, options);
			outGoingOptions = ServiceManager.Current.PersistenceService.GetPublishOptions(data);
		}

		public void OnContentMetaClicked(Variant meta)
		{
			if (meta.VariantType != Variant.Type.String)
				return;

			// Every double quote is removed, not only surrounding ones, before the link is
			// checked.
			var link = meta.AsString().Replace("\"", "");
			if (IsWebLink(link))
				OS.ShellOpen(link);
		}

		private void OnFeedChanged(bool incoming, string feedId)
		{
			// Incoming feed changes are ignored; only outgoing ones rebuild the selector's
			// options.
			if (incoming) return;

			outGoingOptions = ServiceManager.Current.PersistenceService.GetPublishOptions(data);
			outGoingSelector.Options = outGoingOptions;
		}
	}
}
