using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using ObviNex;
using Microsoft.Win32;


namespace GalmeTec
{
    public partial class Form1 : Form
    {
        private void logButton_Click(object sender, EventArgs e)
        {
            SQLite db;
            string iterationDateFrom;
            string iterationDateTo;
            SQLite.IterationsListModel iterations;

            db = new SQLite();
            iterationDateFrom = logStartDate.Value.ToString("s");
            iterationDateTo = logEndDate.Value.ToString("s");

            logList.Items.Clear();
            iterations = db.GetIterationsLog(iterationDateFrom, iterationDateTo, currentInstance);

            int i = 0;

            foreach (SQLite.IterationModel it in iterations.Iterations)
            {
                ListViewItem itemNew = new ListViewItem((++i).ToString());

                itemNew.SubItems.Add(Convert.ToDateTime(it.ExecutionStartTime).ToString("s"));
                itemNew.SubItems.Add(Convert.ToDateTime(it.ExecutionEndTime).ToString("s"));
                itemNew.SubItems.Add(it.MemoryBeforeExecution);
                itemNew.SubItems.Add(it.MemoryAfterExecution);
                itemNew.SubItems.Add(it.TotalObjectsProcessed);
                itemNew.SubItems.Add(it.IterationId);

                logList.Items.Add(itemNew);
            }
        }

        private void logList_MouseMove(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo info = logList.HitTest(e.X, e.Y);
            if (info.SubItem == null)
            {
                logList.Cursor = Cursors.Default;
            }
            else
            {
                try
                {
                    logList.Cursor = new Cursor(LoadCursor(IntPtr.Zero, 32649));
                }
                catch (Exception ex)
                {
                    logList.Cursor = Cursors.Hand;
                }
            }
        }

        private void logList_Click(object sender, EventArgs e)
        {
            ListViewItem selItem;
            selItem = logList.SelectedItems[0];
            string startTime;
            string endTime;
            string memoryBefore;
            string memoryAfter;
            string totalObjects;
            int id;
            startTime = selItem.SubItems[1].Text;
            endTime = selItem.SubItems[2].Text;
            memoryBefore = selItem.SubItems[3].Text;
            memoryAfter = selItem.SubItems[4].Text;
            totalObjects = selItem.SubItems[5].Text;
            id = int.Parse(selItem.SubItems[6].Text);

            IterationDetails ID = new IterationDetails(id, startTime, endTime, memoryBefore, memoryAfter, totalObjects);
            ID.ShowDialog();
        }

        private void logList_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            DrawColumnHeader(e, StringAlignment.Near);
        }

        private void logList_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            DrawItem(e, StringAlignment.Near);
        }

        private void logList_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            DrawSubItem(e, StringAlignment.Near);
        }

        private void logButton_MouseHover(object sender, EventArgs e)
        {
            logButton.Image = Properties.Resources.refresh2;
        }

        private void logButton_MouseLeave(object sender, EventArgs e)
        {
            logButton.Image = Properties.Resources.refresh;
        }

        private void logEndDate_CloseUp(object sender, EventArgs e)
        {
            Point point = Cursor.Position;
            if (todayRect.Contains(PointToClient(point)))
            {
                logEndDate.Value = DateTime.Now;
                logStartDate.Value = DateTime.Now.AddHours(-8.0);
            }
        }
        private void memoryLog_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (iMemoryLog != memoryLog.SelectedIndex)
            {
                try
                {
                    RegistryKey localmachine = Registry.LocalMachine;
                    RegistryKey setupkey = localmachine.OpenSubKey(@"SOFTWARE\ObbeLix", true);
                    setupkey.SetValue("CloseLogWindow", memoryLog.SelectedIndex);
                    iMemoryLog = memoryLog.SelectedIndex;
                    setupkey.Close();
                    localmachine.Close();
                    DisplaySuccess("Logging Parameters were saved successfully");
                }
                catch
                {
                    DisplayError("Logging Parameters were not saved, \nPlease have administrative rights");
                }
            }
        }

        private void btnCheck_Click(object sender, EventArgs e)
        {
            this.btnCheck.Enabled = false;
            lvDiagnose.Visible = false;
            cmdOutput.Visible = true;
            string arguments = string.Format("{0} {1} {2}", "-check", ((ComboBoxItem)selectOU.SelectedItem).Value.ToString(), tbMbxLocal.Text);
            Process p = new Process();
            p.StartInfo.FileName = "HCDirSyncCP.exe";
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.UseShellExecute = false;
            p.Start();
            p.StandardInput.WriteLine(string.Format("{0}", oRegVal.InstallationPath));
            p.StandardInput.WriteLine(arguments);
            p.StandardInput.Flush();
            p.StandardInput.Close();
            cmdOutput.Text = p.StandardOutput.ReadToEnd();
            p.Dispose();
            this.btnCheck.Enabled = true;
        }

        private void btnCheck_MouseHover(object sender, EventArgs e)
        {
            btnCheck.Image = Properties.Resources.diagnose2;

            try
            {
                btnCheck.Cursor = new Cursor((LoadCursor(IntPtr.Zero, 32649)));
            }
            catch (Exception ex3)
            {
                btnCheck.Cursor = Cursors.Hand;
            }

        }

        private void btnCheck_MouseLeave(object sender, EventArgs e)
        {
            btnCheck.Image = Properties.Resources.diagnose;
        }

        private void selectOU_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (tbMbxLocal.Text.Length > 0 && selectOU.SelectedIndex < selectOU.Items.Count - 1)
            {
                this.btnCheck.Enabled = true;
                return;
            }
            this.btnCheck.Enabled = false;
        }

        private void tbMbx_TextChanged(object sender, EventArgs e)
        {
            if (tbMbxLocal.Text.Length > 0 && (selectOU.SelectedIndex < selectOU.Items.Count - 1))
            {
                this.btnCheck.Enabled = true;
                return;
            }
            this.btnCheck.Enabled = false;
        }

        private void pictureBox7_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(toolTip6.GetToolTip(pictureBox7)))
            {
                toolTip6.UseFading = true;
                toolTip6.UseAnimation = true;
                toolTip6.AutoPopDelay = 5000;
                toolTip6.InitialDelay = 500;
                toolTip6.ReshowDelay = 500;
                toolTip6.IsBalloon = true;
                toolTip6.Show("You can specify a OU name which the sync tool will use to create the sync groups\nFormat: [OUname]", pictureBox7, -130, -87, 5000);
            }
            else
            {
                toolTip6.Hide(pictureBox7);
            }
        }

        private void pictureBox7_MouseHover(object sender, EventArgs e)
        {
            pictureBox7.Image = Properties.Resources.question2;
            try
            {
                pictureBox7.Cursor = new Cursor((LoadCursor(IntPtr.Zero, 32649)));
            }
            catch (Exception ex3)
            {
                pictureBox7.Cursor = Cursors.Hand;
            }
        }

        private void pictureBox7_MouseLeave(object sender, EventArgs e)
        {
            pictureBox7.Image = Properties.Resources.question;
            pictureBox7.Cursor = Cursors.Default;
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ProcessStartInfo info = new ProcessStartInfo("http://blog.vendor.example/solution/synchronizing-active-directory-with-exchange-online/");
            Process.Start(info);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
