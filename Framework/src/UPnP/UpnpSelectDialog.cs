/*
 * Modal picker that lists the given device descriptions. Each one is wrapped in a new
 * TermDeviceDescription, whose display text labels its row and which is stored in the row's Tag.
 * Callers read the choice back through the two getters after the dialog closes. A double-click or
 * the Select button closes it with OK, and Cancel closes it with Cancel.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace EVRALIX.ZALSAVIO.Common.Framework.UPnP
{
    public class UpnpSelectDialog : Form
    {
        private readonly IList<DeviceDescription> _mUpnpList;

        public UpnpSelectDialog(IList<DeviceDescription> upnpList)
        {
            _mUpnpList = upnpList;
            InitializeComponent();
        }

        /// <summary>
        /// The rows are built when the form loads, so changes to the source list after that do not
        /// appear.
        /// </summary>
        protected override void OnLoad(System.EventArgs e)
        {
            RefreshList();
            base.OnLoad(e);
        }

        public bool MultiSelect
        {
            get { return lvDevices.MultiSelect; }
            set { lvDevices.MultiSelect = value; }
        }

        /// <summary>
        /// Returns null when no row or more than one row is selected.
        /// </summary>
        public TermDeviceDescription GetTermDeviceDescription()
        {
            if (lvDevices.SelectedItems.Count == 1)
            {
                return (TermDeviceDescription) lvDevices.SelectedItems[0].Tag;
            }

            return null;
        }

        public IEnumerable<TermDeviceDescription> GetTermDeviceDescriptions()
        {
            var devices = new List<TermDeviceDescription>();

            foreach (ListViewItem item in lvDevices.SelectedItems)
            {
                devices.Add((TermDeviceDescription) item.Tag);
            }

            return devices;
        }

        /// <summary>
        /// Each wrapper is new, so its ConnectionId is 0, and it shares its DeviceDescription
        /// object with the source list.
        /// </summary>
        private void RefreshList()
        {
            lvDevices.Items.Clear();
            foreach (var device in _mUpnpList)
            {
                var td = new TermDeviceDescription(device);
                var item = new ListViewItem(td.ToString()) {Tag = td};
                lvDevices.Items.Add(item);
            }
        }


        /// <summary>
        /// Setting DialogResult on a modal form closes it and accepts the current selection.
        /// </summary>
        private void lvDevices_DoubleClick(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        private void btnSelect_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Frees the designer-created components before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private IContainer components = null;
        private Button btnSelect;
        private Button btnCancel;
        private ListView lvDevices;
        private ColumnHeader columnHeader1;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnSelect = new Button();
            this.btnCancel = new Button();
            this.lvDevices = new ListView();
            this.columnHeader1 = new ColumnHeader();
            this.SuspendLayout();
            // 
            // btnSelect
            // 
            this.btnSelect.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            this.btnSelect.Location = new Point(310, 174);
            this.btnSelect.Name = "btnSelect";
            this.btnSelect.Size = new Size(75, 23);
            this.btnSelect.TabIndex = 1;
            this.btnSelect.Text = "Select";
            this.btnSelect.UseVisualStyleBackColor = true;
            this.btnSelect.Click += new System.EventHandler(this.btnSelect_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            this.btnCancel.Location = new Point(400, 174);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lvDevices
            // 
            this.lvDevices.AllowColumnReorder = true;
            this.lvDevices.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right));
            this.lvDevices.AutoArrange = false;
            this.lvDevices.Columns.AddRange(new ColumnHeader[] {
            this.columnHeader1});
            this.lvDevices.FullRowSelect = true;
            this.lvDevices.GridLines = true;
            this.lvDevices.HideSelection = false;
            this.lvDevices.Location = new Point(12, 12);
            this.lvDevices.Name = "lvDevices";
            this.lvDevices.Size = new Size(463, 146);
            this.lvDevices.TabIndex = 3;
            this.lvDevices.UseCompatibleStateImageBehavior = false;
            this.lvDevices.View = View.Details;
            this.lvDevices.DoubleClick += new System.EventHandler(this.lvDevices_DoubleClick);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Found Devices";
            this.columnHeader1.Width = 459;
            // 
            // UpnpSelectDialog
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(487, 209);
            this.Controls.Add(this.lvDevices);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSelect);
            this.Name = "UpnpSelectDialog";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Select Device";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
