/*
 * Hosts the application's main screen: it loads four content views into one container and lets the
 * tab buttons show exactly one of them at a time. _Ready must run first, since it creates the
 * views, looks up the named scene nodes, connects service events and sets the refresh interval
 * that every later handler depends on. Periodic feed refreshes and the save on window close both
 * go through the persistence service. Login state reaches the screen only through the LoggedIn
 * event, which turns the online indicator green.
 */
using Godot;
using System.Threading;
using Porifera;
using Porifera.Services;
using File = System.IO.File;
using Porifera.Filters;
using FileAccess = Godot.FileAccess;

namespace Porifera
{
/// <summary>
/// Controller class for the main control of the application
/// </summary>
public partial class Main : Godot.Control
{
	// props 
    VBoxContainer contentContainer;

    private IncomingControl incomingControl;
    private OutgoingControl outgoingControl;
    private FiltersControl filtersControl;
    private SettingsControl settingsControl;

    private Button incomingButton;
    private Button outgoingButton;
    private Button filterButton;
    private Button settingsButton;
    private Button onlineIndicator;

    private Godot.Timer refreshTimer;
    
    public NotificationContainer NotificationContainer { get; private set; }

    public ConfirmationDialog ConfirmationDialog { get; private set; }

    public AcceptDialog AcceptDialog { get; private set;  }
    
    /// <summary>
    /// Static and readonly, so it is created once when the type initializes, before any _Ready
    /// call, and is shared by every Main instance.
    /// </summary>
    private static readonly ServiceManager serviceManager = new ServiceManager();

    /// <summary>
    /// Called when the object is fully loaded
    /// </summary>
    public override void _Ready()
    {
        // Assigned before any other service call in this method.
        serviceManager.SceneRoot = this;
        
        contentContainer = GetNode("%ContentContainer") as VBoxContainer;
        
        var incomingControlPacked = GD.Load<PackedScene>("res://IncomingControl.tscn");
        var outgoingControlPacked = GD.Load<PackedScene>("res://OutgoingControl.tscn");
        var filtersControlPacked = GD.Load<PackedScene>("res://Filters/FiltersControl.tscn");
        var notificationsContainerPacked = GD.Load<PackedScene>("res://NotificationContainer.tscn");
        var settingsControlPacked = GD.Load<PackedScene>("res://SettingsControl.tscn");
        
        incomingControl = incomingControlPacked.Instantiate<IncomingControl>();
        outgoingControl = outgoingControlPacked.Instantiate<OutgoingControl>();
        filtersControl = filtersControlPacked.Instantiate<FiltersControl>();
        settingsControl = settingsControlPacked.Instantiate<SettingsControl>();

        // The null-conditional skips the add when ContentContainer is missing or is not a
        // VBoxContainer. The views still exist then, and the visibility toggles below act on nodes
        // that are outside the tree.
        contentContainer?.AddChild(incomingControl);
        contentContainer?.AddChild(outgoingControl);
        contentContainer?.AddChild(filtersControl);
        contentContainer?.AddChild(settingsControl);

        // Only the incoming view starts visible, which makes it the default tab.
        outgoingControl.Visible = false;
        filtersControl.Visible = false;
        settingsControl.Visible = false;

        serviceManager.AuthenticationService.LoggedIn += OnLoggedIn;

        incomingButton = GetNode<Button>("%IncomingButton");
        outgoingButton = GetNode<Button>("%OutgoingButton");
        filterButton = GetNode<Button>("%FiltersButton");
        settingsButton = GetNode<Button>("%SettingsButton");
        onlineIndicator = GetNode<Button>("%OnlineIndicator");
        ConfirmationDialog = GetNode<ConfirmationDialog>("%ConfirmationDialog");
        AcceptDialog = GetNode<AcceptDialog>("%AcceptDialog");
        refreshTimer = GetNode<Godot.Timer>("%RefreshTimer");

        // Timer WaitTime is in seconds, so the stored minutes are multiplied by 60; for example, a
        // setting of 15 gives 900 seconds.
        refreshTimer.WaitTime = ServiceManager.Current.PersistenceService.SubscriptionRefreshMinutes * 60;
        
        var container = GetNode("%NotificationBar") as Control;
        NotificationContainer = notificationsContainerPacked.Instantiate<NotificationContainer>();
        container?.AddChild(NotificationContainer);
        
        // Runs once at startup, before the first UpdateViews.
        serviceManager.PersistenceService.ExpireOutgoingFeeds();
        // The direct call that follows applies the current settings at startup, because the event
        // handler only runs on later changes.
        ServiceManager.Current.PersistenceService.ViewSettingsChanged += UpdateViews;
        UpdateViews();
    }

    /// <summary>
    /// Called on notification
    /// </summary>
    /// <param name="request">the request to handle</param>
    public override void _Notification(long request)
    {
        // Only the window close request gets extra handling, and every notification still passes
        // on to the base class.
        switch (request)
        {
            // handle closing of the app
            case NotificationWMCloseRequest:
                // Saves with true on close, whereas the timer refresh saves with false.
                serviceManager.PersistenceService.Save(true);
                break;
        }
        base._Notification(request);
    }

    /// <summary>
    /// Called on incoming button presses
    /// </summary>
    public void OnIncomingButtonPressed()
    {
        // Each tab handler shows its own view, hides the other three and releases the other three
        // buttons, leaving the pressed button's own state to Godot.
        incomingControl.Visible = true;
        outgoingControl.Visible = false;
        filtersControl.Visible = false;
        settingsControl.Visible = false;
        
        outgoingButton.ButtonPressed = false;
        filterButton.ButtonPressed = false;
        settingsButton.ButtonPressed = false;
    }

    /// <summary>
    /// Called on filter button presses
    /// </summary>
    public void OnFiltersButtonPressed()
    {
        incomingControl.Visible = false;
        outgoingControl.Visible = false;
        filtersControl.Visible = true;
        settingsControl.Visible = false;
        
        incomingButton.ButtonPressed = false;
        outgoingButton.ButtonPressed = false;
        settingsButton.ButtonPressed = false;
    }

    /// <summary>
    /// Called on outgoing button presses
    /// </summary>
    public void OnOutgoingButtonPressed()
    {
        incomingControl.Visible = false;
        outgoingControl.Visible = true;
        filtersControl.Visible = false;
        settingsControl.Visible = false;
        
        incomingButton.ButtonPressed = false;
        filterButton.ButtonPressed = false;
        settingsButton.ButtonPressed = false;
    }

    /// <summary>
    /// Called on settings button presses
    /// </summary>
    private void OnSettingsButtonPressed()
    {
        incomingControl.Visible = false;
        outgoingControl.Visible = false;
        filtersControl.Visible = false;
        settingsControl.Visible = true;
        
        incomingButton.ButtonPressed = false;
        filterButton.ButtonPressed = false;
        outgoingButton.ButtonPressed = false;
    }
    

    /// <summary>
    /// When the online indicator is pressed, sign in
    /// </summary>
    public void OnOnlineIndicatorPressed()
    {
        if (!serviceManager.AuthenticationService.IsLoggedIn)
        {
            // Only starts sign-in when not already logged in. The empty continuation discards the
            // task, so the result and any failure are not awaited here. The indicator changes only
            // when LoggedIn fires.
            serviceManager.AuthenticationService.VerifySignedIn().ContinueWith(_ => {});
        }
    }

    /// <summary>
    /// Called when the refresh timer goes off, refresh RSS feeds
    /// </summary>
    public void OnRefreshTimerTimeout()
    {
        // Refreshes the incoming feeds first, then saves, so each timer tick persists the
        // refreshed state.
        ServiceManager.Current.PersistenceService.UpdateIncomingFeeds();
        ServiceManager.Current.PersistenceService.Save(false);
    }

    /// <summary>
    /// Called when login is completed
    /// </summary>
    private void OnLoggedIn()
    {
        // Both colors are overridden so the text stays green while the button has focus as well.
        onlineIndicator.AddThemeColorOverride("font_color", Colors.Green);
        onlineIndicator.AddThemeColorOverride("font_focus_color", Colors.Green);
        onlineIndicator.Text = "Online";
        
        // Brings the window to the front once sign-in completes.
        DisplayServer.WindowMoveToForeground();
    }

    /// <summary>
    /// Updates the view based on the settings
    /// </summary>
    private void UpdateViews()
    {
        // StayOffline hides both the outgoing tab button and the online indicator. The view that
        // is currently visible is not changed here.
        outgoingButton.Visible = !ServiceManager.Current.PersistenceService.StayOffline;
        onlineIndicator.Visible = !ServiceManager.Current.PersistenceService.StayOffline;
    }
}
}
