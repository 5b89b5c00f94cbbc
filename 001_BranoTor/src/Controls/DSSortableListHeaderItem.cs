using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace BranoTor.Controls
{
    /// <summary>
    /// Column header of a sortable list. A click sorts by this column, ascending first and then
    /// switching direction, and resets every other header to None before its command runs.
    /// </summary>
    public class DSSortableListHeaderItem : Button
    {
        public enum SortingStatus
        {
            None,
            Ascending,
            Descending
        }

        private static readonly List<DSSortableListHeaderItem> _instances = new List<DSSortableListHeaderItem>();

        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(nameof(Status), typeof(SortingStatus), typeof(DSSortableListHeaderItem), new PropertyMetadata(SortingStatus.None));
        public SortingStatus Status { get => (SortingStatus)GetValue(StatusProperty); set => SetValue(StatusProperty, value); }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(DSSortableListHeaderItem), new PropertyMetadata(string.Empty));
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public DSSortableListHeaderItem()
        {
            _instances.Add(this);
        }

        /// <summary>
        /// Forgets all headers, so the headers of a closed list are not reset by a new one.
        /// </summary>
        public static void RemoveInstances()
        {
            _instances.Clear();
        }

        protected override void OnClick()
        {
            var newStatus = Status == SortingStatus.Ascending ? SortingStatus.Descending : SortingStatus.Ascending;
            foreach (var header in _instances)
            {
                header.Status = SortingStatus.None;
            }
            Status = newStatus;

            base.OnClick();
        }
    }
}
