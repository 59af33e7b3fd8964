/*
 * A button that opens a popup of checkboxes and reports which options are chosen. Pressing it
 * places a PopupPanel under the button, and that popup holds a MultiSelectorPanel. When the popup
 * hides, Finalise reads the panel's result back into Options and emits OptionsChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Porifera
{
    public partial class MultiSelectorControl : Button
    {
        /// <summary>
        /// Sent as the first argument of OptionsChanged; _Ready fills it with a new GUID string
        /// when it is null or empty.
        /// </summary>
        public string ControlId { get; set; }

        private PopupPanel popup;
        private MultiSelectorPanel container;
        private List<MultiSelectorPanel.MultiSelectorItem> options;

        [Signal]
        public delegate void OptionsChangedEventHandler(string id, Godot.Collections.Dictionary<string, bool> options);

        public List<MultiSelectorPanel.MultiSelectorItem> Options
        {
            get { return options; }
            set
            {
                options = value;

                if (isReady) { SetupChildren(); }
            }
        }

        private bool isReady = false;

        public override void _Ready()
        {
            base._Ready();

            if (String.IsNullOrEmpty(ControlId)) { ControlId = Guid.NewGuid().ToString(); }

            popup = new PopupPanel();
            popup.Visible = false;
            // Finalise runs on every popup visibility change but returns early while the popup is
            // shown, so results are emitted only on closing.
            popup.VisibilityChanged += Finalise;
            AddChild(popup);

            container = new MultiSelectorPanel();
            container.Connect("resized", new Callable(this, "OnContainerResized"));
            popup.AddChild(container);

            if (Options != null && Options.Any())
            {
                SetupChildren();
            }

            Connect("visibility_changed", new Callable(this, "OnHidden"));

            isReady = true;
        }

        public override void _Pressed()
        {
            base._Pressed();

            SetPopupPosition();
            popup.Visible = true;
        }

        private void Finalise()
        {
            if (popup.Visible) { return; }
            options = container.GetResult();

            Godot.Collections.Dictionary<string, bool> dict = new Godot.Collections.Dictionary<string, bool>();
            
            foreach (var i in options) {
                // Each Id becomes a dictionary key, so item ids must be distinct.
                dict.Add(i.Id, i.Selected);
            }

            EmitSignal(SignalName.OptionsChanged, ControlId, dict);
        }

        private void SetupChildren()
        {
            container.Options = Options;
        }

        private void OnContainerResized() {
            SetPopupPosition();
        }

        private void SetPopupPosition() {
            Rect2 rect = GetGlobalRect();
            Vector2 position = rect.Position;
            position.y += rect.Size.y;
            // Shifts the popup left by how much wider the panel is than the button, aligning their
            // right edges: a 100-wide button with a 160-wide panel moves it 60 left, and a
            // narrower panel gives no shift.
            position.x -= Math.Max(0, container.GetGlobalRect().Size.x - GetGlobalRect().Size.x);

            popup.Position = new Vector2i((int)position.x, (int)position.y);
        }

        private void OnHidden() {
            // Closes an open popup when the button's own visibility changes, then emits the
            // result.
            if (popup.Visible) {
                popup.Visible = false;
                Finalise();
            }
        }
    }
}
