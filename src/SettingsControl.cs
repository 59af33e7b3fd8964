/*
 * Binds a settings panel to PersistenceService. _Ready copies each stored setting into its
 * control, and each change handler writes the control's new value straight back, so there is no
 * separate save step. When the panel is hidden, the persistence service is asked to update its
 * views, so the display settings are applied then.
 */
using Godot;
using Porifera.Services;

namespace Porifera
{
	public partial class SettingsControl : VBoxContainer
	{
		private CheckBox dateCheckBox;
		private CheckBox timeCheckBox;
		private CheckBox markReadCheckBox;
		private CheckBox offlineModeCheckBox;
		private SpinBox refreshSpinBox;
		private LineEdit dateFormatEdit;
		private LineEdit timeFormatEdit;

		private bool hasViewChanges = false;

		// Called when the node enters the scene tree for the first time.
		public override void _Ready()
		{
			// The % prefix looks nodes up by scene-unique name, so these controls must be marked
			// unique in the scene.
			this.dateCheckBox = GetNode<CheckBox>("%ShowDateCheckBox");
			this.dateCheckBox.ButtonPressed = ServiceManager.Current.PersistenceService.ShowDate;

			this.timeCheckBox = GetNode<CheckBox>("%ShowTimeCheckBox");
			this.timeCheckBox.ButtonPressed = ServiceManager.Current.PersistenceService.ShowTime;

			this.markReadCheckBox = GetNode<CheckBox>("%MarkReadCheckBox");
			this.markReadCheckBox.ButtonPressed = ServiceManager.Current.PersistenceService.MarkReadOnExpand;

			this.offlineModeCheckBox = GetNode<CheckBox>("%OfflineModeCheckBox");
			this.offlineModeCheckBox.ButtonPressed = ServiceManager.Current.PersistenceService.StayOffline;

			this.refreshSpinBox = GetNode<SpinBox>("%RefreshSpinBox");
			this.refreshSpinBox.Value = ServiceManager.Current.PersistenceService.SubscriptionRefreshMinutes;

			this.dateFormatEdit = GetNode<LineEdit>("%DateFormatEdit");
			this.dateFormatEdit.Text = ServiceManager.Current.PersistenceService.DateFormat;

			this.timeFormatEdit = GetNode<LineEdit>("%TimeFormatEdit");
			this.timeFormatEdit.Text = ServiceManager.Current.PersistenceService.TimeFormat;

			// The handler is connected by its method-name string, so renaming OnHidden breaks the
			// connection without a compile error.
			this.Connect("visibility_changed", new Callable(this, "OnHidden"));
		}

		private void OnShowDateCheckBoxPressed()
		{
			hasViewChanges = true;
			// The state is read from the control after the press, so it reflects the toggled
			// value.
			ServiceManager.Current.PersistenceService.ShowDate = this.dateCheckBox.ButtonPressed;
		}

		private void OnShowTimeCheckBoxPressed()
		{
			hasViewChanges = true;
			ServiceManager.Current.PersistenceService.ShowTime = this.timeCheckBox.ButtonPressed;
		}


		private void OnRefreshSpinBoxChanged()
		{
			ServiceManager.Current.PersistenceService.SubscriptionRefreshMinutes = this.refreshSpinBox.Value;
		}

		private void OnDateFormatEditChanged(string text)
		{
			hasViewChanges = true;
			ServiceManager.Current.PersistenceService.DateFormat = text;
		}

		private void OnTimeFormatEditChanged(string text)
		{
			hasViewChanges = true;
			ServiceManager.Current.PersistenceService.TimeFormat = text;
		}

		public void MarkReadCheckBoxPressed()
		{
			ServiceManager.Current.PersistenceService.MarkReadOnExpand = this.markReadCheckBox.ButtonPressed;
		}

		public void OnOfflineModeCheckBoxPressed()
		{
			hasViewChanges = true;
			ServiceManager.Current.PersistenceService.StayOffline = this.offlineModeCheckBox.ButtonPressed;
		}

		/// <summary>
		/// visibility_changed fires on both show and hide, and the Visible check limits the refresh
		/// to hiding, so views are rebuilt once when editing ends rather than on every keystroke in
		/// the format fields.
		/// </summary>
		private void OnHidden()
		{
			if (!this.Visible)
			{
				UpdateViews();
			}
		}

		private void UpdateViews()
		{
			ServiceManager.Current.PersistenceService.UpdateViews();
		}
	}
}
