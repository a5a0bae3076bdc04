using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Garrezo.UI
{
    /// <summary>
    /// Runs a dialog task-modally: every enabled top-level form of the application is disabled
    /// while the dialog is up and enabled again afterwards, even when the dialog throws.
    /// </summary>
    public static class TaskModalDialogHandler
    {
        public static T ShowAsTaskModal<T>(Func<T> showDialog)
        {
            var disabled = new List<Form>();
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form.TopLevel && form.Enabled)
                {
                    form.Enabled = false;
                    disabled.Add(form);
                }
            }

            try
            {
                return showDialog();
            }
            finally
            {
                foreach (var form in disabled)
                {
                    if (!form.IsDisposed)
                    {
                        form.Enabled = true;
                    }
                }
            }
        }
    }
}
