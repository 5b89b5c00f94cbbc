/*
 * Toast that reports the progress of a running operation. A null value shows an indeterminate bar,
 * numeric values are clamped to 0–100, and a negative value switches the toast into a failed
 * state. The failed state paints the bar with the error brush at 100 percent and then blocks
 * further numeric updates. Colours are looked up by resource key through FindResource, so those
 * keys must exist in the application's resources.
 */
using BranoTor.Managers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BranoTor.Toast
{
    class SiCProgressingToast : SiCToast
    {
        private const string _normalProgressColorResourceKey = "IDB_Status_Warning";
        private const string _failedProgressColorResourceKey = "IDB_Status_Error";

        /// <summary>
        /// Once set, it is never reset anywhere in this class.
        /// </summary>
        private bool _isFailed = false;
        public SiCProgressingToast(string messageId, string header, string text, double? initialProgress)
        {
            MessageID = messageId;
            Heading = header;
            Description = text;
            // A null initial progress means indeterminate; the brush then keeps its Green default.
            IsIndeterminate = !initialProgress.HasValue;
            if (!IsIndeterminate)
            {
                // For example, -1 goes straight to the failed state and returns, so the warning
                // brush below is never applied.
                if (initialProgress < 0)
                {
                    SetFailedState();
                    return;
                }

                ForegroundBrush = (Brush)Application.Current.FindResource(_normalProgressColorResourceKey);
                Progress = ClampProgress(initialProgress);
            }
        }

        static SiCProgressingToast()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SiCProgressingToast), new FrameworkPropertyMetadata(typeof(SiCProgressingToast)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Only a toast that has already failed when its template is applied gets
            // click-to-close; a failure reached later through Update does not attach the handler.
            if (_isFailed)
            {
                MouseLeftButtonDown += new MouseButtonEventHandler(
                    (sender, args) =>
                    {
                        (sender as SiCToast)?.Close();
                    });
            }
        }

        #region Dependency Properties
        public double Progress
        {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }
        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register("Progress", typeof(double),
                typeof(SiCProgressingToast), new PropertyMetadata(0.0));

        public bool IsIndeterminate
        {
            get { return (bool)GetValue(IsIndeterminateProperty); }
            set { SetValue(IsIndeterminateProperty, value); }
        }
        public static readonly DependencyProperty IsIndeterminateProperty =
            DependencyProperty.Register("IsIndeterminate", typeof(bool),
                typeof(SiCProgressingToast), new PropertyMetadata(false));

        public Brush ForegroundBrush
        {
            get { return (Brush)GetValue(ForegroundBrushProperty); }
            set { SetValue(ForegroundBrushProperty, value); }
        }
        public static readonly DependencyProperty ForegroundBrushProperty =
            DependencyProperty.Register("ForegroundBrush", typeof(Brush), typeof(SiCProgressingToast),
                new PropertyMetadata(Brushes.Green));
        #endregion

        #region Methods

        /// <summary>
        /// The text is always replaced. With a number, 150 shows as 100, 40 as 40, and -1 turns the
        /// toast failed. With null, the bar resets to 0 and becomes indeterminate.
        /// </summary>
        public void Update(string notificationText, double? progress)
        {
            Description = notificationText;
            if (progress != null)
            {
                // Only numeric updates are blocked here; a null progress still reaches the else
                // branch.
                if (_isFailed)
                {
                    // No updates to progress allowed in Failed state until the user closes the toast
                    return;
                }

                if (progress < 0)
                {
                    SetFailedState();
                }
                else
                {
                    Progress = ClampProgress(progress.GetValueOrDefault());
                }
                // Also set after a failure, so the full error-coloured bar is drawn as
                // determinate.
                IsIndeterminate = false;
            }
            else
            {
                Progress = 0;
                IsIndeterminate = true;
            }
        }

        #endregion

        /// <summary>
        /// Null or negative gives 0, above 100 gives 100, and anything else passes through
        /// unchanged, so the bar stays within 0–100.
        /// </summary>
        private static double ClampProgress(double? progress)
        {
            if (progress != null)
            {
                if (progress > 100)
                {
                    return 100;
                }
                if (progress < 0)
                {
                    return 0;
                }
                return (double)progress;
            }
            return 0;
        }

        private void SetFailedState()
        {
            ForegroundBrush = (Brush)Application.Current.FindResource(_failedProgressColorResourceKey);
            // A full bar in the error brush marks the failure.
            Progress = ClampProgress(100);
            _isFailed = true;
        }
    }
}
