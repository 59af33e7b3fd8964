/*
 * Shows modal confirm and accept dialogs and toast-style notifications through nodes taken from
 * the scene root of ServiceManager.Current. Connect runs lazily on first use, so the scene root
 * must already exist by then. Only one dialog can be open at a time, and its callbacks sit in
 * fields that both dialogs share. Those fields are emptied by the click handlers before the
 * callback runs. Notify is serialized by a static lock and returns an id that can be used to
 * replace that notification later.
 */
using Godot;
using Porifera.Services;
using System;

namespace Porifera.Services
{
    public class UserNotificationService
    {
        /// <summary>
        /// A lock for adding and removing notifications
        /// </summary>
        private static readonly Object notificationLock = new Object();
        public enum NotificationType
        {
            Info,
            Warning,
            Error,
            Progress,
            Success
        }
        private const string DefaultOkText = "OK";
        private const string DefaultCancelText = "Cancel";
        /// <summary>
        /// Guards Connect so the click handlers are subscribed only once; a second subscription
        /// would run each callback twice.
        /// </summary>
        bool isConnected;

        ConfirmationDialog confirmationDialog;
        AcceptDialog acceptDialog;
        NotificationContainer notificationContainer;

        public void ShowConfirmDialog(
            string message,
            Action onOk = null,
            Action onCancel = null,
            string okText = null,
            string cancelText = null)
        {
            if (!isConnected)
            {
                Connect();
            }

            // A request made while any dialog is open is dropped, not queued, and its callbacks
            // never run.
            if (isDialogShowing)
            {
                return;
            }

            isDialogShowing = true;
            lastOkAction = onOk;
            lastCancelAction = onCancel;

            confirmationDialog.DialogText = message;
            confirmationDialog.OkButtonText = okText ?? DefaultOkText;
            confirmationDialog.CancelButtonText = cancelText ?? DefaultCancelText;
            confirmationDialog.PopupCentered();
        }

        /// <summary>
        /// Shared by both dialogs, which works only because the showing flag allows a single dialog
        /// at once.
        /// </summary>
        bool isDialogShowing = false;
        Action lastOkAction;
        Action lastCancelAction;
        public void ShowAcceptDialog(
            string message,
            Action onOk = null,
            string okText = null)
        {
            if (!isConnected)
            {
                Connect();
            }

            if (isDialogShowing)
            {
                return;
            }

            isDialogShowing = true;
            lastOkAction = onOk;
            acceptDialog.DialogText = message;
            acceptDialog.OkButtonText = okText ?? DefaultOkText;
            acceptDialog.PopupCentered();
        }

        public Guid Notify(
            string text,
            NotificationType type = NotificationType.Info,
            Guid idToReplace = default(Guid),
            string buttonText = null,
            Action buttonAction = null)
        {
            lock (notificationLock)
            {
                if (!isConnected)
                {
                    Connect();
                }

                // An empty Guid means nothing is replaced; passing an id returned earlier removes
                // that notification first, which suits progress updates.
                if (idToReplace != default(Guid))
                {
                    notificationContainer.RemoveNotification(idToReplace);
                }

                // A replacement still gets a fresh id, so a caller must keep the returned id for
                // the next replacement.
                var newId = Guid.NewGuid();

                notificationContainer.AddNotification(newId, text, type, buttonText, buttonAction);

                return newId;
            }
        }

        private void Connect()
        {
            confirmationDialog = ServiceManager.Current.SceneRoot.ConfirmationDialog;
            acceptDialog = ServiceManager.Current.SceneRoot.AcceptDialog;
            // Both dialogs route to the same handlers, which read whichever callbacks were stored
            // last.
            acceptDialog.Confirmed += OnOkClicked;
            acceptDialog.Cancelled += OnCancelClicked;
            confirmationDialog.Confirmed += OnOkClicked;
            confirmationDialog.Cancelled += OnCancelClicked;
            notificationContainer = ServiceManager.Current.SceneRoot.NotificationContainer;
            isConnected = true;
        }

        private void OnOkClicked()
        {
            var action = lastOkAction;
            // Cleared before invoking so a stale callback cannot fire on the next dialog, and the
            // showing flag is freed for a dialog that the callback opens.
            lastOkAction = null;
            lastCancelAction = null;
            isDialogShowing = false;
            action?.Invoke();
        }

        private void OnCancelClicked()
        {
            // Works the same way as OnOkClicked, but runs the cancel callback instead.
            var action = lastCancelAction;
            lastOkAction = null;
            lastCancelAction = null;
            isDialogShowing = false;
            action?.Invoke();
        }
    }
}
