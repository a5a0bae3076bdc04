using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace EVRALIX.ZALSAVIO.Common.DiagnosticTransformer
{
   /// <summary>
   /// Shows the product, version, copyright and description of an assembly.
   /// </summary>
   public class AboutDialog : Form
   {
      private readonly Label  cInfoLabel;
      private readonly Button cOkButton;

      public AboutDialog(Assembly assembly)
      {
         var name = assembly.GetName();
         var product = Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute)) as AssemblyProductAttribute;
         var copyright = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute)) as AssemblyCopyrightAttribute;
         var description = Attribute.GetCustomAttribute(assembly, typeof(AssemblyDescriptionAttribute)) as AssemblyDescriptionAttribute;

         Text = product != null ? product.Product : name.Name;
         cInfoLabel = new Label
         {
            AutoSize = true,
            Location = new Point(12, 12),
            Text = string.Join(Environment.NewLine, Text, name.Version.ToString(),
                               copyright != null ? copyright.Copyright : string.Empty,
                               description != null ? description.Description : string.Empty)
         };
         cOkButton = new Button { DialogResult = DialogResult.OK, Location = new Point(212, 100), Size = new Size(75, 23), Text = "OK" };
         AcceptButton = cOkButton;
         ClientSize = new Size(300, 135);
         FormBorderStyle = FormBorderStyle.FixedDialog;
         MaximizeBox = false;
         MinimizeBox = false;
         StartPosition = FormStartPosition.CenterParent;
         Controls.Add(cInfoLabel);
         Controls.Add(cOkButton);
      }
   }
}
