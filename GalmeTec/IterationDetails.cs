// Details of one sync iteration (opened from the iteration log list, logList_Click): its figures, then the actions
// the iteration ran, read from the audit database's IterationActions table (SQLite.GetIterationActionsLog).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalmeTec
{
    public class IterationDetails : Form
    {
        private Label lblSummary;
        private ListView lvActions;

        public IterationDetails(int iIterationId, string szStartTime, string szEndTime, string szMemoryBefore, string szMemoryAfter, string szTotalObjects)
        {
            #region Layout
            Text = "Iteration " + iIterationId;
            ClientSize = new Size(760, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            lblSummary = new Label();
            lblSummary.Location = new Point(10, 10);
            lblSummary.Size = new Size(740, 36);
            lblSummary.Text = string.Format("Start: {0}    End: {1}    Objects: {2}\r\nMemory before: {3}    Memory after: {4}",
                szStartTime, szEndTime, szTotalObjects, szMemoryBefore, szMemoryAfter);

            lvActions = new ListView();
            lvActions.Location = new Point(10, 52);
            lvActions.Size = new Size(740, 268);
            lvActions.View = View.Details;
            lvActions.FullRowSelect = true;
            lvActions.Columns.Add("Action", 150);
            lvActions.Columns.Add("OU", 200);
            lvActions.Columns.Add("Start", 130);
            lvActions.Columns.Add("End", 130);
            lvActions.Columns.Add("Objects", 110);

            Controls.Add(lblSummary);
            Controls.Add(lvActions);
            #endregion

            LoadActions(iIterationId);
        }

        private void LoadActions(int iIterationId)
        {
            ObviNex.SQLite oDb = null;

            try
            {
                oDb = new ObviNex.SQLite();
                foreach (ObviNex.SQLite.IterationActionsModel oAction in oDb.GetIterationActionsLog(iIterationId).Logs)
                {
                    lvActions.Items.Add(new ListViewItem(new string[] { oAction.ActionName, oAction.SourceOU, oAction.ExecutionStartTime, oAction.ExecutionEndTime, oAction.TotalObjectsProcessed }));
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (oDb != null)
                {
                    oDb.Close();
                }
            }
        }
    }
}
