// Stand-in for the Godot engine: the controls and windows that src/ names, with the members it
// uses. Nothing is drawn.
namespace Godot;

public class CanvasItem : Node
{
	internal bool visible = true;

	public event Action VisibilityChanged;

	public bool Visible
	{
		get => visible;
		set
		{
			if (visible == value) return;
			visible = value;
			EmitSignal("visibility_changed");
		}
	}

	public void Hide() => Visible = false;

	public Rect2 GetViewportRect() => new(0, 0, 1152, 648);
}

public class Control : CanvasItem
{
	public event Action<InputEvent> GuiInput;

	public Vector2 CustomMinimumSize { get; set; }

	public Rect2 GetGlobalRect() => new(0, 0, 100, 30);

	public void AddThemeColorOverride(string name, Color color)
	{
	}

	public Font GetThemeDefaultFont() => new();
}

public class VBoxContainer : Control
{
}

public class HBoxContainer : Control
{
}

public class ScrollContainer : Control
{
	private readonly ScrollBar scrollBar = new();

	public int ScrollVertical { get; set; }

	public ScrollBar GetVScrollBar() => scrollBar;
}

public class ScrollBar : Control
{
	public double MaxValue { get; set; } = 100;
}

/// <summary>
/// Each Control child is a tab, and only the current tab is visible, so leaving a tab hides it.
/// </summary>
public class TabContainer : Control
{
	private int currentTab;

	public int CurrentTab
	{
		get => currentTab;
		set
		{
			currentTab = value;
			ChildrenChanged();
		}
	}

	public int GetTabCount() => GetChildren().OfType<Control>().Count();

	private protected override void ChildrenChanged()
	{
		var tabs = GetChildren().OfType<Control>().ToList();
		currentTab = Math.Clamp(currentTab, 0, Math.Max(0, tabs.Count - 1));
		for (var i = 0; i < tabs.Count; i++) tabs[i].Visible = i == currentTab;
	}
}

public class Button : Control
{
	public bool ButtonPressed { get; set; }
	public string Text { get; set; } = "";

	public virtual void _Pressed()
	{
	}
}

public class CheckBox : Button
{
}

public class ColorPickerButton : Button
{
	public Color Color { get; set; } = new(0, 0, 0);
}

public class LineEdit : Control
{
	public string Text { get; set; } = "";
}

public class TextEdit : Control
{
	public string Text { get; set; } = "";
}

public class SpinBox : Control
{
	public double Value { get; set; }
}

public class Label : Control
{
	public string Text { get; set; } = "";
}

public class RichTextLabel : Control
{
	public string Text { get; set; } = "";
}

public class TextureRect : Control
{
	public Texture2D Texture { get; set; }
}

public class ColorRect : Control
{
	public Color Color { get; set; } = new(1, 1, 1);
}

public class Timer : Node
{
	public double WaitTime { get; set; } = 1;
}

/// <summary>
/// Windows start hidden, as the scenes' popups and dialogs do.
/// </summary>
public class Window : CanvasItem
{
	public Window()
	{
		visible = false;
	}

	public Vector2i Position { get; set; }
	public Vector2i Size { get; set; }

	public void Popup() => Visible = true;

	public void PopupCentered() => Visible = true;
}

public class Popup : Window
{
}

public class PopupPanel : Popup
{
}

/// <summary>
/// Cancelled is emitted by the close button and Escape, and by a ConfirmationDialog's Cancel.
/// </summary>
public class AcceptDialog : Window
{
	public event Action Confirmed;
	public event Action Cancelled;

	public string DialogText { get; set; } = "";
	public string OkButtonText { get; set; } = "OK";
}

public class ConfirmationDialog : AcceptDialog
{
	public string CancelButtonText { get; set; } = "Cancel";
}

public class InputEvent : Resource
{
	public virtual bool IsPressed() => false;
}

public class InputEventMouseButton : InputEvent
{
	public bool Pressed { get; set; }

	public override bool IsPressed() => Pressed;
}
