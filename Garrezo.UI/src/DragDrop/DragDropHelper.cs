/*
 * Turns an element into a drag handle. Setting the attached IsDragHandle property to true builds a
 * helper bound to the IDragDropImplementor found from that element, and the helper hooks the
 * element's PreviewMouseMove. The first move with the left button pressed captures the mouse.
 * BeginDrag then takes the implementor's elements, snapshots their common ancestor into a bitmap
 * masked to those elements, and opens the implementor's popup. Later moves past a small threshold
 * collapse the elements and call PreviewDrop. Mouse up or leave calls CompleteDrag, which offers
 * the drop to TryDrop and restores the elements if it is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Garrezo.UI.Controls;

namespace Garrezo.UI.DragDrop
{
    public class DragDropHelper
    {
        #region Nested Types

        /// <summary>
        /// State of one drag in progress: the dragged elements with their pre-drag heights, plus
        /// the implementor's own object, which is handed back unchanged to PreviewDrop and TryDrop.
        /// </summary>
        private class DragDropPayload
        {
            public ElementWithState[] ElementsWithState { get; set; }

            public object CustomPayload { get; set; }
        }

        private class ElementWithState
        {
            public ElementWithState(FrameworkElement element)
            {
                Element = element;
                // Recorded when BeginDrag builds the payload, before any collapse animation, so
                // CompleteDrag can animate back to this height.
                OriginalElementHeight = element.ActualHeight;
            }

            public double OriginalElementHeight { get; private set; }

            /// <summary>
            /// Set when the collapse animation starts, so ContinueDrag starts it at most once per
            /// element and CompleteDrag restores only collapsed ones.
            /// </summary>
            public bool IsElementHidden { get; set; }

            public FrameworkElement Element { get; private set; }
        }

        private static class Win32
        {
            #region Structs

            public struct POINT
            {
                public int X;
                public int Y;

                /// <summary>
                /// No DPI conversion happens here; the result is still in screen pixels.
                /// </summary>
                public static implicit operator Point(POINT point)
                {
                    return new Point(point.X, point.Y);
                }
            }

            #endregion

            #region Static Functions

            [DllImport("user32.dll")]
            public static extern bool GetCursorPos(out POINT lpPoint);

            #endregion
        }

        #endregion

        #region Fields and Properties

        private readonly IDragDropImplementor _implementor;
        private readonly FrameworkElement _sourceElement;
        /// <summary>
        /// True from the first pressed move until mouse up, mouse leave or a failed BeginDrag;
        /// while true with no payload, further moves do not retry BeginDrag.
        /// </summary>
        private bool _dragStarted;
        private DragDropPayload _currentDragDropPayload;
        private FrameworkElement _originAncestor;
        /// <summary>
        /// Grab point relative to _originAncestor; used for the 4-unit movement threshold and for
        /// the popup offsets.
        /// </summary>
        private Point _startMousePos;

        #endregion

        #region Static Properties and Fields

        public static readonly DependencyProperty IsDragHandleProperty = DependencyProperty.RegisterAttached(
            "IsDragHandle",
            typeof(Boolean),
            typeof(DragDropHelper),
            new FrameworkPropertyMetadata(false, IsDragHandlePropertyChanged));

        public static void SetIsDragHandle(FrameworkElement element, bool value)
        {
            element.SetValue(IsDragHandleProperty, value);
        }

        public static bool GetIsDragHandle(FrameworkElement element)
        {
            return (bool)element.GetValue(IsDragHandleProperty);
        }

        /// <summary>
        /// Each change to true creates a separate helper and hooks another PreviewMouseMove
        /// handler; a change to false does nothing here.
        /// </summary>
        private static void IsDragHandlePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if ((bool)args.NewValue)
            {
                var valueObject = new DragDropHelper(obj.FindInVisualHierarchy<IDragDropImplementor>(), (FrameworkElement)obj);
                valueObject.HandleDragDrop();
            }
        }

        #endregion

        #region Constructors

        public DragDropHelper(IDragDropImplementor implementor, FrameworkElement sourceElement)
        {
            _implementor = implementor;
            _sourceElement = sourceElement;
        }

        #endregion

        #region Public Functions

        private void HandleDragDrop()
        {
            _sourceElement.PreviewMouseMove += SourceElement_PreviewMouseMove;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Every left-button move is marked handled. With no payload, the first move tries to
        /// capture the mouse and call BeginDrag. If capture fails or BeginDrag returns null,
        /// capture is released and _dragStarted cleared, so the next move tries again. With a
        /// payload, moves under 4 units on both axes are ignored. For example, start (10,10) and
        /// now (13,12) does nothing, while (14,10) continues the drag.
        /// </summary>
        private void SourceElement_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            e.Handled = true;

            if (_currentDragDropPayload == null)
            {
                if (_dragStarted)
                {
                    return;
                }

                _dragStarted = true;
                if (_sourceElement.CaptureMouse())
                {
                    _currentDragDropPayload = BeginDrag(e);
                    if (_currentDragDropPayload != null)
                    {
                        return;
                    }

                    _sourceElement.ReleaseMouseCapture();
                }
                _dragStarted = false;
                return;
            }

            Point mousePos = e.GetPosition(_originAncestor);
            if (Math.Abs(_startMousePos.X - mousePos.X) < 4 && Math.Abs(_startMousePos.Y - mousePos.Y) < 4)
            {
                return;
            }

            ContinueDrag();
        }

        private void SourceElement_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The drag completes only when both data contexts are set and a payload exists;
            // _dragStarted is cleared either way.
            var senderDataContext = ((FrameworkElement)sender).DataContext;
            var ownDataContext = _sourceElement.DataContext;
            if (senderDataContext != null && ownDataContext != null && _currentDragDropPayload != null)
            {
                CompleteDrag();
            }
            _dragStarted = false;
        }

        /// <summary>
        /// Returns null without opening the popup when the implementor yields no elements or they
        /// share no ancestor. Otherwise it hooks the end-of-drag handlers and shows the preview.
        /// </summary>
        private DragDropPayload BeginDrag(MouseEventArgs e)
        {
            var elementsToDrag = _implementor.GetElementsToDrag(_sourceElement).ToList();
            if (elementsToDrag.Count == 0)
            {
                return null;
            }

            // With one element the snapshot root is the source element, not the dragged element.
            var commonAncestor = elementsToDrag.Count > 1 ? GetCommonAncestor(elementsToDrag) : _sourceElement;
            if (commonAncestor == null)
            {
                return null;
            }

            _originAncestor = commonAncestor;

            // Removing before adding keeps repeated drags from stacking duplicate handlers.
            _sourceElement.MouseUp -= SourceElement_MouseUp;
            _sourceElement.MouseUp += SourceElement_MouseUp;
            _sourceElement.MouseLeave -= SourceElement_MouseLeave;
            _sourceElement.MouseLeave += SourceElement_MouseLeave;

            var payload = new DragDropPayload
            {
                CustomPayload = _implementor.CreateCustomPayload(_sourceElement),
                ElementsWithState = elementsToDrag.Select(el => new ElementWithState(el)).ToArray()
            };

            var previewImage = RenderToUsableBitmap(commonAncestor);

            // The full-size transparent background makes the drawing's bounds match the image, so
            // the stretched mask brush lines the white rectangles up with the elements; outside
            // them the preview is transparent.
            var background = new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, previewImage.Width, previewImage.Height)));
            var elementDrawings = GetNonTransparentRectangles(commonAncestor, elementsToDrag)
                .Select(rg => new GeometryDrawing { Brush = Brushes.White, Geometry = rg });

            var drawingGroup = new DrawingGroup
            {
                Children = new DrawingCollection(new[] { background }.Concat(elementDrawings))
            };
            var brush = new DrawingBrush(drawingGroup);

            _startMousePos = e.GetPosition(commonAncestor);
            _implementor.DragDropPreview.IsHitTestVisible = false;
            _implementor.DragDropPreview.AllowsTransparency = true;
            _implementor.DragDropPreview.Child = new Image
            {
                Source = previewImage,
                OpacityMask = brush,
                IsHitTestVisible = false
            };

            // The offsets are the negated grab point; grabbing at (30,12) in the ancestor gives
            // offsets (-30,-12).
            _implementor.DragDropPreview.HorizontalOffset = -_startMousePos.X;
            _implementor.DragDropPreview.VerticalOffset = -_startMousePos.Y;
            _implementor.DragDropPreview.Placement = PlacementMode.Custom;
            _implementor.DragDropPreview.CustomPopupPlacementCallback =
                DragDropPreview_CustomPopupPlacement;
            _implementor.DragDropPreview.IsOpen = true;

            return payload;
        }

        /// <summary>
        /// Acts only while a drag is flagged; it completes the drag when a payload exists and
        /// always clears the flag.
        /// </summary>
        private void SourceElement_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_dragStarted)
            {
                if (_currentDragDropPayload != null)
                {
                    CompleteDrag();
                }

                _dragStarted = false;
            }
        }

        /// <summary>
        /// Runs on each move past the threshold. It updates the popup position and animates each
        /// not-yet-hidden element from its recorded height to 0 over 200 ms. PreviewDrop is called
        /// on every such move.
        /// </summary>
        private void ContinueDrag()
        {
            StaysOpenPopup.UpdatePosition(_implementor.DragDropPreview);

            foreach (var elementWithState in _currentDragDropPayload.ElementsWithState.Where(elementWithState => !elementWithState.IsElementHidden))
            {
                elementWithState.IsElementHidden = true;
                var animation = new DoubleAnimation(elementWithState.OriginalElementHeight, 0, new Duration(TimeSpan.FromMilliseconds(200)))
                {
                    EasingFunction = new CircleEase
                    {
                        EasingMode = EasingMode.EaseOut
                    }
                };
                elementWithState.Element.BeginAnimation(FrameworkElement.HeightProperty, animation);
            }

            _implementor.PreviewDrop(_currentDragDropPayload.CustomPayload);
        }

        /// <summary>
        /// The popupSize, targetSize and offset arguments are not used; the single placement is the
        /// cursor position relative to the visual found from the popup.
        /// </summary>
        private CustomPopupPlacement[] DragDropPreview_CustomPopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            var target = _implementor.DragDropPreview.FindInVisualHierarchy<Visual>();

            return new[]
            {
                new CustomPopupPlacement(
                    GetCursorPosition(target),
                    PopupPrimaryAxis.None)
            };
        }

        /// <summary>
        /// Handlers are removed, capture released and the popup closed before TryDrop runs. The
        /// payload is cleared whatever TryDrop returns; _dragStarted is left for the callers to
        /// reset.
        /// </summary>
        private void CompleteDrag()
        {
            _sourceElement.MouseLeave -= SourceElement_MouseLeave;
            _sourceElement.MouseUp -= SourceElement_MouseUp;
            _sourceElement.ReleaseMouseCapture();
            _implementor.DragDropPreview.IsOpen = false;

            //If the element was not transfered, reset back to original height
            if (!_implementor.TryDrop(_currentDragDropPayload.CustomPayload))
            {
                foreach (var elementWithState in _currentDragDropPayload.ElementsWithState)
                {
                    if (elementWithState.IsElementHidden)
                    {
                        var animation = new DoubleAnimation(0, elementWithState.OriginalElementHeight, new Duration(TimeSpan.FromMilliseconds(200)))
                        {
                            EasingFunction = new CircleEase
                            {
                                EasingMode = EasingMode.EaseOut
                            }
                        };
                        elementWithState.Element.BeginAnimation(FrameworkElement.HeightProperty, animation);
                    }
                }
            }

            _currentDragDropPayload = null;
        }

        /// <summary>
        /// Builds the first element's hierarchy list. For each further element it takes the first
        /// entry of that element's hierarchy found in the list at or after the last matched index.
        /// The index never moves backward, and null is returned when some element shares no entry.
        /// The final FindInVisualHierarchy call starts from the match, because that entry need not
        /// be a FrameworkElement.
        /// </summary>
        private static FrameworkElement GetCommonAncestor(IList<FrameworkElement> elements)
        {
            if (elements.Count == 0)
            {
                // BeginDrag only calls this with more than one element, so this branch is not
                // reached from there.
                throw new Exception("DragDropHelper GetCommonAncestor should never be null anymore!!");
            }

            var treeWalk = elements[0].GetVisualHierarchy().ToList();
            var lastAncestorTreeLevel = 0;
            for (var i = 1; i < elements.Count; i++)
            {
                var found = false;
                foreach (var obj in elements[i].GetVisualHierarchy())
                {
                    for (var j = lastAncestorTreeLevel; j < treeWalk.Count; j++)
                    {
                        if (ReferenceEquals(treeWalk[j], obj))
                        {
                            found = true;
                            lastAncestorTreeLevel = j;
                            break;
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                }
                if (!found)
                {
                    return null;
                }
            }
            return treeWalk[lastAncestorTreeLevel].FindInVisualHierarchy<FrameworkElement>();
        }

        /// <summary>
        /// Renders the whole content of the ScrollViewer found from the element, then crops to the
        /// element's area. The position is scaled from 96-DPI units to bitmap pixels, and width and
        /// height are clamped to the bitmap edges. For example, at 144 DPI (scale 1.5) an element
        /// at (0,40) that is 200 wide crops from (0,60) with width 300.
        /// </summary>
        private static CroppedBitmap RenderToUsableBitmap(FrameworkElement element)
        {
            var clipScroll = element.FindInVisualHierarchy<ScrollViewer>();
            var clipScrollContent = (FrameworkElement)clipScroll.Content;

            //Bitmap rendering
            RenderTargetBitmap bmp = CreateRenderTargetBitmap(clipScrollContent);

            //Fix offsets
            Point position = element.TranslatePoint(new Point(0, 0), clipScrollContent);

            position.Y -= clipScroll.VerticalOffset;

            //Perform cropping
            var scaleX = bmp.DpiX / 96;
            var scaleY = bmp.DpiY / 96;
            var width = Math.Min(element.ActualWidth * scaleX, bmp.PixelWidth - position.X * scaleX);
            var height = Math.Min(element.ActualHeight * scaleY, bmp.PixelHeight - position.Y * scaleY);
            var rect = new Int32Rect((int)(position.X * scaleX), (int)(position.Y * scaleY), (int)width, (int)height);

            return new CroppedBitmap(bmp, rect);
        }

        /// <summary>
        /// Throws when the target has no presentation source. The bitmap is the element's size in
        /// device pixels, at 96 times the device scale in DPI; at scale 1.25 a 400×300 element
        /// gives a 500×375 bitmap at 120 DPI.
        /// </summary>
        private static RenderTargetBitmap CreateRenderTargetBitmap(FrameworkElement target)
        {
            //Get this Window's dpi
            var source = PresentationSource.FromVisual(target);

            if (source == null || source.CompositionTarget == null)
            {
                throw new NullReferenceException("Could not get PresentationSource from target");
            }

            var dpiScaleX = source.CompositionTarget.TransformToDevice.M11;
            var dpiScaleY = source.CompositionTarget.TransformToDevice.M22;

            //Transform ActualWidth/Height to real pixels
            var pixelsSize = new Size(target.ActualWidth * dpiScaleX, target.ActualHeight * dpiScaleY);

            //Generate Bitmap of that real pixels size
            //We're going to be rendering an element larger than screen, using device pixel independent units
            //In order to capture all control, rendering has to be done using device independent units
            var bmp = new RenderTargetBitmap((int)pixelsSize.Width, (int)pixelsSize.Height, 96 * dpiScaleX, 96 * dpiScaleY, PixelFormats.Pbgra32);

            //Do the actual rendering
            bmp.Render(target);
            return bmp;
        }

        /// <summary>
        /// Each element's bounds are expressed in rootElement coordinates, the same root that was
        /// snapshotted, so they line up with the cropped bitmap.
        /// </summary>
        private static IEnumerable<RectangleGeometry> GetNonTransparentRectangles(FrameworkElement rootElement, IEnumerable<FrameworkElement> elements)
        {
            return elements.Select(el => new { el.ActualWidth, el.ActualHeight, Position = el.TranslatePoint(new Point(0, 0), rootElement) })
                .Select(x => new Rect(x.Position.X, x.Position.Y, x.ActualWidth, x.ActualHeight))
                .Select(r => new RectangleGeometry(r));
        }

        /// <summary>
        /// Returns the cursor in the reference visual's coordinates when it has a presentation
        /// source; otherwise returns raw screen pixels.
        /// </summary>
        public static Point GetCursorPosition(Visual reference)
        {
            Win32.POINT lpPoint;
            Win32.GetCursorPos(out lpPoint);
            Point p = lpPoint;
            if (reference != null)
            {
                if (PresentationSource.FromVisual(reference) != null)
                {
                    return reference.PointFromScreen(lpPoint);
                }
            }

            return p;
        }

        #endregion
    }
}
