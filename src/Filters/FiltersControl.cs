/*
 * Shows the persisted filters as tabs, one FilterControl per filter. _Ready loads the filter scene
 * and finds the tab container, then UpdateContent drops tabs whose filter the persistence service
 * no longer returns, reassigns matching ones and adds tabs for the rest. The button handler adds
 * an empty filter tab and selects it.
 */
using Porifera.Services;
using System;
using System.Linq;

namespace Porifera.Filters
{
	public partial class FiltersControl : Godot.Control
	{
		private Godot.TabContainer filtersContainer;

		private Godot.PackedScene filterControlScene;

		public override void _Ready()
		{
			filterControlScene = Godot.GD.Load<Godot.PackedScene>("res://Filters/FilterControl.tscn");
			filtersContainer = GetNode<Godot.TabContainer>("FiltersContainer");
			base._Ready();
			UpdateContent();
		}

		public void OnNewFilterButtonPressed()
		{
			// If the scene root is not a FilterControl, nothing is added.
			if (filterControlScene.Instantiate() is not FilterControl filterControl)
				return;
			filtersContainer.AddChild(filterControl);
			// The new tab is the last child, so count minus one selects it.
			filtersContainer.CurrentTab = filtersContainer.GetTabCount() - 1;
		}

		private void UpdateContent()
		{
			var filters = ServiceManager.Current.PersistenceService.GetFilters();
			// The child list is copied so that removing children does not change what the loop
			// walks.
			var existingFilterNodes = filtersContainer.GetChildren().ToList();
			foreach (var n in existingFilterNodes)
			{
				if (n is not FilterControl fc
					|| filters.Contains(fc.Filter))
					continue;
				filtersContainer.RemoveChild(fc);
				fc.QueueFree();
			}

			foreach (var filter in filters)
			{
				// Casting to object makes this a reference comparison, so a filter only matches a
				// tab holding that same instance.
				var filterControlNode = existingFilterNodes.FirstOrDefault(c => c is FilterControl fc && (object)fc.Filter == (object)filter);
				if (filterControlNode is FilterControl fc)
				{
					fc.Filter = filter;
					continue;
				}

				if (filterControlScene.Instantiate() is not FilterControl control)
					continue;

				control.Filter = filter;
				filtersContainer?.AddChild(control);
			}
		}
	}
}
