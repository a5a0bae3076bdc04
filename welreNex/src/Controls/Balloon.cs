using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace welreNex.Controls
{
    /// <summary>
    /// A small borderless window with a message, shown just below a control. It closes when
    /// clicked, when its owner window moves or deactivates, or after a few seconds.
    /// </summary>
    public class Balloon : Window
    {
        private readonly Control _control;
        private readonly bool _placeInCenter;
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };

        public Balloon(Control control, string caption, BalloonType balloonType, bool placeInCenter, bool showCloseBox)
        {
            _control = control;
            _placeInCenter = placeInCenter;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            Owner = Window.GetWindow(control);

            var panel = new DockPanel { Margin = new Thickness(8, 4, 8, 4) };
            if (showCloseBox)
            {
                var close = new Button { Content = "x", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
                close.Click += (s, e) => Close();
                DockPanel.SetDock(close, Dock.Right);
                panel.Children.Add(close);
            }
            panel.Children.Add(new TextBlock
            {
                Text = balloonType + ": " + caption,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 400
            });
            Content = new Border
            {
                Background = balloonType == BalloonType.Error || balloonType == BalloonType.Warning ? Brushes.LightYellow : Brushes.White,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = panel
            };

            MouseLeftButtonDown += (s, e) => Close();
            _timer.Tick += (s, e) => Close();
            if (Owner != null)
            {
                Owner.LocationChanged += OwnerChanged;
                Owner.Deactivated += OwnerChanged;
            }
            Loaded += (s, e) => PlaceBelowControl();
            Closed += (s, e) =>
            {
                _timer.Stop();
                if (Owner != null)
                {
                    Owner.LocationChanged -= OwnerChanged;
                    Owner.Deactivated -= OwnerChanged;
                }
            };
            _timer.Start();
        }

        private void OwnerChanged(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Left edge under the control's left edge, or centred under it when placeInCenter is set.
        /// </summary>
        private void PlaceBelowControl()
        {
            if (_control == null || !_control.IsVisible)
                return;
            Point below = _control.PointToScreen(new Point(_placeInCenter ? _control.ActualWidth / 2 : 0, _control.ActualHeight));
            var source = PresentationSource.FromVisual(_control);
            if (source != null && source.CompositionTarget != null)
                below = source.CompositionTarget.TransformFromDevice.Transform(below);
            Left = _placeInCenter ? below.X - ActualWidth / 2 : below.X;
            Top = below.Y;
        }
    }
}
