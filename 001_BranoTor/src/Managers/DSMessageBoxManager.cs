/*
 * Runs one shared message box for the whole application. Each Show, ShowDialog, ShowInfo or
 * ShowError call first closes the previous box if it is the active window, then builds a new
 * DSMessageBoxControl inside a new SiCModalWindow and shows it, either modeless or modal.
 * MessageBoxWindow and MessageBoxControl always refer to the most recently built box. Update and
 * SetDialogResult act on that box only while its window is the active window; otherwise they do
 * nothing. ShowInfo and ShowError take their title and OK label from string resources and close
 * the box when the button is pressed.
 */
using BranoTor.Controls;
using SiControls.Commands;
using SiControls.CustomControls;
using SharedUtility;
using System.Runtime.CompilerServices;
using System.Windows;
using VelbeTra;

namespace BranoTor.Managers
{
    public class DSMessageBoxManager
    {
        /// <summary>
        /// The constructor is private, so every caller shares this instance and its current window.
        /// </summary>
        public static DSMessageBoxManager Instance { get; } = new DSMessageBoxManager();

        /// <summary>
        /// Null until the first box is shown, then replaced by a new window on every show call.
        /// </summary>
        public SiCModalWindow MessageBoxWindow { get; private set; }

        /// <summary>
        /// The content of MessageBoxWindow; Update writes its changes into this control.
        /// </summary>
        private DSMessageBoxControl MessageBoxControl;

        private DSMessageBoxManager()
        {

        }

        /// <summary>
        /// Shows the box modeless and returns at once. The default maxProgress of -1 leaves the
        /// control's MaxProgress at its own default.
        /// </summary>
        public void Show(Window owner, string title, string message, bool canProgress, DSMessageBoxControl.Icons icon = DSMessageBoxControl.Icons.Default, string commandName = "", SiCRelayCommand commandAction = null, int maxProgress = -1, bool cancellable = true)
        {
            // A box that is open but not the active window is not closed here; its reference is
            // simply replaced.
            this.CloseIfOpen();

            // Sorgt unten dafür, dass bei einem gesetzten 'commandName' immer auch eine Standard-CommandAction da ist. Bedeutet: Wenn sich jemand um den 'commandName' kümmert, sollte auch eine 'commandAction' vorhanden sein!
            if (commandAction == null && !string.IsNullOrEmpty(commandName))
            {
                // After this step commandAction is never null when a commandName is given, so the
                // fallback in InitiallyConfigureMessageBox, which sets a positive dialog result,
                // is never used for Show.
                commandAction = new SiCRelayCommand(this.CloseCommand);
            }

            this.InitiallyConfigureMessageBox(owner, title, message, canProgress, icon, commandName, commandAction, maxProgress, cancellable);
            this.MessageBoxWindow.Show();
        }


        /// <summary>
        /// Blocks until the window closes. No action is substituted here, so a commandName with a
        /// null commandAction gets CloseDialogWithPositiveResult, and pressing the button returns
        /// true.
        /// </summary>
        public bool? ShowDialog(Window owner, string title, string message, bool canProgress, DSMessageBoxControl.Icons icon = DSMessageBoxControl.Icons.Default, string commandName = "", SiCRelayCommand commandAction = null, int maxProgress = -1, bool cancellable = true)
        {
            this.CloseIfOpen();

            this.InitiallyConfigureMessageBox(owner, title, message, canProgress, icon, commandName, commandAction, maxProgress, cancellable);
            return this.MessageBoxWindow.ShowDialog();
        }

        public void ShowInfo(Window owner, string message, SiCRelayCommand commandAction = null)
        {
            string title = VelbeTraWrapper.GetStringResource(nameof(Resources.String_IDS_ApplicationName));
            DSMessageBoxControl.Icons icon = DSMessageBoxControl.Icons.Info;

            this.ShowSimpleConfirmMessage(owner, title, message, icon, commandAction);
        }

        public void ShowError(Window owner, string message, SiCRelayCommand commandAction = null)
        {
            string title = VelbeTraWrapper.GetStringResource(nameof(Resources.String_IDS_Error));
            DSMessageBoxControl.Icons icon = DSMessageBoxControl.Icons.Error;

            this.ShowSimpleConfirmMessage(owner, title, message, icon, commandAction);
        }

        /// <summary>
        /// In WPF, DialogResult can only be set on a window shown with ShowDialog. For a box from
        /// Show the setter throws InvalidOperationException, which is logged, and the box stays
        /// open.
        /// </summary>
        public void SetDialogResult(bool result)
        {
            if (this.MessageBoxWindow == null || !this.MessageBoxWindow.IsActive)
            {
                return;
            }

            try
            {
                this.MessageBoxWindow.DialogResult = result;
            }
            catch (System.InvalidOperationException exception)
            {
                Logging.LogError(exception.Message);
            }
        }

        /// <summary>
        /// A null argument, or Icons.Invalid, leaves that field unchanged. The description defaults
        /// to an empty string, so any progress update without a description clears the old one.
        /// </summary>
        public void Update(string title = null, string message = null, DSMessageBoxControl.Icons icon = DSMessageBoxControl.Icons.Invalid, int? progress = null, string description = "", bool? cancellable = null)
        {
            if (this.MessageBoxWindow == null || !this.MessageBoxWindow.IsActive)
            {
                return;
            }

            // Daten aktualisieren
            if (title != null)
            {
                this.MessageBoxControl.Title = title;
            }
            if (message != null)
            {
                this.MessageBoxControl.Message = message;
            }
            if (icon != DSMessageBoxControl.Icons.Invalid)
            {
                this.MessageBoxControl.Icon = icon;
            }

            if (cancellable != null)
            {
                this.MessageBoxControl.Cancellable = (bool)cancellable;
            }

            // Progress is ignored for boxes built without canProgress. Otherwise it is clamped to
            // 0..MaxProgress: with MaxProgress 100, 130 becomes 100 and -5 becomes 0.
            if (this.MessageBoxControl.CanProgress && progress != null)
            {
                int p = (int)progress;
                int m = this.MessageBoxControl.MaxProgress;

                int progressValue = p < 0 ? 0 : p;
                progressValue = progressValue > m ? m : progressValue;
                this.MessageBoxControl.Progress = progressValue;
                this.MessageBoxControl.ProgressDescription = description;
            }
        }

        /// <summary>
        /// Builds a box with no progress, no cancel and an OK label. With no action given, the
        /// button closes the box.
        /// </summary>
        private void ShowSimpleConfirmMessage(Window owner, string title, string message, DSMessageBoxControl.Icons icon, SiCRelayCommand commandAction = null)
        {
            this.CloseIfOpen();

            if (commandAction == null)
            {
                commandAction = new SiCRelayCommand(this.CloseCommand);
            }

            string commandName = VelbeTraWrapper.GetStringResource(nameof(Resources.String_IDS_StatusOK));

            this.InitiallyConfigureMessageBox(owner, title, message, false, icon, commandName, commandAction, -1, false);
            this.MessageBoxWindow.Show();
        }

        /// <summary>
        /// Builds a new control and window on every call; nothing from an earlier box is reused.
        /// </summary>
        private void InitiallyConfigureMessageBox(Window owner, string title, string message, bool canProgress, DSMessageBoxControl.Icons icon, string commandName, SiCRelayCommand commandAction, int maxProgress, bool cancellable)
        {
            // Das zum Anzeigen benutze Control erstellen
            this.MessageBoxControl = new DSMessageBoxControl();

            // Das Modal-Window erstellen, in dem das 'MessageBoxControl' angezeigt wird
            Window mainWindow = Application.Current.MainWindow;

            this.MessageBoxWindow = new SiCModalWindow
            {
                Content = this.MessageBoxControl,
                HasHeader = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ContentWidth = 600,
                ContentHeight = 201,
                ContentMargin = new Thickness(0),
                ContentPadding = new Thickness(0)
            };

            // Größe bestimmen
            double width = owner?.ActualWidth ?? mainWindow.ActualWidth;
            // The window takes the size of the owner, or of the main window when there is no
            // owner, while ContentWidth and ContentHeight size the box inside it. A zero size, as
            // for a window that has not been laid out, keeps the default window size.
            double height = owner?.ActualHeight ?? mainWindow.ActualHeight;

            if (owner != null)
            {
                // Setting an owner is needed for WindowStartupLocation.CenterOwner to have a
                // window to center on.
                this.MessageBoxWindow.Owner = owner;
            }

            if (width > 0 && height > 0)
            {
                this.MessageBoxWindow.Width = width;
                this.MessageBoxWindow.Height = height;
            }

            this.MessageBoxControl.Title = title;
            this.MessageBoxControl.Message = message;
            this.MessageBoxControl.Icon = icon;
            this.MessageBoxControl.CanProgress = canProgress;
            this.MessageBoxControl.CommandName = commandName;
            this.MessageBoxControl.Cancellable = cancellable;

            // Sorgt unten dafür, dass bei einem gesetzten 'commandName' immer auch eine Standard-CommandAction da ist. Bedeutet: Wenn sich jemand um den 'commandName' kümmert, sollte auch eine 'commandAction' vorhanden sein!
            if (commandAction == null && !string.IsNullOrEmpty(commandName))
            {
                // Only a ShowDialog call reaches this case, because the other paths already supply
                // an action. Pressing the button then closes the dialog with a result of true.
                commandAction = new SiCRelayCommand(this.CloseDialogWithPositiveResult);
            }

            // Maximum nur setzen, wenn das 'NachrichtenControl' Progress sichtbar ist (bzw. seine ProgressBar), ansonsten wird die Progress-Grid Property entfernt! (siehe inital value > 0)
            if (canProgress && maxProgress > 0)
            {
                this.MessageBoxControl.MaxProgress = maxProgress;
            }

            // Assigned last, so the fallback action chosen above is the one bound to the button.
            this.MessageBoxControl.CommandAction = commandAction;
        }

        /// <summary>
        /// Only an active window counts as open here.
        /// </summary>
        private void CloseIfOpen()
        {
            if (this.MessageBoxWindow != null && this.MessageBoxWindow.IsActive)
            {
                this.MessageBoxWindow.Close();
            }
        }

        private void CloseCommand(object parameter)
        {
            this.CloseIfOpen();
        }

        /// <summary>
        /// The default button action for ShowDialog, which makes ShowDialog return true.
        /// </summary>
        private void CloseDialogWithPositiveResult(object parameter)
        {
            this.SetDialogResult(true);
        }
    }
}
