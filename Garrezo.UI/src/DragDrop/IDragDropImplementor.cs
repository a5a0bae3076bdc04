/*
 * Drag-drop contract: the implementor supplies the elements to drag, a payload and a preview
 * popup, then previews and attempts the drop, reporting success.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Garrezo.UI.DragDrop
{
    public interface IDragDropImplementor
    {
        Popup DragDropPreview { get; }
        object CreateCustomPayload(FrameworkElement dragSource);
        IEnumerable<FrameworkElement> GetElementsToDrag(FrameworkElement dragSource);
        void PreviewDrop(object customPayload);
        bool TryDrop(object customPayload);
    }
}
