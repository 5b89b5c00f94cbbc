/*
 * Base toast control that holds the heading, the description, a message ID and the owning service,
 * and provides a two-step close. Close raises ToastCloseInvoked, yields once, then raises
 * ToastClosed. Both events bubble, so a containing element can handle them for all of its toasts.
 * Subclasses set their own default style and decide when Close is called.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BranoTor.Toast
{
    abstract class SiCToast : ContentControl
    {
        
        #region Dependency Properties
        public static readonly DependencyProperty HeadingProperty =
            DependencyProperty.Register("Heading", typeof(string), typeof(SiCToast),
                new FrameworkPropertyMetadata(string.Empty));
        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register("Description", typeof(string), typeof(SiCToast),
                new FrameworkPropertyMetadata(string.Empty));

        #endregion
        /// <summary>
        /// Identifier supplied by whoever creates the toast, such as the progressing toast's
        /// constructor.
        /// </summary>
        public string MessageID { get; set; }

        public MonitoredServices.SiCMonitoredService CorrespondingService { get; set; }

        public string Heading
        {
            get { return (string)GetValue(HeadingProperty); }
            set { SetValue(HeadingProperty, value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        /// <summary>
        /// Set by Close and never cleared here, so each toast closes at most once.
        /// </summary>
        public bool IsClosing { get; set; }

        /// <summary>
        /// Raised first, asking listeners to start closing the toast.
        /// </summary>
        public static readonly RoutedEvent ToastCloseInvokedEvent =
            EventManager.RegisterRoutedEvent("ToastCloseInvoked", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SiCToast));

        /// <summary>
        /// Raised after the yield, once ToastCloseInvoked listeners have had a chance to run.
        /// </summary>
        public static readonly RoutedEvent ToastClosedEvent =
            EventManager.RegisterRoutedEvent("ToastClosed", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SiCToast));

        public event RoutedEventHandler ToastCloseInvoked
        {
            add { AddHandler(ToastCloseInvokedEvent, value); }
            remove { RemoveHandler(ToastCloseInvokedEvent, value); }
        }

        public event RoutedEventHandler ToastClosed
        {
            add { AddHandler(ToastClosedEvent, value); }
            remove { RemoveHandler(ToastClosedEvent, value); }
        }


        /// <summary>
        /// Returns to its caller at Task.Yield, so ToastClosed is raised after the caller has
        /// continued; callers cannot await it.
        /// </summary>
        public async void Close()
        {
            if (IsClosing)
            {
                // Recursion lock
                return;
            }
            IsClosing = true;

            // Call the event that requests to close the toast
            RaiseEvent(new RoutedEventArgs(SiCToast.ToastCloseInvokedEvent));

            // Give external listeners time to react to the close event.
            await Task.Yield();
            RaiseEvent(new RoutedEventArgs(SiCToast.ToastClosedEvent));

        }
    }
}
