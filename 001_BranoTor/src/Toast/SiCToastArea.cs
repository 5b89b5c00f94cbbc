using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;

namespace BranoTor.Toast
{
    /// <summary>
    /// Host panel for toasts. It registers itself with the toast manager on construction and holds
    /// the children of the template's PART_Items panel.
    /// </summary>
    class SiCToastArea : Control
    {

        public enum ToastPosition
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight
        }

        #region Dependency Properties

        public ToastPosition Position
        {
            get { return (ToastPosition)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public static readonly DependencyProperty PositionProperty =
           DependencyProperty.Register("Position", typeof(ToastPosition),
               typeof(SiCToastArea), new PropertyMetadata(ToastPosition.BottomRight));
        #endregion

        #region Constructor

        private System.Collections.IList _items;

        public SiCToastArea()
        {
            SiCToastManager.Instance.RegisterArea(this);
        }

        static SiCToastArea()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SiCToastArea), new FrameworkPropertyMetadata(typeof(SiCToastArea)));
        }

        #endregion

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            var itemsPanel = GetTemplateChild("PART_Items") as System.Windows.Controls.Panel;
            // Stays null if the template has no PART_Items panel; Show and Remove then fail when
            // they use it.
            _items = itemsPanel?.Children;
        }

        /// <summary>
        /// As Toasts may be requested to show from a different thread than the main thread,
        /// it is crucial to only run the root window code on the main thread.
        /// !!! ALWAYS CHECK DISPATCHER ACCESSABILITY !!!
        /// </summary>
        public bool Show(SiCToast toast)
        {
            var window = Window.GetWindow(this);
            bool result;
            // No presentation source means the window is not shown or has already been closed, so
            // the toast is rejected with false.
            if (PresentationSource.FromVisual(window) != null)
            {
                lock (_items)
                {
                    _items.Add(toast);
                    result = true;
                }
            }
            else
            {
                // Possible scenario: Attempt to show a notification after main window has been closed.
                return false;
            }

            return result;
        }

        internal void Remove(SiCToast toast)
        {
            // Removing a toast that was never added is a no-op.
            if (_items.Contains(toast))
            {
                _items.Remove(toast);
            }
        }
    }
}
