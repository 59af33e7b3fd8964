/*
 * Shows one checkbox per MultiSelectorItem and writes the boxes' states back into the item list on
 * request. Setting Options rebuilds the boxes once the panel is ready, and GetResult copies
 * changed states into the list by Id.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Porifera
{
    public partial class MultiSelectorPanel : VBoxContainer
    {
        public struct MultiSelectorItem
        {
            public MultiSelectorItem(string id, string displayText, bool selected)
            {
                Id = id;
                DisplayText = displayText;
                Selected = selected;
            }

            public string Id { get; }
            public string DisplayText { get; }
            public bool Selected { get; }
        }

        /// <summary>
        /// Maps each item Id to its checkbox; GetResult reads the states through it.
        /// </summary>
        private Godot.Collections.Dictionary<string, CheckBox> checkBoxes;

        private List<MultiSelectorItem> options;
        public List<MultiSelectorItem> Options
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
            // Created first so that SetupChildren, called at the end of _Ready, can clear and fill
            // it.
            checkBoxes = new Godot.Collections.Dictionary<string, CheckBox>();
            base._Ready();

            isReady = true;
            // Options assigned before the panel entered the tree are shown now.
            if (options != null) { SetupChildren(); }
        }

        private void SetupChildren()
        {
            foreach (var i in GetChildren()) {
                // QueueFree removes the old boxes at frame end, while checkBoxes is cleared at
                // once, so only the new boxes are read.
                i.QueueFree();
            }

            checkBoxes.Clear();
            foreach (var i in Options) {
                CheckBox c = new CheckBox();
                c.ButtonPressed = i.Selected;
                c.Text = Utils.Truncate(i.DisplayText, 10);
                checkBoxes.Add(i.Id, c);
                
                AddChild(c);
            }
        }

        public List<MultiSelectorItem> GetResult() {
            foreach (var i in checkBoxes) {
                MultiSelectorItem item = options.FirstOrDefault(o => o.Id == i.Key);
                if (item.Selected == i.Value.ButtonPressed) {continue;}
                // The item's properties are read-only, so a changed state needs a new struct
                // stored at the old item's index.
                MultiSelectorItem updatedItem = new MultiSelectorItem(item.Id, item.DisplayText, i.Value.ButtonPressed);
                options[options.IndexOf(item)] = updatedItem;
            }

            return Options;
        }
    }
}
