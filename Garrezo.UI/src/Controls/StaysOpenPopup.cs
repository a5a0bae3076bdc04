/*
 * A Popup that is shown only while its own IsOpen is true and its parent window is active, and
 * that moves with that window and its visual ancestors. On Loaded it finds the window, subscribes
 * to activation, deactivation and location events, and subscribes to LayoutUpdated on every
 * UIElement ancestor; Unloaded removes all of these. Each state change goes through
 * RefreshBaseIsOpen, and each movement goes through RefreshPosition, which calls Popup's
 * non-public UpdatePosition through reflection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Garrezo.UI.Controls
{
    public class StaysOpenPopup : Popup
    {
        /// <summary>
        /// Shadows Popup.IsOpen: this property holds the requested state, while base.IsOpen holds
        /// whether the popup is actually shown.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register("IsOpen", typeof(bool), typeof(StaysOpenPopup),
                new PropertyMetadata(false, IsOpenPropertyChanged));

        /// <summary>
        /// Non-public instance method of Popup, looked up once by reflection and shared by all
        /// instances.
        /// </summary>
        private static readonly System.Reflection.MethodInfo UpdatePositionMethod =
            typeof(Popup).GetMethod("UpdatePosition",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// Ancestors subscribed in Loaded, kept so that Unloaded can remove exactly the same
        /// handlers.
        /// </summary>
        private System.Collections.Generic.List<UIElement> _layoutSubscribedElements =
            new System.Collections.Generic.List<UIElement>();

        private Window _parentWindow;
        /// <summary>
        /// Last screen position of the popup's origin, used to skip repositioning when a layout
        /// pass leaves the popup where it was.
        /// </summary>
        private Point _previousPosition;

        public StaysOpenPopup()
        {
            Loaded += StaysOpenPopup_Loaded;
            Unloaded += StaysOpenPopup_Unloaded;
        }

        private void StaysOpenPopup_Loaded(object sender, RoutedEventArgs e)
        {
            // The null check stops a repeated Loaded from subscribing twice; Unloaded resets the
            // field to null, so a later reload subscribes again.
            if (_parentWindow == null)
            {
                _parentWindow = Window.GetWindow(this);
                _parentWindow.Activated += parentWindow_Activated;
                _parentWindow.Deactivated += parentWindow_Deactivated;
                _parentWindow.LocationChanged += parentWindow_LocationChanged;

                DependencyObject parent = VisualTreeHelper.GetParent(this);
                while (parent != null)
                {
                    var element = parent as UIElement;
                    if (element != null)
                    {
                        element.LayoutUpdated += element_LayoutUpdated;
                        _layoutSubscribedElements.Add(element);
                    }

                    parent = VisualTreeHelper.GetParent(parent);
                }

                RefreshBaseIsOpen();
            }
        }

        private void StaysOpenPopup_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_parentWindow != null)
            {
                _parentWindow.Activated -= parentWindow_Activated;
                _parentWindow.Deactivated -= parentWindow_Deactivated;
                _parentWindow.LocationChanged -= parentWindow_LocationChanged;

                foreach (var element in _layoutSubscribedElements)
                {
                    element.LayoutUpdated -= element_LayoutUpdated;
                }

                _layoutSubscribedElements.Clear();
                _parentWindow = null;
                RefreshBaseIsOpen();
            }
        }

        private void parentWindow_Activated(object sender, EventArgs e)
        {
            RefreshBaseIsOpen();
        }

        private void parentWindow_Deactivated(object sender, EventArgs e)
        {
            RefreshBaseIsOpen();
        }

        private void parentWindow_LocationChanged(object sender, EventArgs e)
        {
            RefreshPosition();
        }

        private void element_LayoutUpdated(object sender, EventArgs e)
        {
            RefreshPosition();
        }

        public bool IsOpen
        {
            get { return (bool) GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        private static void IsOpenPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((StaysOpenPopup) d).RefreshBaseIsOpen();
        }

        private void RefreshBaseIsOpen()
        {
            // All three conditions must hold. For example, with IsOpen true and the window
            // deactivated the result is false, and reactivating the window shows the popup again
            // without changing IsOpen.
            base.IsOpen = IsOpen && _parentWindow != null && _parentWindow.IsActive;
        }

        public static void UpdatePosition(Popup popup)
        {
            UpdatePositionMethod.Invoke(popup, null);
        }

        private void RefreshPosition()
        {
            // LayoutUpdated fires often, so repositioning happens only while the popup is shown
            // and only when its screen origin has actually moved.
            if (base.IsOpen)
            {
                Point ptScreen = PointToScreen(new Point(0, 0));

                if (ptScreen != _previousPosition)
                {
                    _previousPosition = ptScreen;
                    UpdatePosition(this);
                }
            }
        }
    }
}
