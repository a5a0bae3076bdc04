/*
 * Dialog that lists the given transformers and lets the user pick one or more. Each list row keeps
 * its transformer in Tag, and GetSelected maps the selected rows back to them. Select, or a
 * double-click on a row, sets DialogResult to OK. Cancel sets it to Cancel. Window bounds are
 * restored on load and saved on closing through SettingsUtil.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;

namespace EVRALIX.ZALSAVIO.Common.TransformController {
    public class TransformerSelect : Form {
        private readonly List< ITransformer > _transformers;
        private IContainer components;
        private Button button1;
        private Button button2;
        private ListView listView1;
        private ColumnHeader columnHeader1;

        public TransformerSelect( IEnumerable< ITransformer > transformers ) {
            InitializeComponent();
            // The input is copied into a new list. Each row shows the transformer's ToString text.
            _transformers = new List< ITransformer >( transformers );
            foreach( ITransformer trans in _transformers ) {
                ListViewItem tempItem = new ListViewItem( trans.ToString() ) { Tag = trans };
                listView1.Items.Add( tempItem );
            }
        }

        protected override void OnLoad( EventArgs e ) {
            base.OnLoad( e );
            // Bounds are restored after base.OnLoad, so the saved size and position replace the
            // designer values.
            SettingsUtil.Factory().RestoreFormBounds( this );
            Show();
        }

        protected override void OnClosing( CancelEventArgs e ) {
            SettingsUtil.Factory().SaveFormBounds( this );
            base.OnClosing( e );
        }

        /// <summary>
        /// Reads Tag back from each selected row in the ListView's selection order. Gives an empty
        /// list when no row is selected.
        /// </summary>
        public IList< ITransformer > GetSelected() {
            return listView1.SelectedItems.Cast< ListViewItem >().Select( item => (ITransformer) item.Tag ).ToList();
        }

        private void button1_Click( object sender, EventArgs e ) {
            DialogResult = DialogResult.OK;
        }

        private void button2_Click( object sender, EventArgs e ) {
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// A double-click confirms only when a row is selected; otherwise the dialog stays open.
        /// </summary>
        private void listView1_DoubleClick( object sender, EventArgs e ) {
            if( listView1.SelectedIndices.Count > 0 ) {
                DialogResult = DialogResult.OK;
            }
        }

        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                if( components != null ) {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Both buttons are anchored bottom-right and the list to all four sides, so resizing grows
        /// the list.
        /// </summary>
        private void InitializeComponent() {
            button1 = new Button();
            button2 = new Button();
            listView1 = new ListView();
            columnHeader1 = new ColumnHeader();
            SuspendLayout();
            //
            // button1
            // 
            button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            button1.Location = new Point( 310 , 167 );
            button1.Name = "button1";
            button1.Size = new Size( 75 , 23 );
            button1.TabIndex = 1;
            button1.Text = "Select";
            button1.UseVisualStyleBackColor = true;
            button1.Click += new EventHandler( button1_Click );
            // 
            // button2
            // 
            button2.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            button2.Location = new Point( 400 , 167 );
            button2.Name = "button2";
            button2.Size = new Size( 75 , 23 );
            button2.TabIndex = 2;
            button2.Text = "Cancel";
            button2.UseVisualStyleBackColor = true;
            button2.Click += new EventHandler( button2_Click );
            // 
            // listView1
            // 
            listView1.AllowColumnReorder = true;
            listView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left
                               | AnchorStyles.Right;
            listView1.AutoArrange = false;
            listView1.Columns.AddRange( new[] { columnHeader1 } );
            listView1.FullRowSelect = true;
            listView1.GridLines = true;
            listView1.HideSelection = false;
            listView1.Location = new Point( 12 , 12 );
            listView1.Name = "listView1";
            listView1.Size = new Size( 463 , 139 );
            listView1.TabIndex = 3;
            listView1.UseCompatibleStateImageBehavior = false;
            listView1.View = View.Details;
            listView1.DoubleClick += new EventHandler( listView1_DoubleClick );
            // 
            // columnHeader1
            // 
            columnHeader1.Text = "Available Transformations";
            columnHeader1.Width = 459;
            // 
            // TransformerSelect
            // 
            AutoScaleDimensions = new SizeF( 6F , 13F );
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size( 487 , 202 );
            Controls.Add( listView1 );
            Controls.Add( button2 );
            Controls.Add( button1 );
            Name = "TransformerSelect";
            Text = "Select which file(s) to run the transformation on";
            ResumeLayout( false );
        }
    }
}
