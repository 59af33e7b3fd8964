/*
 * A Godot control for editing a single filter. _Ready looks up the child widgets, adds a
 * MultiSelectorPanel of feeds, sets isReady and then runs Update. Assigning Filter copies the
 * filter's values into the widgets through Update. The checkbox handlers keep And, Or and Regex
 * consistent with each other, and do the same for Hide and Colour. Save validates the input,
 * copies the widgets back into the filter (creating one if needed) and persists it. Delete asks
 * for confirmation, removes the stored filter and frees the control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using Porifera.Services;

namespace Porifera.Filters;

public partial class FilterControl : Control
{
    private LineEdit filterNameLineEdit;
    private LineEdit queryLineEdit;
    private CheckBox regexCheckbox;
    private CheckBox andCheckbox;
    private CheckBox orCheckbox;
    private CheckBox notCheckbox;
    private CheckBox hideCheckbox;
    private CheckBox ignoreContentCheckbox;
    private CheckBox colourCheckbox;
    private ColorPickerButton colorPickerButton;
    private Control feedSelectorContainer;
    private MultiSelectorPanel optionsPanel;

    private Filter? filter;

    /// <summary>
    /// Update returns early until this is set, because the node fields are only resolved in _Ready.
    /// A Filter assigned before then is applied when _Ready calls Update.
    /// </summary>
    private bool isReady = false;
    public Filter? Filter
    {
        get => filter;
        set
        {
            filter = value;
            Name = value.Name;
            Update();
        }
    }

    public override void _Ready()
    {
        base._Ready();

        filterNameLineEdit = GetNode<LineEdit>("HBoxContainer/FilterNameField");
        queryLineEdit = GetNode<LineEdit>("HBoxContainer3/QueryField");

        regexCheckbox = GetNode<CheckBox>("HBoxContainer2/RegexCheckbox");
        andCheckbox = GetNode<CheckBox>("HBoxContainer2/AndCheckbox");
        orCheckbox = GetNode<CheckBox>("HBoxContainer2/OrCheckbox");
        notCheckbox = GetNode<CheckBox>("HBoxContainer2/NotCheckbox");
        hideCheckbox = GetNode<CheckBox>("HBoxContainer5/HideCheckbox");
        ignoreContentCheckbox = GetNode<CheckBox>("HBoxContainer2/IgnoreContentCheckBox");

        colourCheckbox = GetNode<CheckBox>("HBoxContainer4/ColorCheckbox");
        colorPickerButton = GetNode<ColorPickerButton>("HBoxContainer4/ColorPickerButton");
        feedSelectorContainer = GetNode<Control>("ScrollContainer/FeedSelectorContainer");

        optionsPanel = new MultiSelectorPanel();
        feedSelectorContainer.AddChild(optionsPanel);

        Name = "Unnamed";
        isReady = true;

        Update();
    }

    /// <summary>
    /// Checking Regex clears both And and Or. Unchecking it turns And back on, so one matching mode
    /// stays selected.
    /// </summary>
    public void OnRegexCheckboxPressed()
    {
        if (regexCheckbox.ButtonPressed)
        {
            andCheckbox.ButtonPressed = false;
            orCheckbox.ButtonPressed = false;
        }
        else
        {
            andCheckbox.ButtonPressed = true;
        }
    }


    /// <summary>
    /// Or always ends up as the inverse of And. For example, unchecking And turns Or on. Regex is
    /// cleared either way.
    /// </summary>
    public void OnAndCheckboxPressed()
    {
        regexCheckbox.ButtonPressed = false;
        orCheckbox.ButtonPressed = !andCheckbox.ButtonPressed;
    }

    public void OnOrCheckboxPressed()
    {
        andCheckbox.ButtonPressed = !orCheckbox.ButtonPressed;
        regexCheckbox.ButtonPressed = false;
    }

    /// <summary>
    /// Hide and Colour act as a pair of opposites. The picker is shown only while colouring is
    /// chosen.
    /// </summary>
    public void OnHideCheckboxPressed()
    {
        colourCheckbox.ButtonPressed = !hideCheckbox.ButtonPressed;
        colorPickerButton.Visible = !hideCheckbox.ButtonPressed;
    }

    public void OnColorCheckboxPressed()
    {
        hideCheckbox.ButtonPressed = !colourCheckbox.ButtonPressed;
        colorPickerButton.Visible = colourCheckbox.ButtonPressed;
    }

    /// <summary>
    /// If filter is null, nothing was ever saved, so the confirmed action only notifies and removes
    /// this control.
    /// </summary>
    public void OnDeleteButtonPressed()
    {
        ServiceManager.Current.UserNotificationService.ShowConfirmDialog(
            "Delete this filter (" + filterNameLineEdit.Text + ")?",
            () =>
            {
                if (filter != null)
                {
                    ServiceManager.Current.PersistenceService.DeleteFilter(filter);
                }

                ServiceManager.Current.UserNotificationService.Notify("Deleted filter " + filterNameLineEdit.Text,
                    UserNotificationService.NotificationType.Info);

                QueueFree();
            }
        );
    }

    public void OnSaveButtonPressed()
    {
        var error = Validate();

        if (error != null)
        {
            ServiceManager.Current.UserNotificationService.ShowAcceptDialog(error);
            return;
        }

        // The first save creates a filter with a fresh Guid. Later saves update that same object.
        filter ??= new Filter(Guid.NewGuid());

        var selectedFeeds = optionsPanel.GetResult();

        var incomingFeeds = ServiceManager.Current.PersistenceService.GetIncomingFeeds();
        // Only the ids of selected items are stored. These are feed URLs or the fixed "All" and
        // "Combined" entries.
        filter.Feeds = selectedFeeds.Where(s => s.Selected).Select(s => s.Id).ToList();
        filter.Name = filterNameLineEdit.Text;
        filter.FilterQuery = queryLineEdit.Text;
        filter.UseRegex = regexCheckbox.ButtonPressed;
        // Or is not stored separately. Update rebuilds it as the inverse of And.
        filter.And = andCheckbox.ButtonPressed;
        filter.Not = notCheckbox.ButtonPressed;
        filter.IgnoreContent = ignoreContentCheckbox.ButtonPressed;
        filter.UseColor = colourCheckbox.ButtonPressed;
        filter.Color = colorPickerButton.Color;

        Name = filterNameLineEdit.Text;

        ServiceManager.Current.PersistenceService.AddOrUpdateFilter(filter);
        ServiceManager.Current.UserNotificationService.Notify("Saved filter " + filter.Name,
            UserNotificationService.NotificationType.Info);
    }

    /// <summary>
    /// Returns the first failing check's message, or null when every check passes.
    /// </summary>
    private string? Validate()
    {
        if (string.IsNullOrWhiteSpace(filterNameLineEdit.Text))
        {
            return "You must enter a title for the feed";
        }

        if (string.IsNullOrWhiteSpace(queryLineEdit.Text))
        {
            return "No filter query entered";
        }

        if (regexCheckbox.ButtonPressed)
        {
            // Matching against an empty string is enough, because the pattern is parsed before any
            // input is examined.
            try
            {
                //We need to attempt to create the regular expression
                Regex.Match("", queryLineEdit.Text);
            }
            catch (ArgumentException)
            {
                //Syntax error in the expression
                return "Invalid regular expression";
            }
        }

        return null;
    }

    private void Update()
    {
        // Before _Ready, the widget fields are still null.
        if (!isReady)
        {
            return;
        }

        // The selector is rebuilt even without a filter, so a new control still lists every feed
        // with nothing selected.
        UpdateFeedSelector();

        if (filter == null)
        {
            return;
        }

        filterNameLineEdit.Text = filter.Name;
        queryLineEdit.Text = filter.FilterQuery;

        regexCheckbox.ButtonPressed = filter.UseRegex;
        andCheckbox.ButtonPressed = filter.And;
        // Or is derived from And, so exactly one of the two is checked after loading.
        orCheckbox.ButtonPressed = !filter.And;
        notCheckbox.ButtonPressed = filter.Not;
        ignoreContentCheckbox.ButtonPressed = filter.IgnoreContent;

        colourCheckbox.ButtonPressed = filter.UseColor;
        // Hide is set as the inverse of UseColor, which matches the pairing the Hide and Colour
        // handlers keep.
        hideCheckbox.ButtonPressed = !filter.UseColor;
        colorPickerButton.Color = filter.Color;
        colorPickerButton.Visible = filter.UseColor;

        Name = filter.Name;
    }
    
    private void UpdateFeedSelector()
    {
        // When no filter is set this is null, and each item's selected flag falls back to false.
        var selectedFeeds = Filter?.Feeds;
        
        //Fetch list feeds
        List<IncomingFeed> incomingFeeds = ServiceManager.Current.PersistenceService.GetIncomingFeeds();

        var optionsPanels = new List<MultiSelectorPanel.MultiSelectorItem>();
        
        // The two fixed entries use the same text for id and label, and they come before the real
        // feeds. Real feeds use Url as their id and Title as their label.
        optionsPanels.Add(new MultiSelectorPanel.MultiSelectorItem("All", "All", selectedFeeds?.Contains("All") ?? false));
        optionsPanels.Add(new MultiSelectorPanel.MultiSelectorItem("Combined", "Combined", selectedFeeds?.Contains("Combined") ?? false));

        optionsPanels.AddRange(incomingFeeds.Select(incomingFeed => new MultiSelectorPanel.MultiSelectorItem(incomingFeed.Url, incomingFeed.Title, selectedFeeds?.Contains(incomingFeed.Url) ?? false)));

        optionsPanel.Options = optionsPanels;
    }
}
