/*
 * Shows one checkbox tied by hand to the shared
 * SystemIntraClassMessaging.Instance.IsBrowseModeOnly flag. The constructor copies the current
 * flag into the box, and each toggle writes straight back, so there is no OK or Cancel step. IsUp
 * stays true from construction until the form closes, letting a caller tell whether the dialog is
 * still open.
 */
using EVRALIX.Common;
using System;
using System.Windows.Forms;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration {
    public class IsBrowseModeOnlyDialog : Form {
        private System.ComponentModel.IContainer components;
        private CheckBox _cbIsBrowseModeOnly;
        private bool _isUp = true;

        public IsBrowseModeOnlyDialog() {
            InitializeComponent();
            // If this changes Checked, CheckedChanged fires and writes the same value back to the
            // flag.
            _cbIsBrowseModeOnly.Checked = SystemIntraClassMessaging.Instance.IsBrowseModeOnly;
            IsUp = true;
        }
        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
            IsUp = false;
        }

        public bool IsUp {
            get { return _isUp; }
            private set { _isUp = value; }
        }

        #region from dialog editor

        private void _cbIsBrowseModeOnly_CheckedChanged(object sender, EventArgs e) {
            SystemIntraClassMessaging.Instance.IsBrowseModeOnly = _cbIsBrowseModeOnly.Checked;
        }
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        // ReSharper disable once InconsistentNaming
        void InitializeComponent() {
            this._cbIsBrowseModeOnly = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // _cbIsBrowseModeOnly
            // 
            this._cbIsBrowseModeOnly.AutoSize = true;
            this._cbIsBrowseModeOnly.Location = new System.Drawing.Point(13, 13);
            this._cbIsBrowseModeOnly.Name = "_cbIsBrowseModeOnly";
            this._cbIsBrowseModeOnly.Size = new System.Drawing.Size(117, 17);
            this._cbIsBrowseModeOnly.TabIndex = 0;
            this._cbIsBrowseModeOnly.Text = "Is Browse Mode Only";
            this._cbIsBrowseModeOnly.UseVisualStyleBackColor = true;
            this._cbIsBrowseModeOnly.CheckedChanged += new System.EventHandler(this._cbIsBrowseModeOnly_CheckedChanged);
            // 
            // IsBrowseModeOnlyDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(231, 47);
            this.Controls.Add(this._cbIsBrowseModeOnly);
            this.Name = "Is Browse Mode Only";
            this.Text = "Is Browse Mode Only";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
