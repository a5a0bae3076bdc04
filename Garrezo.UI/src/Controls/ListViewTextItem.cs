/*
 * Plain holder for a list row's main text and its sub-item strings.
 */
using System.Security.Policy;

namespace Garrezo.UI.Controls
{
    public class ListViewTextItem
    {
        public string Text { get; set; }
        public string[] SubItems { get; set; }
    }

}
