/*
 * Modal WPF dialog that asks whether to restart the remote computer and confirms on its own when a
 * countdown runs out. A Stopwatch started on first render measures real elapsed time, and a 100 ms
 * DispatcherTimer redraws the seconds left, so the count stays accurate even when ticks arrive
 * late. Button clicks and reaching zero go through one guarded completion; closing the window any
 * other way stops the timing and leaves ShouldReboot false.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace pl.elmetix.MyDeskViewer
{
    internal sealed class RemoteRebootCountdownDialog : Window
    {
        /// <summary>
        /// Length of the countdown and the first number shown.
        /// </summary>
        private const int CountdownSeconds = 23;
        private static readonly Brush NormalCountdownBrush = SystemColors.WindowTextBrush;
        private static readonly Brush UrgentCountdownBrush = Brushes.IndianRed;
        private readonly DispatcherTimer _timer;
        private readonly Stopwatch _clock = new();
        private readonly TextBlock _secondsText;
        /// <summary>
        /// Set once the outcome is fixed or the window starts closing. It stops later ticks and a
        /// second Complete from changing the result.
        /// </summary>
        private bool _completed;

        /// <summary>
        /// Stays false unless the reboot button or the timeout completed the dialog.
        /// </summary>
        public bool ShouldReboot { get; private set; }
        /// <summary>
        /// True only on the timeout path, never after a button press.
        /// </summary>
        public bool WasAutomatic { get; private set; }

        public RemoteRebootCountdownDialog()
        {
            Title = "Reboot remote computer";
            Width = 450;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = SystemColors.WindowBrush;
            Foreground = SystemColors.WindowTextBrush;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 13;

            var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20), Orientation = Orientation.Vertical };
            root.Children.Add(new TextBlock
            {
                Text = "Restart the REMOTE computer?",
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            });
            root.Children.Add(new TextBlock
            {
                Text = "The remote computer will restart automatically unless you press Cancel. Unsaved work on the remote computer may be lost.",
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            });

            _secondsText = new TextBlock
            {
                Text = CountdownSeconds.ToString(),
                FontSize = 15,
                FontWeight = FontWeights.Normal,
                Foreground = NormalCountdownBrush,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            };
            root.Children.Add(_secondsText);
            root.Children.Add(new TextBlock
            {
                Text = "seconds until forced restart",
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 17)
            });

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var rebootButton = new Button
            {
                Content = "Yes, reboot now",
                MinWidth = 147,
                Height = 34,
                Margin = new Thickness(0, 0, 12, 0)
            };
            rebootButton.Click += (_, _) => Complete(reboot: true, automatic: false);
            var cancelButton = new Button
            {
                Content = "Cancel",
                MinWidth = 116,
                Height = 34,
                IsCancel = true
            };
            cancelButton.Click += (_, _) => Complete(reboot: false, automatic: false);
            buttons.Children.Add(rebootButton);
            buttons.Children.Add(cancelButton);
            root.Children.Add(buttons);
            Content = root;

            // Ticking ten times a second lets the shown number change close to each real second
            // boundary.
            _timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(100) };
            _timer.Tick += (_, _) => RefreshCountdown();
            // Timing starts only after the window first renders, so the user sees the full
            // countdown. The guard stops a later ContentRendered from restarting it.
            ContentRendered += (_, _) =>
            {
                if (_completed || _clock.IsRunning) return;
                _clock.Start();
                RefreshCountdown();
                _timer.Start();
            };
            // Handles closing from the title bar or by other means where Complete is not called.
            // The flag makes sure a pending tick cannot force a reboot afterwards.
            Closing += (_, _) =>
            {
                _timer.Stop();
                _clock.Stop();
                _completed = true;
            };
        }

        private void RefreshCountdown()
        {
            if (_completed || !_clock.IsRunning) return;
            // Ceiling rounds partial seconds up: at 0.3 s elapsed, 22.7 shows as 23, and at 22.4 s
            // it still shows 1. Zero is reached only once 23 full seconds have passed. Max keeps a
            // late tick from showing a negative number.
            int remaining = Math.Max(0, (int)Math.Ceiling(CountdownSeconds - _clock.Elapsed.TotalSeconds));
            _secondsText.Text = remaining.ToString();
            // The text turns red from 10 seconds down.
            _secondsText.Foreground = remaining <= 10 ? UrgentCountdownBrush : NormalCountdownBrush;
            if (remaining == 0)
                Complete(reboot: true, automatic: true);
        }

        /// <summary>
        /// Setting DialogResult closes the dialog, which raises Closing. Because _completed is
        /// already true, that handler only repeats the stops.
        /// </summary>
        private void Complete(bool reboot, bool automatic)
        {
            if (_completed) return;
            _completed = true;
            _timer.Stop();
            _clock.Stop();
            ShouldReboot = reboot;
            // Automatic only counts when the outcome is a reboot.
            WasAutomatic = reboot && automatic;
            DialogResult = reboot;
        }
    }
}
