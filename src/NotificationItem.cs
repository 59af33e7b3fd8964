/*
 * A row showing one notification's text, icon, spinner and optional button. Setters used before
 * the node is ready only store values in cache fields, and _Ready copies them onto the child
 * nodes. Getters read the child node once it exists and fall back to the cache before that.
 */
using System;
using Godot;

namespace Porifera;

public partial class NotificationItem : HBoxContainer
{
    private Label text;
    private string textCache;

    private TextureRect icon;
    private Texture2D iconCache;

    private TextureRect spinner;
    private bool showSpinner;

    /// <summary>
    /// Set in _Ready after the child nodes are fetched; until then setters must not touch the null
    /// node fields.
    /// </summary>
    private bool isReady;
    
    private Godot.Button button;
    private bool showButton;
    private string buttonText;
    
    public Guid Id { get; set; }
    public DateTime Created { get; set; }
    public Action? ButtonAction { get; set; }

    public string Text
    {
        // Before _Ready the label is null, so the cached value is returned.
        get => text?.Text ?? textCache;
        set
        {
            textCache = value;
            if (!isReady) return;
            text.Text = value;
        }
    }

    public Texture2D Icon
    {
        get => icon?.Texture ?? iconCache;
        set
        {
            iconCache = value;
            if (!isReady) return;
            icon.Texture = value;
        }
    }

    public bool ShowSpinner
    {
        get => spinner?.Visible ?? showSpinner;
        set
        {
            showSpinner = value;
            if (!isReady) return;
            spinner.Visible = value;
        }
    }
    
    public bool ShowButton
    {
        get => button?.Visible ?? showButton;
        set
        {
            showButton = value;
            if (!isReady) return;
            button.Visible = value;
        }
    }
    
    public string? ButtonText
    {
        get => button?.Text ?? buttonText;
        set
        {
            buttonText = value;
            if (!isReady) return;
            button.Text = value;
        }
    }
    
    public override void _Ready()
    {
        text = GetNode<Label>("%Text");
        icon = GetNode<TextureRect>("%Icon");
        spinner = GetNode<TextureRect>("%Spinner");
        button = GetNode<Godot.Button>("%NotificationButton");
        
        // Set before copying the caches so later setter calls write straight to the nodes.
        isReady = true;

        text.Text = textCache;
        icon.Texture = iconCache;
        spinner.Visible = showSpinner;
        button.Text = buttonText;
        button.Visible = showButton;
    }

    private void OnNotificationButtonPressed()
    {
        // Does nothing when no action was given.
        ButtonAction?.Invoke();
    }
}
