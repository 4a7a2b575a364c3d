using System.Drawing;
using System.Windows.Forms;

namespace GalmeTec
{
    partial class Form4
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.label27 = new System.Windows.Forms.Label();
            this.LocalADRoot = new System.Windows.Forms.Label();
            this.tabObjects = new System.Windows.Forms.TabControl();
            this.tabPageUsers = new System.Windows.Forms.TabPage();
            this.ListUsers = new System.Windows.Forms.ListView();
            this.columnHeader17 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader18 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader19 = new System.Windows.Forms.ColumnHeader();
            this.tabPageGroups = new System.Windows.Forms.TabPage();
            this.ListGroups = new System.Windows.Forms.ListView();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.tabPageContacts = new System.Windows.Forms.TabPage();
            this.ListContacts = new System.Windows.Forms.ListView();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader9 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.label1 = new System.Windows.Forms.Label();
            this.tbSearchFilter = new System.Windows.Forms.TextBox();
            this.Filter = new System.Windows.Forms.Button();
            this.tabObjects.SuspendLayout();
            this.tabPageUsers.SuspendLayout();
            this.tabPageGroups.SuspendLayout();
            this.tabPageContacts.SuspendLayout();
            this.SuspendLayout();
            // 
            // label27
            // 
            this.label27.AutoSize = true;
            this.label27.Location = new System.Drawing.Point(8, 22);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(96, 13);
            this.label27.TabIndex = 31;
            this.label27.Text = "Tenant ADRoot is:";
            // 
            // LocalADRoot
            // 
            this.LocalADRoot.AutoSize = true;
            this.LocalADRoot.Location = new System.Drawing.Point(117, 22);
            this.LocalADRoot.Name = "LocalADRoot";
            this.LocalADRoot.Size = new System.Drawing.Size(107, 13);
            this.LocalADRoot.TabIndex = 32;
            this.LocalADRoot.Text = "YourDomainADRoot";
            // 
            // tabObjects
            // 
            this.tabObjects.Controls.Add(this.tabPageUsers);
            this.tabObjects.Controls.Add(this.tabPageGroups);
            this.tabObjects.Controls.Add(this.tabPageContacts);
            this.tabObjects.Location = new System.Drawing.Point(12, 70);
            this.tabObjects.Name = "tabObjects";
            this.tabObjects.SelectedIndex = 0;
            this.tabObjects.Size = new System.Drawing.Size(604, 494);
            this.tabObjects.TabIndex = 33;
            // 
            // tabPageUsers
            // 
            this.tabPageUsers.Controls.Add(this.ListUsers);
            this.tabPageUsers.Location = new System.Drawing.Point(4, 22);
            this.tabPageUsers.Name = "tabPageUsers";
            this.tabPageUsers.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageUsers.Size = new System.Drawing.Size(596, 468);
            this.tabPageUsers.TabIndex = 0;
            this.tabPageUsers.Text = "Users";
            this.tabPageUsers.UseVisualStyleBackColor = true;
            // 
            // ListUsers
            // 
            this.ListUsers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader17,
            this.columnHeader18,
            this.columnHeader19});
            this.ListUsers.FullRowSelect = true;
            this.ListUsers.GridLines = true;
            this.ListUsers.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.ListUsers.Location = new System.Drawing.Point(-1, -1);
            this.ListUsers.MultiSelect = false;
            this.ListUsers.Name = "ListUsers";
            this.ListUsers.OwnerDraw = true;
            this.ListUsers.Size = new System.Drawing.Size(598, 470);
            this.ListUsers.TabIndex = 23;
            this.ListUsers.UseCompatibleStateImageBehavior = false;
            this.ListUsers.View = System.Windows.Forms.View.Details;
            this.ListUsers.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.ListUsers_DrawColumnHeader);
            this.ListUsers.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.ListUsers_DrawItem);
            this.ListUsers.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.ListUsers_DrawSubItem);
            this.ListUsers.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.ListUsers_ItemChecked);
            // 
            // columnHeader17
            // 
            this.columnHeader17.Text = "No";
            this.columnHeader17.Width = 180;
            // 
            // columnHeader18
            // 
            this.columnHeader18.Text = "Object";
            this.columnHeader18.Width = 282;
            // 
            // columnHeader19
            // 
            this.columnHeader19.Text = "Sync";
            this.columnHeader19.Width = 98;
            // 
            // tabPageGroups
            // 
            this.tabPageGroups.Controls.Add(this.ListGroups);
            this.tabPageGroups.Location = new System.Drawing.Point(4, 22);
            this.tabPageGroups.Name = "tabPageGroups";
            this.tabPageGroups.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageGroups.Size = new System.Drawing.Size(596, 468);
            this.tabPageGroups.TabIndex = 1;
            this.tabPageGroups.Text = "Groups";
            this.tabPageGroups.UseVisualStyleBackColor = true;
            // 
            // ListGroups
            // 
            this.ListGroups.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader4,
            this.columnHeader5,
            this.columnHeader6});
            this.ListGroups.FullRowSelect = true;
            this.ListGroups.GridLines = true;
            this.ListGroups.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.ListGroups.Location = new System.Drawing.Point(-1, -1);
            this.ListGroups.MultiSelect = false;
            this.ListGroups.Name = "ListGroups";
            this.ListGroups.OwnerDraw = true;
            this.ListGroups.Size = new System.Drawing.Size(598, 470);
            this.ListGroups.TabIndex = 24;
            this.ListGroups.UseCompatibleStateImageBehavior = false;
            this.ListGroups.View = System.Windows.Forms.View.Details;
            this.ListGroups.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.ListGroups_DrawColumnHeader);
            this.ListGroups.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.ListGroups_DrawItem);
            this.ListGroups.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.ListGroups_DrawSubItem);
            this.ListGroups.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.ListGroups_ItemChecked);
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "No";
            this.columnHeader4.Width = 180;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Object";
            this.columnHeader5.Width = 282;
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Sync";
            this.columnHeader6.Width = 98;
            // 
            // tabPageContacts
            // 
            this.tabPageContacts.Controls.Add(this.ListContacts);
            this.tabPageContacts.Location = new System.Drawing.Point(4, 22);
            this.tabPageContacts.Name = "tabPageContacts";
            this.tabPageContacts.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageContacts.Size = new System.Drawing.Size(596, 468);
            this.tabPageContacts.TabIndex = 2;
            this.tabPageContacts.Text = "Contacts";
            this.tabPageContacts.UseVisualStyleBackColor = true;
            // 
            // ListContacts
            // 
            this.ListContacts.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader7,
            this.columnHeader8,
            this.columnHeader9});
            this.ListContacts.FullRowSelect = true;
            this.ListContacts.GridLines = true;
            this.ListContacts.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.ListContacts.Location = new System.Drawing.Point(-1, -1);
            this.ListContacts.MultiSelect = false;
            this.ListContacts.Name = "ListContacts";
            this.ListContacts.OwnerDraw = true;
            this.ListContacts.Size = new System.Drawing.Size(598, 470);
            this.ListContacts.TabIndex = 25;
            this.ListContacts.UseCompatibleStateImageBehavior = false;
            this.ListContacts.View = System.Windows.Forms.View.Details;
            this.ListContacts.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.ListContacts_DrawColumnHeader);
            this.ListContacts.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.ListContacts_DrawItem);
            this.ListContacts.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.ListContacts_DrawSubItem);
            this.ListContacts.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.ListContacts_ItemChecked);
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "No";
            this.columnHeader7.Width = 180;
            // 
            // columnHeader8
            // 
            this.columnHeader8.Text = "Object";
            this.columnHeader8.Width = 282;
            // 
            // columnHeader9
            // 
            this.columnHeader9.Text = "Sync";
            this.columnHeader9.Width = 98;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "No";
            this.columnHeader1.Width = 162;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Object";
            this.columnHeader2.Width = 252;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Sync";
            this.columnHeader3.Width = 78;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(8, 47);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(88, 13);
            this.label1.TabIndex = 34;
            this.label1.Text = "Search User/Grp";
            // 
            // tbSearchFilter
            // 
            this.tbSearchFilter.Location = new System.Drawing.Point(120, 43);
            this.tbSearchFilter.Name = "tbSearchFilter";
            this.tbSearchFilter.Size = new System.Drawing.Size(211, 21);
            this.tbSearchFilter.TabIndex = 35;
            // 
            // Filter
            // 
            this.Filter.Image = Properties.Resources.Refresh;
            this.Filter.Location = new System.Drawing.Point(341, 41);
            this.Filter.Name = "Filter";
            this.Filter.Size = new System.Drawing.Size(87, 24);
            this.Filter.TabIndex = 36;
            this.Filter.Text = "     Filter    ";
            this.Filter.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.Filter.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.Filter.UseVisualStyleBackColor = true;
            this.Filter.Click += new System.EventHandler(this.Filter_Click);
            this.Filter.MouseLeave += new System.EventHandler(this.Filter_MouseLeave);
            this.Filter.MouseHover += new System.EventHandler(this.Filter_MouseHover);
            // 
            // Form4
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(624, 576);
            this.Controls.Add(this.Filter);
            this.Controls.Add(this.tbSearchFilter);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tabObjects);
            this.Controls.Add(this.LocalADRoot);
            this.Controls.Add(this.label27);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "Form4";
            this.Text = "HCsyncConfig: Who are you syncing?";
            this.Shown += new System.EventHandler(this.Form4_Shown);
            this.tabObjects.ResumeLayout(false);
            this.tabPageUsers.ResumeLayout(false);
            this.tabPageGroups.ResumeLayout(false);
            this.tabPageContacts.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.Label LocalADRoot;
        private System.Windows.Forms.TabControl tabObjects;
        private System.Windows.Forms.TabPage tabPageUsers;
        private System.Windows.Forms.ListView ListUsers;
        private System.Windows.Forms.ColumnHeader columnHeader17;
        private System.Windows.Forms.ColumnHeader columnHeader18;
        private System.Windows.Forms.ColumnHeader columnHeader19;
        private System.Windows.Forms.TabPage tabPageGroups;
        private System.Windows.Forms.ListView ListGroups;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.ColumnHeader columnHeader6;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.TabPage tabPageContacts;
        private System.Windows.Forms.ListView ListContacts;
        private System.Windows.Forms.ColumnHeader columnHeader7;
        private System.Windows.Forms.ColumnHeader columnHeader8;
        private System.Windows.Forms.ColumnHeader columnHeader9;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbSearchFilter;
        private Button Filter;
    }
}
