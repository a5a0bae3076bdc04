using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Garrezo.UI.Controls
{
    /// <summary>
    /// A small borderless window with a message, shown just below a control. It closes when
    /// clicked, when its owner window moves or deactivates, or after a few seconds.
    /// </summary>
    public class Balloon : Window
    {
        private readonly Control _control;
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };

        public Balloon(Control control, string caption, BalloonType balloonType)
        {
            _control = control;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            if (control != null)
            {
                Owner = Window.GetWindow(control);
            }

            Content = new Border
            {
                Background = balloonType == BalloonType.Error || balloonType == BalloonType.Warning ? Brushes.LightYellow : Brushes.White,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = caption,
                    Margin = new Thickness(8, 4, 8, 4),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 400
                }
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

        private void PlaceBelowControl()
        {
            if (_control == null || !_control.IsVisible)
                return;
            Point below = _control.PointToScreen(new Point(0, _control.ActualHeight));
            var source = PresentationSource.FromVisual(_control);
            if (source != null && source.CompositionTarget != null)
                below = source.CompositionTarget.TransformFromDevice.Transform(below);
            Left = below.X;
            Top = below.Y;
        }
    }
}
