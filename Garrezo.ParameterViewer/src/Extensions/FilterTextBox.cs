using System.Windows.Controls;
using System.Windows.Media;

namespace Garrezo.ParameterViewer.Extensions
{
    /// <summary>
    /// Text box for the subject filter; its border shows whether the filter is empty, matches
    /// some subjects or matches none.
    /// </summary>
    public class FilterTextBox : TextBox
    {
        public enum BorderStyleEnum
        {
            BorderStyleEmpty,
            BorderStyleFiltered,
            BorderStyleNoMatch
        }

        private BorderStyleEnum _myBorderStyle;

        public BorderStyleEnum MyBorderStyle
        {
            get { return _myBorderStyle; }
            set
            {
                _myBorderStyle = value;
                switch (value)
                {
                    case BorderStyleEnum.BorderStyleFiltered:
                        BorderBrush = Brushes.Green;
                        BorderThickness = new System.Windows.Thickness(2);
                        break;
                    case BorderStyleEnum.BorderStyleNoMatch:
                        BorderBrush = Brushes.Red;
                        BorderThickness = new System.Windows.Thickness(2);
                        break;
                    default:
                        BorderBrush = Brushes.Gray;
                        BorderThickness = new System.Windows.Thickness(1);
                        break;
                }
            }
        }
    }
}
