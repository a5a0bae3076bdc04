using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;

namespace EVRALIX.ZALSAVIO.Common.Framework.UI
{
    /// <summary>
    /// Property-grid editor for a nested object (such as MxMessage.Header): opens the object in its
    /// own property grid and hands the edited object back.
    /// </summary>
    public class PropertyUiTypeEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            if (value == null)
            {
                return null;
            }
            using (Form form = new Form())
            {
                form.Text = value.GetType().Name;
                form.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = value });
                form.ShowDialog();
            }
            return value;
        }
    }
}
