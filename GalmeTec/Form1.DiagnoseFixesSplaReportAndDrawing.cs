/*
 * Handles three jobs for the main form. Clicks on the diagnose list run repair actions, through
 * ADOperations, on the object whose DN is in tbDN, and then re-run the diagnosis. Two report
 * builders walk every root in oRegVal.LocalADRoot and count its sync objects: an XML packet is
 * submitted through SubmitSPLAReport, and a CSV text is saved to a user-chosen file. The remaining
 * handlers owner-draw several list views: headers get a custom background and font, while items
 * and subitems fall back to default drawing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using ObviNex;
using Microsoft.Win32;

namespace GalmeTec
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Picks an action from the clicked row and subitem. Row 1, subitem 4 calls
        /// EnableDisableSync with false. Row 2, subitem 4 opens the re-mapping dialog. Row 2,
        /// subitem 5 resets the object mapping. Successful paths end by calling btnDiagnose_Click
        /// to refresh the list, and every exception is swallowed.
        /// </summary>
        private void lvDiagnose_Click(object sender, EventArgs e)
        {
            try
            {
                // Click event args carry no location, so the cursor's screen position is converted
                // to list-view coordinates for the hit test.
                Point mouseDownPoint = lvDiagnose.PointToClient(Cursor.Position);
                ListViewHitTestInfo ht = lvDiagnose.HitTest(mouseDownPoint);
                // Nothing happens when the click misses a row or subitem, or when no DN has been
                // entered.
                if (ht.Item != null && ht.SubItem != null && this.tbDN.Text != "")
                {

                    string localADRootPath = lblLocalADRootPath.Text;
                    ADOperations objADOps = new ADOperations(localADRootPath, currentInstance);
                    // This holds the clicked row's index, not a column, while the next line holds
                    // the subitem's position within that row.
                    int nFirstColumn = ht.Item.Index;
                    int nSecondColumn = ht.Item.SubItems.IndexOf(ht.SubItem);
                    if (nFirstColumn == 1 && nSecondColumn == 4)
                    {
                        if (objADOps.EnableDisableSync(this.tbDN.Text, false))
                            btnDiagnose_Click(null, null);
                    }
                    else if (nFirstColumn == 2)
                    {
                        if (nSecondColumn == 4)
                        {
                            string commonName = "";
                            // The key is opened writable; if it is missing, softWareKey stays null
                            // and adpathKey becomes null too.
                            RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine; RegistryKey softWareKey = localMachine.OpenSubKey(@"Software\BRARENEX Technologies\BRARENEX File and Directory Management\Auto Resolving Errors", true); ;
                            RegistryKey adpathKey = softWareKey == null ? null : softWareKey.OpenSubKey(localADRootPath);
                            try
                            {
                                // A missing key or value throws here, the exception is caught, and
                                // commonName stays empty; that empty name is then passed on as the
                                // first cloud parameter.
                                commonName = adpathKey.GetValue("Common Name").ToString();
                            }
                            catch { }
                            finally
                            {
                                // Keys are closed child first, and only if they were opened.
                                if (adpathKey != null) adpathKey.Close();
                                if (softWareKey != null) softWareKey.Close();
                                localMachine.Close();
                            }

                            // The SSL flags are turned into strings so that all values fit string
                            // arrays passed positionally to Form5.
                            string[] localParameters = new string[8] { localADRootPath, oRegVal.LocalADDomain, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, oRegVal.LocalSSL.ToString(), oRegVal.UserLinkingAttribute, oRegVal.GroupLinkingAttribute, oRegVal.ContactLinkingAttribute };
                            string[] cloudParameters = new string[5] { commonName, oRegVal.CloudADDomain, oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, oRegVal.CloudSSL.ToString() };
                            string strADAttribute = "", strLocalADAttribute = "", strtUniqueAttribute = "";
                            // The unique attribute returned here is kept so it can be written back
                            // if the dialog is cancelled.
                            objADOps.ResetObjectMapping(this.tbDN.Text, ref strtUniqueAttribute, ref strADAttribute, ref strLocalADAttribute);
                            objADOps.EnableDisableSync(this.tbDN.Text, true);
                            // The boolean argument is true only when PushType equals one of the
                            // two label keys checked.
                            Form5 fRes = new Form5(localParameters, cloudParameters, oRegVal.UniversalGroupDN, true, strADAttribute, strLocalADAttribute, oRegVal.InstallationPath, sessionId, sessionName, (oRegVal.PushType == "LBL_USERMAP_EMPTY" || oRegVal.PushType == "LBL_GROUPSCOPE_EMPTY" ? true : false), oRegVal.PushURL, oRegVal.SecurityKey, currentInstance, oRegVal.ConnectorType);
                            fRes.MaximizeBox = false;
                            fRes.StartPosition = FormStartPosition.CenterParent;
                            // On any result other than OK, the saved unique attribute is written
                            // back (when one was returned) and the sync state is set again from
                            // row 1.
                            if (fRes.ShowDialog() != DialogResult.OK)
                            {
                                if(strtUniqueAttribute != "")
                                {
                                    objADOps.SetLocalObjectGUID(this.tbDN.Text, strtUniqueAttribute);
                                }
                                if (this.lvDiagnose.Items[1].SubItems.Count > 4)//the readiness row offered "Enable sync": the object was not in the sync group
                                    objADOps.EnableDisableSync(this.tbDN.Text, true);
                                else
                                    objADOps.EnableDisableSync(this.tbDN.Text, false);
                            }

                            // The refresh runs whatever the dialog returned.
                            btnDiagnose_Click(null, null);

                        }
                        else if (nSecondColumn == 5)
                        {
                            string strADAttribute = "", strLocalADAttribute = "", strUniqueAttribute = "";
                            // The list is refreshed only when the reset reports success.
                            if (objADOps.ResetObjectMapping(this.tbDN.Text, ref strUniqueAttribute, ref strADAttribute, ref strLocalADAttribute))
                            {
                                btnDiagnose_Click(null, null);
                            }

                        }

                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Builds the XML packet and submits it with the "cloud" target. The text left in
        /// sbErrorMessage is shown as an error or a success, depending on the returned flag.
        /// </summary>
        private void btnSumbitSPLAReport_Click(object sender, EventArgs e)
        {
            StringBuilder sbErrorMessage;
            string szReportParam;
            bool bRtn;
            Cursor.Current = Cursors.WaitCursor;
            sbErrorMessage = new StringBuilder(256);
            szReportParam = this.GetSPLAReportPacket();
            bRtn = SubmitSPLAReport(szReportParam, "cloud", sbErrorMessage);
            if (!bRtn)
            {
                DisplayError(sbErrorMessage.ToString());
            }
            else
            {
                DisplaySuccess(sbErrorMessage.ToString());
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Produces a Report element holding one Environment element (version "1.0"), with one
        /// SynEngCfg per local root carrying EnvID and Data. For example, two roots with 10 and 5
        /// sync objects yield two SynEngCfg elements whose Data values are 10 and 5. Any exception
        /// returns an empty string, which the caller submits as is.
        /// </summary>
        private string GetSPLAReportPacket()
        {
            Int32 nColumnCount = 0;
            try
            {
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode rootNode = xmlDoc.CreateNode(XmlNodeType.Element, "Report", null);
            //environment
            XmlNode environmentNode = xmlDoc.CreateNode(XmlNodeType.Element, "Environment", null);
            //version
            XmlAttribute attr = xmlDoc.CreateAttribute("version");
            attr.Value = "1.0";
            environmentNode.Attributes.Append(attr);
            //reportvalues
            while (nColumnCount < oRegVal.LocalADRoot.Length)
            {
                // Each root gets its own ADOperations instance, so the counts are taken per root.
                string localADRootPath = (string)oRegVal.LocalADRoot[nColumnCount];
                ADOperations objADOps = new ADOperations(localADRootPath, currentInstance);
                Int32 nTotalSyncObjects = objADOps.TotalSyncObjectsInAD();
                XmlNode reportNode = xmlDoc.CreateNode(XmlNodeType.Element, "SynEngCfg", null);
                XmlNode envidNode = xmlDoc.CreateNode(XmlNodeType.Element, "EnvID", null);
                envidNode.InnerText = (string)oRegVal.LocalADRoot[nColumnCount];
                XmlNode valueNode = xmlDoc.CreateNode(XmlNodeType.Element, "Data", null);
                valueNode.InnerText = nTotalSyncObjects.ToString();
                reportNode.AppendChild(envidNode);
                reportNode.AppendChild(valueNode);
                environmentNode.AppendChild(reportNode);
                nColumnCount++;
            }

            rootNode.AppendChild(environmentNode);
            // The root node is never attached to xmlDoc; OuterXml still serializes the node with
            // its children.
            return rootNode.OuterXml;
            }
            catch(Exception)
            {
                return "";
            }

        }

        /// <summary>
        /// Builds lines "Provisioning,…", "Limit,N" and "DATA,total", then a header row and one
        /// Environment row per root. For roots with 10 and 5 sync objects, the DATA line reads
        /// "DATA,15". The last row has no trailing newline, and any exception returns an empty
        /// string.
        /// </summary>
        private string GetSPLAReportCSV()
        {
            Int32 Provisioning = 0, nSyncLimit = 0, nTotalSyncObjects = 0;
            bool Contacts = true, postContact = true, User = false, Computers = false;
            bool Users_write_group_membership = false, Groups_write_group_membership = false, Inetorgperson = false;
            StringBuilder sbErrorMessage = new StringBuilder(256);
            try
            {
                string csvPacket ="",combPacket="";
                // GetADSyncLimits fills many flags by reference, but only Contacts and nSyncLimit
                // are read here.
                string szLimits = GetADSyncLimits(ref Contacts, ref postContact, ref User, ref Computers, ref Provisioning, ref nSyncLimit, ref Users_write_group_membership, ref Groups_write_group_membership, ref Inetorgperson, ref sbErrorMessage);
                // When Contacts is true, the limits text is left out of the Provisioning line.
                if (Contacts)
                    csvPacket = "Provisioning,\n";
                else
                    csvPacket = "Provisioning," + szLimits + "\n";
                csvPacket = csvPacket + "Limit," + nSyncLimit.ToString() + "\n";
                combPacket = "Environment,ServerName,Objects,SyncObjects";
                for (int nColumnCount = 0; nColumnCount < oRegVal.LocalADRoot.Length; nColumnCount++)
                {
                    ADOperations objADOps = new ADOperations((string)oRegVal.LocalADRoot[nColumnCount], currentInstance);
                    Int32 nTotalObjects = objADOps.TotalObjectsInAD();
                    Int32 nSyncObjects = objADOps.TotalSyncObjectsInAD();
                    // The per-root sync counts are summed for the DATA line, which is written
                    // after the loop.
                    nTotalSyncObjects += nSyncObjects;
                    combPacket += "\n";
                    combPacket = combPacket + "Environment," + (string)oRegVal.LocalADRoot[nColumnCount] + "," + nTotalObjects.ToString() + "," + nSyncObjects.ToString();
                }
                csvPacket = csvPacket + "DATA," + nTotalSyncObjects.ToString() + "\n";
                return csvPacket+combPacket;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// The CSV is built before the dialog appears, so its AD queries run even if the user
        /// cancels. Cancelling returns with no message. An empty file name leaves _fileGenerated
        /// false, so an error is shown with an empty message.
        /// </summary>
        private void btnDownloadSPLAReport_Click(object sender, EventArgs e)
        {
            string sErrorMessage = "";
            bool _fileGenerated = false;
            string szReportText;
            FileStream fsSPLAReport = null;
            StreamWriter swSPLAReport;
            Cursor.Current = Cursors.WaitCursor;
            szReportText = this.GetSPLAReportCSV();
            Cursor.Current = Cursors.Default;

            try
            {
                string szCSV = "SPLA.csv";
                this.saveFileDialogSPLA.Title = szCSV;
                this.saveFileDialogSPLA.Filter = "CSV files (*.csv)|*.csv";

                if (this.saveFileDialogSPLA.ShowDialog() != DialogResult.OK)
                    return;

                if (!String.IsNullOrEmpty(this.saveFileDialogSPLA.FileName))
                {
                    // OpenFile returns a stream on the chosen file; the code casts it to
                    // FileStream.
                    fsSPLAReport = (FileStream)this.saveFileDialogSPLA.OpenFile();
                    swSPLAReport = new StreamWriter(fsSPLAReport);

                    swSPLAReport.Write(szReportText);

                    // Closing the writer flushes the buffered text before the stream itself is
                    // closed.
                    swSPLAReport.Close();
                    fsSPLAReport.Close();
                    _fileGenerated = true;
                    sErrorMessage = "Download Success";
                }
            }
            catch (Exception)
            {
                _fileGenerated = false;
                sErrorMessage = "Downloading SPLA Report Failed";
            }

            if (!_fileGenerated)
            {
                DisplayError(sErrorMessage);
                return;
            }
            DisplaySuccess(sErrorMessage);
            return;

        }

        /// <summary>
        /// Any filter change clears the log list and rebuilds it, so old entries never mix with the
        /// new filter.
        /// </summary>
        private void FilterFiles_Changed(object sender, EventArgs e)
        {
            this.ListLogs.Items.Clear();
            this.DisplayLogsList();
        }
        /// <summary>
        /// Fills the header bounds with WhiteSmoke and draws the text in a bold 8.25-point font.
        /// The align argument sets only horizontal placement. The format and font are created and
        /// disposed on every header paint.
        /// </summary>
        private void DrawColumnHeader(DrawListViewColumnHeaderEventArgs e, StringAlignment align = System.Drawing.StringAlignment.Near)
        {
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = align;

                using (Font _font = new System.Drawing.Font("Century Gothic", 8.25F, System.Drawing.FontStyle.Bold))
                {
                    // Draw the background for the column header.
                    e.Graphics.FillRectangle(System.Drawing.Brushes.WhiteSmoke, e.Bounds);

                    // Draw the column header text.
                    e.Graphics.DrawString(e.Header.Text, _font, System.Drawing.Brushes.Black, e.Bounds, sf);
                }
            }
        }

        /// <summary>
        /// The align argument is ignored, and the ListView draws the item itself.
        /// </summary>
        private void DrawItem(DrawListViewItemEventArgs e, StringAlignment align = System.Drawing.StringAlignment.Near)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// Like DrawItem, this ignores align and leaves subitems to default drawing.
        /// </summary>
        private void DrawSubItem(DrawListViewSubItemEventArgs e, StringAlignment align = System.Drawing.StringAlignment.Near)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// The per-list handlers below forward to the shared drawing helpers, each with near
        /// alignment.
        /// </summary>
        private void ListLogs_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            this.DrawColumnHeader(e, StringAlignment.Near);
        }

        private void ListLogs_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            this.DrawItem(e, StringAlignment.Near);
        }


        private void ListLogs_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            this.DrawSubItem(e, StringAlignment.Near);
        }
        private void ListLocalAD_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            this.DrawColumnHeader(e, StringAlignment.Near);
        }

        private void ListLocalAD_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            this.DrawItem(e, StringAlignment.Near);
        }


        private void ListLocalAD_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            this.DrawSubItem(e, StringAlignment.Near);
        }

        private void ListCloudAD_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            this.DrawColumnHeader(e, StringAlignment.Near);
        }

        private void ListCloudAD_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            this.DrawItem(e, StringAlignment.Near);
        }


        private void ListCloudAD_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            this.DrawSubItem(e, StringAlignment.Near);
        }

        /// <summary>
        /// Headers of columns 1 and 2 are right-aligned (Far); all other headers are left-aligned.
        /// </summary>
        private void ListLicensing_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            this.DrawColumnHeader(e, e.ColumnIndex == 1 || e.ColumnIndex == 2 ? StringAlignment.Far : StringAlignment.Near);
        }

        /// <summary>
        /// Licensing items use default drawing, as in the other lists.
        /// </summary>
        private void ListLicensing_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            this.DrawItem(e, StringAlignment.Near);
        }
    }
}
