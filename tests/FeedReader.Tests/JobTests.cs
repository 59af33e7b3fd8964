/*
 * End-to-end tests that drive the reader's Main as a user would. Each test fills the views'
 * fields, calls their handlers directly or through App.Call, and runs frames until the expected
 * state shows. All tests share the one App fixture, its server and its Main. Subscriptions,
 * published feeds and filters made by one test stay for the next, and tests that change settings
 * put them back in finally blocks. Helpers read private fields by reflection, subscribe through
 * the add-feed box, answer the shared dialogs and sign in through the online indicator. The
 * server's copy of published feeds is read from its MyFeeds endpoint with the saved token.
 */
using System.Diagnostics;
using System.Text;
using Godot;
using Newtonsoft.Json;
using Porifera;
using Porifera.Filters;
using Porifera.Services;
using Xunit;

namespace FeedReader.Tests;

/// <summary>
/// Each job started from Main as the scenes would: inputs set, the handler called, frames run.
/// </summary>
[Collection("App")]
public class JobTests
{
	private readonly App app;
	/// <summary>
	/// Resolved when each test instance is made, after the fixture has set XDG_DATA_HOME, so it
	/// names the run's own data file.
	/// </summary>
	private readonly string dataFile = ProjectSettings.GlobalizePath("user://PersistentData");

	public JobTests(App app)
	{
		this.app = app;
	}

	/// <summary>
	/// Read through ServiceManager.Current on each access, so it is always the current run's
	/// service.
	/// </summary>
	private static PersistenceService Persistence => ServiceManager.Current.PersistenceService;
	private IncomingControl Incoming => View<IncomingControl>("incomingControl");
	/// <summary>
	/// The texts of the notices the container holds, read from its private items list.
	/// </summary>
	private IEnumerable<string> Notices => App.Get<List<NotificationItem>>(app.Main.NotificationContainer, "items").Select(n => n.Text);

	/// <summary>
	/// Reads one of Main's fields by name, for example "incomingControl".
	/// </summary>
	private T View<T>(string field) => App.Get<T>(app.Main, field);

	/// <summary>
	/// Runs one frame between checks, so work queued for the frame thread can finish.
	/// </summary>
	private void Until(Func<bool> condition) => App.Until(condition, app.Tree.Process);

	/// <summary>
	/// Finds a feed tab by its feed URL, or by node name for tabs with no URL such as Combined and
	/// Saved; freed tabs are skipped, since they can still be listed among the children.
	/// </summary>
	private ItemsControl Tab(string feedUrlOrName) => Incoming.GetNode<TabContainer>("FeedControl").GetChildren().OfType<ItemsControl>()
		.FirstOrDefault(t => GodotObject.IsInstanceValid(t) && (t.FeedUrl ?? t.Name) == feedUrlOrName);

	/// <summary>
	/// Runs one frame before reading, then returns the item rows of the tab's container in child
	/// order.
	/// </summary>
	private List<ItemControl> Rows(ItemsControl tab)
	{
		app.Tree.Process();
		return tab.GetNode<Control>("VBoxContainer/ScrollContainer/ItemContainer").GetChildren().OfType<ItemControl>().ToList();
	}

	private List<string> Titles(ItemsControl tab) => Rows(tab).Select(r => r.Data.Title).ToList();

	/// <summary>
	/// The title label's text, with the markup that shows whether the row was read, such as the
	/// #999999 grey checked below.
	/// </summary>
	private static string Title(ItemControl row) => row.GetNode<RichTextLabel>("%Title").Text;

	/// <summary>
	/// The discovery thread clears the box once the tabs are made.
	/// </summary>
	private ItemsControl Subscribe(string url, string typed = null)
	{
		var input = Incoming.GetNode<TextEdit>("HBoxContainer/TextEdit");
		// typed lets a test enter a page or a bare host, while the wait is still for the tab of
		// the feed URL that discovery should find.
		input.Text = typed ?? url;
		Incoming.OnAddFeedPressed();
		// Both must hold: the box cleared and the URL's tab present.
		Until(() => input.Text == "" && Tab(url) != null);
		return Tab(url);
	}

	private void Confirm()
	{
		// Waits for the shared confirmation dialog, hides it and emits confirmed as its OK button
		// would, so the action given to the dialog runs.
		var dialog = app.Main.ConfirmationDialog;
		Until(() => dialog.Visible);
		dialog.Hide();
		dialog.EmitSignal("confirmed");
	}

	/// <summary>
	/// OK, or "cancelled" for the dialog's close button and Escape.
	/// </summary>
	private string Accept(string signal = "confirmed")
	{
		var dialog = app.Main.AcceptDialog;
		Until(() => dialog.Visible);
		dialog.Hide();
		dialog.EmitSignal(signal);
		// The dialog's text is returned so tests can check which message was raised.
		return dialog.DialogText;
	}

	private static string Printed(Action action)
	{
		var console = Console.Out;
		var printed = new StringWriter();
		Console.SetOut(printed);
		try
		{
			action();
		}
		finally
		{
			Console.SetOut(console);
		}
		return printed.ToString();
	}

	/// <summary>
	/// Signs in with the online indicator once, and waits for the server's list that follows.
	/// </summary>
	private void SignIn()
	{
		// Starts true when a user is already signed in; otherwise the first FeedListChanged raised
		// with a false argument sets it. Either way the wait also needs the indicator to read
		// Online.
		var synchronised = ServiceManager.Current.AuthenticationService.IsLoggedIn;
		PersistenceService.OnFeedListChanged handler = incoming => synchronised |= !incoming;
		Persistence.FeedListChanged += handler;
		app.Main.OnOnlineIndicatorPressed();
		Until(() => synchronised && View<Button>("onlineIndicator").Text == "Online");
		Persistence.FeedListChanged -= handler;
	}

	private string ServerFeeds()
	{
		using var http = new System.Net.Http.HttpClient();
		// The saved token goes in as a bearer header, and the raw JSON text is returned; callers
		// only search it for substrings.
		http.DefaultRequestHeaders.Authorization = new("Bearer", Persistence.AuthToken);
		return http.GetStringAsync(app.Server + "api/Feed/MyFeeds").Result;
	}

	/// <summary>
	/// Signs in, presses the new-feed button and takes the one outgoing feed that was not there
	/// before; Single throws if the press adds none or several. Then it waits until the server
	/// lists the feed's id.
	/// </summary>
	private OutgoingFeed Publish()
	{
		SignIn();
		var before = Persistence.GetOutgoingFeeds().ToList();
		View<OutgoingControl>("outgoingControl").OnNewFeedButtonPressed();
		var feed = Persistence.GetOutgoingFeeds().Except(before).Single();
		Until(() => ServerFeeds().Contains(feed.FeedId.ToString()));
		return feed;
	}

	private EditOutgoingControl EditTab(Guid feedId)
	{
		var tabs = View<OutgoingControl>("outgoingControl").GetNode<TabContainer>("FeedsContainer");
		// Waits until exactly one live edit tab holds the feed before returning it.
		Until(() => tabs.GetChildren().OfType<EditOutgoingControl>().Count(t => GodotObject.IsInstanceValid(t) && t.Feed.FeedId == feedId) == 1);
		return tabs.GetChildren().OfType<EditOutgoingControl>().Single(t => t.Feed.FeedId == feedId);
	}

	/// <summary>
	/// Opens a new filter form, which is the last one in the container, and fills the name, the
	/// query and the colour box. It ticks the check box keyed by feed (a feed URL or
	/// IncomingFeed.AllFeedsLabel here; null ticks none) and presses save. The form is returned so
	/// a test can change and save it again or delete it.
	/// </summary>
	private FilterControl SaveFilter(string name, string query, string feed, bool colour = false)
	{
		var filters = View<FiltersControl>("filtersControl");
		filters.OnNewFilterButtonPressed();
		var form = filters.GetNode<TabContainer>("FiltersContainer").GetChildren().OfType<FilterControl>().Last();
		App.Get<LineEdit>(form, "filterNameLineEdit").Text = name;
		App.Get<LineEdit>(form, "queryLineEdit").Text = query;
		App.Get<CheckBox>(form, "colourCheckbox").ButtonPressed = colour;
		if (feed != null) App.Get<Godot.Collections.Dictionary<string, CheckBox>>(App.Get<MultiSelectorPanel>(form, "optionsPanel"), "checkBoxes")[feed].ButtonPressed = true;
		form.OnSaveButtonPressed();
		return form;
	}

	[Fact]
	public void Job01_StartShowsTheViewsAndTheSavedSubscriptions()
	{
		// The load notice counts the one seeded URL.
		Until(() => Notices.Contains("Loaded 1 subscribed feeds"));
		Assert.Contains("Start item", Titles(Tab(app.StartFeed)));
		var views = new[] { "incomingControl", "outgoingControl", "filtersControl", "settingsControl" }.Select(View<Control>).ToList();
		// Of the four views only incoming is visible, and all four sit under ContentContainer.
		Assert.Equal(new[] { true, false, false, false }, views.Select(v => v.Visible));
		Assert.All(views, v => Assert.Same(app.Main.GetNode("%ContentContainer"), v.GetParent()));
	}

	/// <summary>
	/// Starts a second copy of the example program with its own data folder holding the signed-in
	/// token and one outgoing feed, and checks what that copy pushes to the server.
	/// </summary>
	[Fact]
	public void Job01_11_RestartReusesTheSavedTokenAndPushesFeedsThatExpired()
	{
		SignIn();
		// Expiry is one day: the stale item is dated two days back, while the recent item has no
		// date set here.
		var feed = new OutgoingFeed(Guid.NewGuid(), app.Server + "api/feed/expiring", "Expiring", "", TimeSpan.FromDays(1));
		feed.AddItems(new[] { new ItemData { Title = "Stale item", RepublishDate = DateTime.Now.AddDays(-2) }, new ItemData { Title = "Recent item" } });
		var data = Directory.CreateTempSubdirectory().FullName;
		var saved = Path.Combine(data, "godot", "app_userdata", "FeedReader", "PersistentData");
		Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
		// Written in the shape the saved data is read in: the token under AuthToken, the name the
		// anonymous member takes, and the feeds under outgoingFeeds.
		File.WriteAllText(saved, JsonConvert.SerializeObject(new { Persistence.AuthToken, outgoingFeeds = new[] { feed } }));

		var output = new StringBuilder();
		// The child inherits this process's environment, FEEDS_SERVER and the PATH with
		// stubs/browser included, with only XDG_DATA_HOME replaced. Its input is redirected so the
		// test can close it before waiting for exit.
		using var restart = Process.Start(new ProcessStartInfo("dotnet", App.Built("example", "Example")) { RedirectStandardInput = true, RedirectStandardOutput = true, Environment = { ["XDG_DATA_HOME"] = data } })!;
		// Lines arrive on another thread, so the builder is locked for each write and for the
		// final read.
		restart.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
		restart.BeginOutputReadLine();
		// Runs no frames of this process; it only polls the server.
		App.Until(() => ServerFeeds().Contains("Recent item"));
		restart.StandardInput.Close();
		restart.WaitForExit();

		Assert.DoesNotContain("Stale item", ServerFeeds());
		// No browser sign-in was started: the saved token was accepted.
		lock (output) Assert.DoesNotContain("Listening", output.ToString());
	}

	[Fact]
	public void Job02_EachViewButtonShowsItsViewAloneAndReleasesTheOthers()
	{
		var views = new[] { "incomingControl", "outgoingControl", "filtersControl", "settingsControl" };
		var buttons = new[] { "incomingButton", "outgoingButton", "filterButton", "settingsButton" };
		// Each pair is a handler and the index of the view and button it should leave on; incoming
		// comes last, so Main ends as it started.
		foreach (var (handler, shown) in new[] { ("OnOutgoingButtonPressed", 1), ("OnFiltersButtonPressed", 2), ("OnSettingsButtonPressed", 3), ("OnIncomingButtonPressed", 0) })
		{
			// Every button is pressed first, so the check shows the handler released all the
			// others.
			foreach (var button in buttons) View<Button>(button).ButtonPressed = true;
			App.Call(app.Main, handler);
			Assert.Equal(views.Select((_, i) => i == shown), views.Select(v => View<Control>(v).Visible));
			Assert.Equal(buttons.Select((_, i) => i == shown), buttons.Select(b => View<Button>(b).ButtonPressed));
		}
	}

	[Fact]
	public void Job03_SubscribeFindsTheFeedOfAnAddressAPageOrARedditPath()
	{
		var own = App.Feeds.Serve("/own.xml", App.Rss("Own feed", "Own item"));
		// The tabs are made on the thread that runs the frames.
		var threads = new List<int>();
		// Records the thread of each feed-list change during the subscribe; the assertion requires
		// exactly one change, on the test thread that runs the frames.
		PersistenceService.OnFeedListChanged recorded = _ => threads.Add(Environment.CurrentManagedThreadId);
		Persistence.FeedListChanged += recorded;
		Assert.Contains("Own item", Titles(Subscribe(own)));
		Persistence.FeedListChanged -= recorded;
		Assert.Equal(new[] { Environment.CurrentManagedThreadId }, threads);
		// Entered as a host and port with no scheme or path; Subscribe waits for the alt.xml tab,
		// so discovery must reach it from the root page.
		Assert.Contains("Alternate item", Titles(Subscribe(App.Feeds.Url + "alt.xml", App.Feeds.Url.Replace("http://", "").TrimEnd('/'))));
		App.Feeds.Serve("/reddit/r/news", "<html><body>No feed links here</body></html>");
		var reddit = App.Feeds.Serve("/reddit/r/news/.rss", App.Rss("News", "Reddit item"));
		// The path's page has no feed links, yet the tab expected is the feed at that path plus
		// "/.rss".
		Assert.Contains("Reddit item", Titles(Subscribe(reddit, App.Feeds.Url + "reddit/r/news")));

		var input = Incoming.GetNode<TextEdit>("HBoxContainer/TextEdit");
		var entered = App.Feeds.Serve("/entered.xml", App.Rss("Entered feed", "Entered item"));
		// Through the key handler, with more text after a line break; the tab expected is for the
		// first line alone.
		input.Text = entered + "\nrest of the line";
		Incoming.OnAddFeedKeyPressed();
		Until(() => Tab(entered) != null && input.Text == "");

		// A page with no feed links gives the accept dialog's message instead of a tab.
		input.Text = App.Feeds.Serve("/plain.html", "<html><body>No feed links here</body></html>");
		Incoming.OnAddFeedPressed();
		Assert.Equal("No feeds found for this Url", Accept());
	}

	[Fact]
	public void Job04_CombinedHoldsEveryFeedsItems()
	{
		Subscribe(App.Feeds.Serve("/combined.xml", App.Rss("Combined source", "Combined item")));
		Until(() => Titles(Tab("Combined")).Contains("Combined item"));
		// Every title in Combined must belong to some subscribed feed; Superset does not require
		// every item to be shown there.
		Assert.Superset(Persistence.GetIncomingFeeds().SelectMany(f => f.Items).Select(i => i.Title).ToHashSet(), Titles(Tab("Combined")).ToHashSet());
	}

	[Fact]
	public void Job05_UnsubscribeAfterTheConfirmDialog()
	{
		var url = App.Feeds.Serve("/leaving.xml", App.Rss("Leaving feed", "Leaving item"));
		// The handler is private to the tab, so it is called by reflection; it only opens the
		// dialog, and nothing is removed until Confirm.
		App.Call(Subscribe(url), "OnUnsubscribeButtonPressed");
		Assert.Equal("Unsubscribe from Leaving feed", app.Main.ConfirmationDialog.DialogText);
		Confirm();
		// The tab goes on a later frame, so the test waits before checking that persistence
		// dropped the feed too.
		Until(() => Tab(url) == null);
		Assert.Null(Persistence.GetIncomingFeed(url));
	}

	[Fact]
	public void Job06_OpeningExpandingAndMarkAllReadMarkItemsReadAndTheMarksStay()
	{
		var url = App.Feeds.Serve("/read.xml", App.Rss("Read feed", "Read one", "Read two", "Read three"));
		var tab = Subscribe(url);
		var row = Rows(tab).Single(r => r.Data.Title == "Read one");
		Assert.Contains("OS.ShellOpen: http://feeds.test/Read%20one", Printed(row.OnLinkButtonPressed));
		Assert.Contains("#999999", Title(row));

		// Rows made again, as every FeedChanged makes them, keep the read mark.
		App.Call(Incoming, "UpdateFeed", true, url);
		Assert.True(Rows(tab).Single(r => r.Data.Title == "Read one").WasRead);
		Assert.False(Rows(tab).Single(r => r.Data.Title == "Read two").WasRead);

		// Mark-on-expand is on only around this expand, so the other tests keep it off.
		Persistence.MarkReadOnExpand = true;
		Rows(tab).Single(r => r.Data.Title == "Read two").OnExpandButtonClicked(default);
		Persistence.MarkReadOnExpand = false;
		Assert.True(Rows(tab).Single(r => r.Data.Title == "Read two").WasRead);
		Assert.False(Rows(tab).Single(r => r.Data.Title == "Read three").WasRead);
		App.Call(tab, "OnMarkAllReadButtonPressed");
		Assert.All(Rows(tab), r => Assert.Contains("#999999", Title(r)));

		// Saves, loads a new service from the file and checks a newly built row for the same item,
		// so the read mark must be in the saved data, not only on the row.
		Persistence.Save(true);
		var restarted = new ItemControl { Data = row.Data };
		PersistenceService.Load().CheckEachItem(new[] { restarted });
		Assert.True(restarted.WasRead);
	}

	[Fact]
	public void Job07_ExpandShowsTheContentAsBbcodeAndOpensItsLinks()
	{
		var row = Rows(Subscribe(App.Feeds.Serve("/expand.xml", App.Rss("Expand feed", "Expand item")))).Single();
		var content = row.GetNode<RichTextLabel>("%Content");
		Assert.False(content.Visible);
		row.OnExpandButtonClicked(default);
		Assert.True(content.Visible);
		// The escaped HTML becomes BBCode: strong becomes b, the link becomes a blue url tag with
		// its address in quotes, and the paragraph ends in a newline.
		Assert.Equal("About [b]Expand item[/b] [color=blue][url=\"http://feeds.test/more\"]more[/url][/color]\n", content.Text);
		// The meta arrives with the url tag's quotes around it and still opens the address, while
		// a javascript: meta opens nothing.
		Assert.Contains("OS.ShellOpen: http://feeds.test/more", Printed(() => row.OnContentMetaClicked("\"http://feeds.test/more\"")));
		Assert.DoesNotContain("ShellOpen", Printed(() => row.OnContentMetaClicked("javascript:alert(1)")));
	}

	[Fact]
	public void Job08_SaveForLaterAndDeleteInOfflineMode()
	{
		var tab = Subscribe(App.Feeds.Serve("/later.xml", App.Rss("Later feed", "Later item")));
		// Offline mode shows the save button and hides the republish selector; UpdateViews applies
		// the flag to the rows, and the finally block undoes both for the tests that follow.
		Persistence.StayOffline = true;
		Persistence.UpdateViews();
		try
		{
			var row = Rows(tab).Single();
			Assert.True(row.GetNode<Button>("%SaveButton").Visible);
			Assert.False(App.Get<MultiSelectorControl>(row, "outGoingSelector").Visible);
			row.OnSaveButtonPressed();
			// The Saved tab appears only on a later frame.
			Until(() => Tab("Saved") != null);
			var saved = Rows(Tab("Saved")).Single();
			Assert.Equal(("Later item", "Delete"), (saved.Data.Title, saved.GetNode<Button>("%SaveButton").Text));
			// On the Saved tab the same button reads Delete and removes the item.
			saved.OnSaveButtonPressed();
			Assert.Empty(Rows(Tab("Saved")));
		}
		finally
		{
			Persistence.StayOffline = false;
			Persistence.UpdateViews();
		}
	}

	[Fact]
	public void Job09_RepublishSelectorAddsAndRemovesTheItemInAPublishedFeed()
	{
		var feedId = Publish().FeedId.ToString();
		var selector = App.Get<MultiSelectorControl>(Rows(Subscribe(App.Feeds.Serve("/republish.xml", App.Rss("Republish feed", "Republished item")))).Single(), "outGoingSelector");
		// Opens the selector popup, ticks or unticks the published feed's box and hides the popup,
		// as a user closing it would.
		void Tick(bool selected)
		{
			selector._Pressed();
			App.Get<Godot.Collections.Dictionary<string, CheckBox>>(App.Get<MultiSelectorPanel>(selector, "container"), "checkBoxes")[feedId].ButtonPressed = selected;
			App.Get<PopupPanel>(selector, "popup").Visible = false;
		}

		Tick(true);
		// The item is in the local outgoing feed at once, and on the server only later.
		Assert.Contains(Persistence.GetOutgoingFeed(feedId).Items, i => i.Title == "Republished item");
		Assert.Contains(selector.Options, o => o.Id == feedId && o.Selected);
		Until(() => ServerFeeds().Contains("Republished item"));
		Tick(false);
		Assert.Empty(Persistence.GetOutgoingFeed(feedId).Items);
		Assert.Contains(selector.Options, o => o.Id == feedId && !o.Selected);
		Until(() => !ServerFeeds().Contains("Republished item"));
	}

	[Fact]
	public void Job10_PublishedFeedsAreCreatedEditedCopiedOpenedAndDeleted()
	{
		var feed = Publish();
		var other = Publish();
		var tabs = View<OutgoingControl>("outgoingControl").GetNode<TabContainer>("FeedsContainer");
		var tab = EditTab(feed.FeedId);
		// Makes the feed's tab current before editing, as it would be for a user typing in it.
		tabs.CurrentTab = tabs.GetChildren().IndexOf(tab);
		App.Get<LineEdit>(tab, "titleBox").Text = "Edited title";
		App.Get<LineEdit>(tab, "descriptionBox").Text = "Edited description";
		App.Get<SpinBox>(tab, "expiryBox").Value = 3;
		tab.OnSubmitButtonPressed();
		var saved = Persistence.GetOutgoingFeed(feed.FeedId.ToString());
		// The expiry box counts days, so 3 gives an expiry of three days.
		Assert.Equal(("Edited title", "Edited description", 3.0), (saved.Title, saved.Description, saved.ExpiryPeriod.TotalDays));
		Until(() => ServerFeeds().Contains("\"title\":\"Edited title\""));

		// Switching to another tab stores the unsubmitted title in the feed, as the next assertion
		// shows.
		App.Get<LineEdit>(tab, "titleBox").Text = "Left behind";
		tabs.CurrentTab = tabs.GetChildren().IndexOf(EditTab(other.FeedId));
		Assert.Equal("Left behind", Persistence.GetOutgoingFeed(feed.FeedId.ToString()).Title);

		tab.OnClipboardButtonPressed();
		Assert.Equal(app.Server + "api/feed/" + feed.FeedId, DisplayServer.ClipboardGet());
		Assert.Contains("OS.ShellOpen: " + feed.Url, Printed(tab.OnBrowserButtonPressed));

		// After sign-in the feeds only the server holds are added; those held here keep their local changes.
		Persistence.RemoveOutGoingFeed(other.FeedId);
		var local = new OutgoingFeed(Guid.NewGuid(), app.Server + "api/feed/local", "Not yet sent", "Local description", TimeSpan.FromDays(2));
		Persistence.AddOutgoingFeed(local);
		// OnLoggedIn is called directly instead of signing in again.
		App.Call(View<OutgoingControl>("outgoingControl"), "OnLoggedIn");
		Until(() => Persistence.GetOutgoingFeed(other.FeedId.ToString()) != null);
		EditTab(other.FeedId);
		// The same instance, so the merge did not replace the local feed.
		Assert.Same(local, Persistence.GetOutgoingFeed(local.FeedId.ToString()));
		Assert.Equal("Edited description", Persistence.GetOutgoingFeed(feed.FeedId.ToString()).Description);

		// A feed deleted with an unsubmitted edit stays deleted.
		tab = EditTab(feed.FeedId);
		tabs.CurrentTab = tabs.GetChildren().IndexOf(tab);
		App.Get<LineEdit>(tab, "titleBox").Text = "Not submitted";
		tab.OnDeleteButtonPressed();
		Confirm();
		// After the tab is freed, ten more frames run before the checks, so the feed staying
		// deleted does not depend on when they run.
		Until(() => !GodotObject.IsInstanceValid(tab));
		for (var frame = 0; frame < 10; frame++) app.Tree.Process();
		Assert.Null(Persistence.GetOutgoingFeed(feed.FeedId.ToString()));
		Assert.DoesNotContain(tabs.GetChildren().OfType<EditOutgoingControl>(), t => GodotObject.IsInstanceValid(t) && t.Feed.FeedId == feed.FeedId);
		Until(() => !ServerFeeds().Contains(feed.FeedId.ToString()));
		Persistence.RemoveOutGoingFeed(local.FeedId);
	}

	[Fact]
	public void Job10_PublishedFeedSurvivesSaveAndLoad()
	{
		var feed = new OutgoingFeed(Guid.NewGuid(), app.Server + "api/feed/kept", "Kept", "Kept description", TimeSpan.FromDays(3)) { AuthorName = "me" };
		feed.AddItem(new ItemData { Title = "Kept item", Link = "http://feeds.test/kept" });
		Persistence.AddOutgoingFeed(feed);
		Persistence.Save(false);
		Persistence.RemoveOutGoingFeed(feed.FeedId);
		// Compares the feed's JSON before and after a save and load, so every serialised member
		// must come back unchanged.
		Assert.Equal(JsonConvert.SerializeObject(feed), JsonConvert.SerializeObject(PersistenceService.Load().GetOutgoingFeed(feed.FeedId.ToString())));
	}

	[Fact]
	public void Job11_OnlineIndicatorSignsInAndOfflineModeRefuses()
	{
		SignIn();
		Assert.Equal("Online", View<Button>("onlineIndicator").Text);
		// The server returns the list as a JSON array.
		Assert.StartsWith("[", ServerFeeds());
		Persistence.StayOffline = true;
		try
		{
			// With offline mode on, the sign-in check gives false and posts the notice checked
			// next.
			Assert.False(ServiceManager.Current.AuthenticationService.VerifySignedIn().Result);
			Assert.Equal("'Stay offline' is enabled, this feature requires a server connection to use", Notices.Last());
		}
		finally
		{
			Persistence.StayOffline = false;
		}
	}

	[Fact]
	public void Job12_FilterFormRefusesBadInputSavesAndDeletes()
	{
		// Name and query both empty: the name is checked first, then the query, then the regex,
		// one dialog per press.
		var form = SaveFilter("", "", null);
		Assert.Equal("You must enter a title for the feed", Accept());
		App.Get<LineEdit>(form, "filterNameLineEdit").Text = "Form filter";
		form.OnSaveButtonPressed();
		Assert.Equal("No filter query entered", Accept());
		// "(" with regex on is not a valid pattern.
		App.Get<LineEdit>(form, "queryLineEdit").Text = "(";
		App.Get<CheckBox>(form, "regexCheckbox").ButtonPressed = true;
		form.OnSaveButtonPressed();
		Assert.Equal("Invalid regular expression", Accept());
		App.Get<LineEdit>(form, "queryLineEdit").Text = "^matches nothing$";
		form.OnSaveButtonPressed();
		Persistence.Save(false);
		// Found in a new load of the saved file with its regex flag and query kept.
		Assert.Contains(PersistenceService.Load().GetFilters(), f => f.Name == "Form filter" && f.UseRegex && f.FilterQuery == "^matches nothing$");

		form.OnDeleteButtonPressed();
		Confirm();
		Until(() => !GodotObject.IsInstanceValid(form));
		Assert.DoesNotContain(Persistence.GetFilters(), f => f.Name == "Form filter");
	}

	[Fact]
	public void Job12_FiltersHideOrHighlightItemsOfTheirFeedsOrAll()
	{
		var a = App.Feeds.Serve("/filter-a.xml", App.Rss("Filter A", "apple pie", "banana split", "cherry tart"));
		var b = App.Feeds.Serve("/filter-b.xml", App.Rss("Filter B", "cherry jam", "date loaf"));
		Subscribe(a);
		Subscribe(b);
		// A filter bound to one feed hides matching items in that feed's tab and in Combined.
		var forms = new List<FilterControl> { SaveFilter("Hide apples", "apple", a) };
		Assert.Equal(new[] { "banana split", "cherry tart" }, Titles(Tab(a)).Order());
		Assert.DoesNotContain("apple pie", Titles(Tab("Combined")));
		// With the colour box ticked, the matching row stays and its colour mark shows.
		forms.Add(SaveFilter("Colour bananas", "banana", a, true));
		Assert.True(Rows(Tab(a)).Single(r => r.Data.Title == "banana split").GetNode<ColorRect>("%ColorRect").Visible);

		// Bound to AllFeedsLabel, it applies to both feeds: cherry tart goes from A and cherry jam
		// from B.
		forms.Add(SaveFilter("Hide cherries", "cherry", IncomingFeed.AllFeedsLabel));
		Assert.DoesNotContain("cherry tart", Titles(Tab(a)));
		Assert.Equal(new[] { "date loaf" }, Titles(Tab(b)));
		foreach (var form in forms)
		{
			form.OnDeleteButtonPressed();
			Confirm();
		}
		// With all three filters deleted, each item is back: three in A, two in B, and no colour
		// mark.
		Assert.Equal(3, Titles(Tab(a)).Count);
		Assert.Equal(2, Titles(Tab(b)).Count);
		Assert.False(Rows(Tab(a)).Single(r => r.Data.Title == "banana split").GetNode<ColorRect>("%ColorRect").Visible);
	}

	[Fact]
	public void Job13_SettingsAreSavedAndLeavingTheViewUpdatesRowsAndButtons()
	{
		var settings = View<SettingsControl>("settingsControl");
		// Shows the settings view; pressing the incoming button later, to leave it, is what
		// applies the changes to rows and buttons.
		App.Call(app.Main, "OnSettingsButtonPressed");
		try
		{
			App.Get<CheckBox>(settings, "timeCheckBox").ButtonPressed = false;
			App.Call(settings, "OnShowTimeCheckBoxPressed");
			// These handlers take the new text as their argument, as the edit's change signal
			// passes it.
			App.Call(settings, "OnDateFormatEditChanged", "dd.MM");
			App.Call(settings, "OnTimeFormatEditChanged", "HH");
			App.Get<CheckBox>(settings, "markReadCheckBox").ButtonPressed = true;
			settings.MarkReadCheckBoxPressed();
			App.Get<CheckBox>(settings, "offlineModeCheckBox").ButtonPressed = true;
			settings.OnOfflineModeCheckBoxPressed();
			App.Get<SpinBox>(settings, "refreshSpinBox").Value = 15;
			App.Call(settings, "OnRefreshSpinBoxChanged");
			app.Main.OnIncomingButtonPressed();

			// Offline mode hides both the outgoing view's button and the online indicator.
			Assert.False(View<Button>("outgoingButton").Visible || View<Button>("onlineIndicator").Visible);
			// With time hidden and the date format dd.MM, the start item's timestamp shows the
			// date alone before the colour close.
			Assert.Contains("01.01 [/color]", Rows(Tab(app.StartFeed)).Single().GetNode<RichTextLabel>("%TimeStamp").Text);
			Persistence.Save(false);
			var loaded = PersistenceService.Load();
			Assert.Equal((true, false, "dd.MM", "HH", true, true, 15.0), (loaded.ShowDate, loaded.ShowTime, loaded.DateFormat, loaded.TimeFormat, loaded.MarkReadOnExpand, loaded.StayOffline, loaded.SubscriptionRefreshMinutes));
		}
		finally
		{
			(Persistence.ShowTime, Persistence.DateFormat, Persistence.TimeFormat, Persistence.MarkReadOnExpand, Persistence.StayOffline, Persistence.SubscriptionRefreshMinutes) = (true, "yyy-MM-dd", "HH-mm", false, false, 5);
			// The values the test changed are restored first, then applied to the views.
			Persistence.UpdateViews();
		}
	}

	[Fact]
	public void Job14_RefreshShowsNewItemsNoticesTheChangeAndSaves()
	{
		var url = App.Feeds.Serve("/refresh.xml", App.Rss("Refreshed feed", "Old news"));
		Subscribe(url);
		// Serving the same path again gives the next fetch a second item.
		App.Feeds.Serve("/refresh.xml", App.Rss("Refreshed feed", "Old news", "Fresh news"));
		// Deleting the data file first shows that the refresh itself saves it.
		File.Delete(dataFile);
		app.Main.OnRefreshTimerTimeout();
		Assert.Contains("Fresh news", Titles(Tab(url)));
		Assert.Contains("Subscribed feed Refreshed feed updated from source", Notices);
		Assert.Contains(url, File.ReadAllText(dataFile));
	}

	[Fact]
	public void Job15_CloseRequestSavesEverything()
	{
		File.Delete(dataFile);
		// The window close notification goes straight to Main, which must write the deleted file
		// again with the start feed.
		app.Main._Notification(Node.NotificationWMCloseRequest);
		Assert.Contains(app.StartFeed, File.ReadAllText(dataFile));
	}

	[Fact]
	public void Job16_NewestNoticeInTheBarHistoryOnClickAndARetryButton()
	{
		var service = ServiceManager.Current.UserNotificationService;
		var bar = app.Main.NotificationContainer.GetNode<Control>("%LastNotification");
		var retried = false;
		service.Notify("Older notice");
		service.Notify("Progress notice", UserNotificationService.NotificationType.Progress, default, "Retry", () => retried = true);
		// Only the newest notice sits in the bar; the older one is found in the history list.
		var newest = (NotificationItem)bar.GetChildren().Single();
		Assert.Equal(("Progress notice", true, "Retry"), (newest.Text, newest.ShowButton, newest.ButtonText));
		App.Call(newest, "OnNotificationButtonPressed");
		Assert.True(retried);
		Assert.Contains(app.Main.NotificationContainer.GetNode("%HistoryList").GetChildren(), n => ((NotificationItem)n).Text == "Older notice");

		// A dialog that an OK opens is shown, and one closed without OK leaves the next free to show.
		service.ShowConfirmDialog("First question", () => service.ShowAcceptDialog("Follow-up"));
		Confirm();
		Assert.Equal("Follow-up", Accept("cancelled"));
		service.ShowAcceptDialog("Next");
		Assert.Equal("Next", Accept());

		var popup = app.Main.NotificationContainer.GetNode<Popup>("%HistoryPopup");
		popup.Hide();
		// A pressed mouse button sent on gui_input is the click that opens the history popup.
		bar.EmitSignal("gui_input", new InputEventMouseButton { Pressed = true });
		Assert.True(popup.Visible);
	}

	[Fact]
	public void Job17_APublishedFeedsAddressServesItsAtomDocument()
	{
		var published = Publish();
		var item = Rows(Subscribe(App.Feeds.Serve("/passed-on.xml", App.Rss("Passing feed", "Passed on")))).Single().Data;
		// Marks the item for the published feed through the service, not through the row's
		// selector.
		Persistence.SetPublishOptions(item, new Godot.Collections.Dictionary<string, bool> { [published.FeedId.ToString()] = true });
		Until(() => ServerFeeds().Contains("Passed on"));
		// The published feed's address is then subscribed to like any other feed, and the
		// passed-on item must appear there.
		Assert.Contains("Passed on", Titles(Subscribe(published.Url)));
	}
}
