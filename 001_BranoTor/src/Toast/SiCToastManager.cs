/*
 * Shows, updates and closes toast notifications on the UI dispatcher, keeping one live toast per
 * message ID and passing each toast to every registered display area. Calls from other threads are
 * re-posted to the dispatcher, so the toast dictionary and the host window are changed only on
 * that thread. A host window sized to the work area is created with the first toast and closed
 * when the last one closes. Notification keys the user chose to ignore are stored as a JSON list
 * of strings in the ignore file and checked before a service notification is shown.
 */
using VelbeTra;
using BranoTor.Managers;
using BranoTor.MonitoredServices;
using Newtonsoft.Json;
using SharedBase;
using SharedUtility;
using SharedUtility.ServiceMessage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace BranoTor.Toast
{
    internal class SiCToastManager
    {
        #region Fields
        private readonly Dispatcher _dispatcher;
        public SiCToastWindow Window;
        public string IgnoreFilePath { get; set; }

        /// <summary>
        /// Guards the read, append and write sequence in AddIgnoreKey.
        /// </summary>
        private object lockObject = new object();
        /// <summary>
        /// Live toasts keyed by MessageID; entries are removed in OnToastClosed, and the host
        /// window closes once this becomes empty.
        /// </summary>
        private Dictionary<string, SiCToast> toasts = new Dictionary<string, SiCToast>();
        /// <summary>
        /// Display areas are only ever added, never removed, so each registered area receives every
        /// later toast and its removal.
        /// </summary>
        private static readonly List<SiCToastArea> Areas = new List<SiCToastArea>();
        #endregion

        #region Constructor
        private SiCToastManager()
        {
            // Falls back to the creating thread's dispatcher when there is no WPF Application.
            _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Lazy builds the single instance on the first read of Instance, and by default only one
        /// thread runs the factory.
        /// </summary>
        private static readonly Lazy<SiCToastManager> _lazyInstance = new Lazy<SiCToastManager>(() => new SiCToastManager());
        public static SiCToastManager Instance => _lazyInstance.Value;
        #endregion

        #region Methods
        public void Show(SiCServiceNotification notification)
        {
            // The ignore check reads the file on the calling thread; a null or empty IgnoreKey is
            // never ignored.
            if (!CheckIfIgnored(notification.IgnoreKey))
            {
                Logging.LogInfo(
                    $"Showing Notification from {CommonResources.GetCompleteServiceName((int)notification.SendingService)}");
                // The whole call is re-posted, so on the UI thread the ignore check and log run a
                // second time.
                if (!_dispatcher.CheckAccess())
                {
                    _dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            Show(notification);
                        }));
                    return;
                }

                SiCMonitoredService correspondingService =
                    SiCServicesMonitorManager.Instance.GetServiceByType(notification.SendingService);

                // Service notifications become ignorable toasts so the close handler can act on
                // the user's ignore and remind-later choices.
                SiCToast toast = new SiCIgnorableToast()
                {
                    MessageID = notification.MessageID,
                    IgnoreKey = notification.IgnoreKey,
                    Heading = notification.NotificationHeader,
                    Description = notification.NotificationText,
                    HasIgnoreButton = notification.HasIgnoreButton,
                    HasIgnoreComboBox = notification.HasIgnoreComboBox,
                    IgnoreText = notification.IgnoreText,
                    CorrespondingService = correspondingService
                };

                Show(toast);
            }
            else
            {
                Logging.LogInfo(
                    $"Ignoring Notification from {CommonResources.GetCompleteServiceName((int)notification.SendingService)}");
            }

        }

        public void Show(string messageId, string header, string text, double? initialProgress)
        {
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        Show(messageId, header, text, initialProgress);
                    }));
                return;
            }

            var toast = new SiCProgressingToast(messageId, header, text, initialProgress);
            Show(toast);
        }

        private void Show(SiCToast toast)
        {
            if (toast == null)
            {
                return;
            }

            // A repeated MessageID replaces the earlier toast; its entry must be removed by
            // OnToastClosed before the Add below, or that Add throws on the duplicate key.
            if (toasts.TryGetValue(toast.MessageID, out SiCToast existingToast))
            {
                existingToast.Close();
            }

            // Unsubscribed again in OnToastClosed, so a closed toast holds no handler.
            toast.ToastClosed += OnToastClosed;

            if (Window == null)
            {
                // WorkArea is the primary screen minus the taskbar, so the areas can place toasts
                // anywhere inside it.
                var workArea = SystemParameters.WorkArea;
                Window = new SiCToastWindow()
                {
                    Left = workArea.Left,
                    Top = workArea.Top,
                    Width = workArea.Width,
                    Height = workArea.Height
                };
                Window.Show();
            }

            // With no registered areas the toast is tracked but appears nowhere.
            foreach (var area in Areas)
            {
                area.Show(toast);
            }

            toasts.Add(toast.MessageID, toast);
        }

        public void CloseToast(string messageID)
        {
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        CloseToast(messageID);
                    }));
                return;
            }

            // Unknown IDs are skipped silently; the dictionary entry is removed by OnToastClosed,
            // not here.
            if (toasts.TryGetValue(messageID, out SiCToast toast))
            {
                toast.Close();
            }
        }

        public void UpdateToast(string messageId, string text, double? progress)
        {
            // Arguments are checked on the calling thread so the caller, not the dispatcher, gets
            // the exception; its message is the parameter name.
            if (string.IsNullOrEmpty(messageId))
            {
                throw new ArgumentException(nameof(messageId));
            }

            if (text == null)
            {
                throw new ArgumentException(nameof(text));
            }

            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        UpdateToast(messageId, text, progress);
                    }));
                return;
            }

            if (toasts.TryGetValue(messageId, out SiCToast toast))
            {
                // Only progressing toasts accept updates; a null progress is passed on to Update
                // unchanged.
                if (toast is SiCProgressingToast progressingToast)
                {
                    progressingToast.Update(text, progress);
                }
                else
                {
                    Logging.LogError($"The toast with ID {messageId} does not support updates.");
                }
            }
            else
            {
                Logging.LogError($"There is no toast with ID {messageId} to update.");
            }
        }

        public bool IsToastOpen(string messageID)
        {
            return toasts.ContainsKey(messageID);
        }

        private void OnToastClosed(object sender, RoutedEventArgs routedEventArgs)
        {
            if (sender is SiCToast closedToast)
            {
                closedToast.ToastClosed -= OnToastClosed;
                Logging.LogInfo($"Notification Closed: {closedToast.Description}");

                if (closedToast is SiCIgnorableToast ignorableToast)
                {
                    // Saving the key means a later Show(notification) with the same IgnoreKey only
                    // logs and displays nothing.
                    if (ignorableToast.IgnoreThisMessage &&
                        !string.IsNullOrEmpty(ignorableToast.IgnoreKey))
                    {
                        AddIgnoreKey(ignorableToast.IgnoreKey);
                        Logging.LogInfo(
                            $"Future Toasts with key '{ignorableToast.IgnoreKey}' from Sender {ignorableToast.CorrespondingService?.ServiceName} will be ignored");
                    }

                    // An index of -1 means no remind-later choice was made; any other index is
                    // handed to the sending service.
                    if ((ignorableToast.SelectedRemindMeLaterIndex > -1) &&
                        (ignorableToast.CorrespondingService != null))
                    {
                        ignorableToast.CorrespondingService.HandleAskLater(ignorableToast
                            .SelectedRemindMeLaterIndex);
                    }
                }

                // Removing the entry here is what lets Show add a replacement toast under the same
                // MessageID.
                if (toasts.ContainsKey(closedToast.MessageID))
                {
                    toasts.Remove(closedToast.MessageID);
                }

                foreach (var area in Areas)
                {
                    area.Remove(closedToast);
                }
            }

            // Runs even when the sender is not a toast; the window is nulled so the next Show
            // creates a fresh one.
            if ((toasts.Count == 0) && (Window != null))
            {
                Window.Close();
                Window = null;
            }
        }

        #region Ignore File Methods
        /// <summary>
        /// Keys already present are not written again; if the read fails it yields an empty list,
        /// so the write replaces the file with just this key.
        /// </summary>
        public void AddIgnoreKey(string ignoreKey)
        {
            lock (lockObject)
            {
                List<string> ignores = ReadIgnoreFile();
                if (!ignores.Contains(ignoreKey))
                {
                    ignores.Add(ignoreKey);
                    WriteIgnoreFile(ignores);
                }
            }
        }

        public void ResetIgnoredNotifications()
        {
            // Writes an empty JSON array; with no IgnoreFilePath set the write returns false and
            // the error box is shown.
            if (WriteIgnoreFile(new List<string>()))
            {
                DSMessageBoxManager.Instance.ShowInfo(Application.Current.MainWindow,
                    VelbeTraWrapper.GetStringResource("String_IDS_WindowsNotification_IgnoresReset"));
            }
            else
            {
                DSMessageBoxManager.Instance.ShowError(Application.Current.MainWindow,
                    VelbeTraWrapper.GetStringResource("String_IDS_WindowsNotification_ResetIgnoresError"));
            }
        }

        public bool CheckIfIgnored(string ignoreKey)
        {
            if (string.IsNullOrEmpty(ignoreKey))
            {
                return false;
            }

            List<string> ignoredKeys = ReadIgnoreFile();
            return ignoredKeys?.Contains(ignoreKey) ?? false;
        }

        private List<string> ReadIgnoreFile()
        {
            List<string> ignoredMessages = new List<string>();
            // With no path, nothing is ignored; a missing file or invalid JSON is logged and gives
            // an empty list, as does JSON null.
            if (!string.IsNullOrEmpty(IgnoreFilePath))
            {
                try
                {
                    string json = File.ReadAllText(IgnoreFilePath);
                    ignoredMessages = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                }
                catch (Exception e)
                {
                    Logging.LogError(e.Message);
                }
            }

            return ignoredMessages;
        }

        private bool WriteIgnoreFile(IEnumerable<string> ignoreKeys)
        {
            // Returns false without touching the disk when there is no path or no list, so callers
            // can report failure.
            if (string.IsNullOrEmpty(IgnoreFilePath) || (ignoreKeys == null))
            {
                return false;
            }

            try
            {
                string json = JsonConvert.SerializeObject(ignoreKeys, Formatting.Indented);
                File.WriteAllText(IgnoreFilePath, json);
                return true;
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
                return false;
            }
        }
        #endregion

        public void RegisterArea(SiCToastArea area)
        {
            Areas.Add(area);
        }

        #endregion
    }
}
