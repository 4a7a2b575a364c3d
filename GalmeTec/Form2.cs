/*
 * Shows a dialog that binds to an LDAP directory, lists the base entry and its children whose
 * names contain Resources.CN in a tree, and lets the user pick one as the sync root. The
 * constructor builds the controls and then connects at once. Children of a node are loaded only
 * when that node is selected. The caller reads DialogResult, rootPath, err and errMsg after the
 * dialog closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GalmeTec.Properties;
using System.DirectoryServices;
using System.Net;

namespace GalmeTec
{
    public class Form2 : Form
    {
        private Panel panel1;
        private TreeView ctr_tree;
        /// <summary>
        /// Root entry of the tree; every TreeNode's Tag holds its DirectoryEntry, which AfterSelect
        /// casts back.
        /// </summary>
        private DirectoryEntry Base;
        private string[] connection;
        private Button SelectRoot;
        /// <summary>
        /// Set together with errMsg by Connect when binding or listing fails, so the caller can
        /// tell an error close from a user cancel.
        /// </summary>
        public bool err;
        public string errMsg;
        /// <summary>
        /// Last segment of the selected entry's LDAP path, overwritten on each selection.
        /// </summary>
        public string rootPath;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SetCursor(IntPtr hCursor);

        /// <summary> 
        /// Variabile di progettazione richiesta.
        /// </summary>
        private Container components = null;

        public Form2(string[] connection, int iSSL)
        {
            this.InitializeComponent();
            // Runs after InitializeComponent because it fills ctr_tree.
            this.Connect(connection, iSSL);
        }

        /// <summary> 
        /// Liberare le risorse in uso.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Metodo necessario per il supporto della finestra di progettazione. 
        /// Non modificare 
        /// il contenuto del metodo con l'editor di codice.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new Panel();
            this.ctr_tree = new TreeView();
            this.SelectRoot = new Button();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            this.panel1.Controls.Add((Control)this.SelectRoot);
            this.panel1.Controls.Add((Control)this.ctr_tree);
            this.panel1.Dock = DockStyle.Fill;
            this.panel1.Font = new Font("Tahoma", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(482, 359);
            this.panel1.TabIndex = 0;
            this.ctr_tree.Location = new Point(12, 12);
            this.ctr_tree.Name = "ctr_tree";
            this.ctr_tree.Size = new Size(458, 310);
            this.ctr_tree.TabIndex = 0;
            this.ctr_tree.AfterSelect += new TreeViewEventHandler(this.ctr_tree_AfterSelect);
            this.SelectRoot.Image = (Image)Resources.Add;
            this.SelectRoot.TextAlign = ContentAlignment.MiddleRight;
            this.SelectRoot.Location = new Point(344, 328);
            this.SelectRoot.Name = "SelectRoot";
            this.SelectRoot.Size = new Size(126, 24);
            this.SelectRoot.TabIndex = 2;
            this.SelectRoot.Text = "Select Root";
            this.SelectRoot.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.SelectRoot.UseVisualStyleBackColor = true;
            this.SelectRoot.Click += new EventHandler(this.SelectRoot_Click);
            this.SelectRoot.MouseLeave += new EventHandler(this.SelectRoot_MouseLeave);
            this.SelectRoot.MouseHover += new EventHandler(this.SelectRoot_MouseHover);
            this.AutoScaleBaseSize = new Size(5, 13);
            this.ClientSize = new Size(482, 359);
            this.Controls.Add((Control)this.panel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "Form2";
            this.Text = "DirSync Configurator";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private void Connect(string[] connection, int iSSL)
        {
            this.connection = connection;
            Cursor.Current = Cursors.WaitCursor;
            switch (iSSL)
            {
                case 1:
                case 2:
                    // ServicePointManager is process-wide, so this protocol choice also affects
                    // later HTTPS calls elsewhere in the process.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    break;
            }
            // Any nonzero iSSL selects SSL binding, so 3 uses SSL authentication but leaves
            // SecurityProtocol unchanged; 0 uses signing and sealing instead.
            AuthenticationTypes authTypes = Convert.ToBoolean(iSSL)
                ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer
                : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
            // Elements 0, 1 and 2 are the host/DN part of the path, the user name and the
            // password. DirectoryEntry binds lazily, so bad credentials surface at the first Name
            // or Children access inside the try below.
            this.Base = new DirectoryEntry("LDAP://" + connection.GetValue(0).ToString(), connection.GetValue(1).ToString(), connection.GetValue(2).ToString(), authTypes);
            Cursor.Current = Cursors.Default;
            if (Base != null)
            {
                this.ctr_tree.Nodes.Clear();
                this.ctr_tree.BeginUpdate();
                try
                {
                    TreeNode tn = this.ctr_tree.Nodes.Add(Base.Name);
                    tn.Tag = (object)Base;
                    try
                    {
                        foreach (DirectoryEntry childEntry in Base.Children)
                        {
                            TreeNode childTN;
                            // Children whose Name lacks the Resources.CN substring get no node.
                            if (childEntry.Name.Contains(GalmeTec.Properties.Resources.CN))
                                childTN = tn.Nodes.Add(childEntry.Name);
                            else
                                continue;
                            childTN.Tag = (object)childEntry;
                        }
                    }
                    finally
                    {
                        tn.Expand();
                        // The finally block keeps BeginUpdate and EndUpdate paired even when
                        // enumeration throws.
                        this.ctr_tree.EndUpdate();
                    }
                }
                catch (Exception ex)
                {
                    err = true;
                    errMsg = ex.Message;
                    Close();
                }
            }
        }

        private void ctr_tree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            TreeNode tn = e.Node;
            Cursor.Current = Cursors.WaitCursor;
            // A node that already has children was expanded before, so only rootPath is updated. A
            // node with no matching children is listed again on every selection.
            if (tn.Nodes.Count != 0)
                rootPath = ((DirectoryEntry)tn.Tag).Path.Substring(((DirectoryEntry)tn.Tag).Path.LastIndexOf('/') + 1);
            else
            {
                DirectoryEntry entry = ((DirectoryEntry)tn.Tag);
                if (entry != null)
                {
                    rootPath = entry.Path.Substring(entry.Path.LastIndexOf('/') + 1);
                    if (entry.Children != null)
                    {
                        foreach (DirectoryEntry childEntry in entry.Children)
                        {
                            TreeNode childTN;
                            if (childEntry.Name.Contains(GalmeTec.Properties.Resources.CN))
                                childTN = tn.Nodes.Add(childEntry.Name);
                            else
                                continue;
                            childTN.Tag = (object)childEntry;
                        }
                    }
                }
            }
            Cursor.Current = Cursors.Default;
        }

        private void SelectRoot_Click(object sender, EventArgs e)
        {
            // The OK result tells the caller to read rootPath, which still holds the last
            // selection.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void SelectRoot_MouseHover(object sender, EventArgs e)
        {
            this.SelectRoot.Image = (Image)Resources.Add2;
            try
            {
                // If building the cursor throws, the catch falls back to the managed hand cursor.
                this.SelectRoot.Cursor = new Cursor(LoadCursor(IntPtr.Zero, 32649));
            }
            catch (Exception)
            {
                this.SelectRoot.Cursor = Cursors.Hand;
            }
        }

        private void SelectRoot_MouseLeave(object sender, EventArgs e)
        {
            // Only the image is restored, because the button's Cursor applies only while the
            // pointer is over it.
            this.SelectRoot.Image = (Image)Resources.Add;
        }
    }
}
