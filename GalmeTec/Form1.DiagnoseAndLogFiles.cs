/*
 * Handles several form events. One button starts an external process using the installation path
 * and records that action in an SQLite log. The diagnose routine runs three checks on the DN typed
 * in tbDN against the local AD roots and the linked cloud object, and adds one row to lvDiagnose
 * for each check. The mouse-move handlers change the pointer over action columns, and a click on
 * the log list opens or recycles a log file. lblLocalADRootPath is written by the diagnose routine
 * and read by GetCloudObjectAccountExternal, so a cloud lookup uses the root matched by the most
 * recent diagnose.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using System.IO.Compression;
using System.Collections.Generic;
using System.Timers;
using ObviNex;
using System.ServiceProcess;
using System.Security.AccessControl;

namespace GalmeTec
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// The process gets the installation path alone when the global sync attribute is set, and
        /// otherwise a formatted string that combines the path with currentInstance. After starting
        /// it, the handler opens SQLite with the push settings and logs the action. Any exception
        /// goes to DisplayError, so if Process.Start throws, nothing is logged.
        /// </summary>
        private void SyncingAttributes_Click(object sender, EventArgs e)
        {
            try
            {
                String metaHelp = (string)GetInstallationPath(oRegVal);
                if (!GetGlobalSyncAtt(oRegVal))
                {
                    metaHelp = string.Format((string)ResolveObject(7088), GetInstallationPath(oRegVal), currentInstance);
                }
                Process metaProc = new Process();
                metaProc.StartInfo.FileName = (string)ResolveObject(9476);
                metaProc.StartInfo.Arguments = metaHelp + (string)ResolveObject(9502);
                metaProc.Start();
                var db = new SQLite((string)GetInstallationPath(oRegVal), (string)GetPushUrl(oRegVal), (string)GetSecurityKey(oRegVal), currentInstance, true);
                // The final flag is true when the push type equals either of two resolved values.
                LogSqliteAction(db, sessionId, sessionName, string.Format((string)ResolveObject(9550), new object[0]),
                    (string)GetPushType(oRegVal) == (string)ResolveObject(310) || (string)GetPushType(oRegVal) == (string)ResolveObject(316));
                CloseDatabase(db);
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
        }

        /// <summary>
        /// The button is disabled for the whole run. Because the empty catch swallows every
        /// exception, the line re-enabling it is always reached. If tbDN is empty, the only effect
        /// is a cleared list.
        /// </summary>
        private void btnDiagnose_Click(object sender, EventArgs e)
        {
            btnDiagnose.Enabled = false;
            cmdOutput.Visible = false;
            lvDiagnose.Visible = true;
            try
            {
                lvDiagnose.Items.Clear();
                if (tbDN.Text != string.Empty)
                {
                    bool isLocalAD = false, isSyncEnabled = false;
                    string linkingGuid = string.Empty;
                    ADOperations operations = null;
                    // Image index 0 is the verified icon and index 1 the not-verified icon. The
                    // order of these two AddImage calls fixes the ImageIndex values used below.
                    var images = new ImageList();
                    AddImage(images.Images, GetVerifiedIcon());
                    AddImage(images.Images, GetNotVerifiedIcon());
                    lvDiagnose.SmallImageList = images;
                    // Each row is laid out as subitem 0 (empty item text), 1 check label, 2 OK/KO
                    // status, 3 message, and optionally 4 and 5 hints. lvDiagnose_MouseMove keys
                    // off indexes 4 and 5.
                    var item = new ListViewItem();
                    // Turning this off lets the status subitem keep its own green or red colours.
                    item.UseItemStyleForSubItems = false;
                    item.SubItems.Add(Strings.CheckLocalAccountExistence);
                    //connect to local AD
                    foreach (var items in (object[])GetLocalAdRoot(oRegVal))
                    {
                        operations = new ADOperations((string)items, currentInstance);
                        if (operations.CheckLocalObjectExistence(tbDN.Text, ref isSyncEnabled, ref linkingGuid))
                        {
                            lblLocalADRootPath.Text = (string)items;
                            isLocalAD = true;
                            break;
                        }
                    }
                    if (isLocalAD)
                    {
                        item.ImageIndex = 0;
                        item.SubItems.Add(Strings.okString, Color.Green, Color.White, null);
                        item.SubItems.Add((string)ResolveObject(9744));
                        lvDiagnose.Items.Add(item);
                        // DoEvents paints the new row before Thread.Sleep blocks the UI thread for
                        // two seconds, so the rows appear one at a time.
                        Application.DoEvents();
                        Thread.Sleep(2000);
                        item = new ListViewItem();
                        item.UseItemStyleForSubItems = false;
                        item.SubItems.Add(Strings.CheckLocalObjectReadinessConfirmation);
                        if (isSyncEnabled)
                        {
                            item.ImageIndex = 0;
                            item.SubItems.Add(Strings.okString, Color.Green, Color.White, null);
                            item.SubItems.Add(Strings.confCompliant);
                        }
                        else
                        {
                            item.ImageIndex = 1;
                            item.SubItems.Add(Strings.ko, Color.Red, Color.White, null);
                            item.SubItems.Add(Strings.confNotCompliant);
                            item.SubItems.Add(Strings.setObjectBasicallyReady);
                        }
                        lvDiagnose.Items.Add(item);
                        Application.DoEvents();
                        Thread.Sleep(2000);
                        item = new ListViewItem();
                        item.UseItemStyleForSubItems = false;
                        item.SubItems.Add(Strings.CheckLocalObjectCloudTemplate);
                        // An empty linking GUID leaves nothing in the cloud to verify, and this
                        // check is reported as passing.
                        if (linkingGuid == string.Empty)
                        {
                            item.ImageIndex = 0;
                            item.SubItems.Add(Strings.okString, Color.Green, Color.White, null);
                            item.SubItems.Add((string)ResolveObject(10054));
                        }
                        else
                        {
                            bool linkedObjectExists = false;
                            // Office365 checks through a cloud ADOperations. Other connectors use
                            // the first cloudListItems entry whose key appears in the DN, compared
                            // case-insensitively. If no key matches, cloudRoot stays empty and is
                            // still passed on.
                            if (GetConnectorType(oRegVal) == Connector.Office365)
                            {
                                var cloudADOperations = new ADOperations(currentInstance);
                                linkedObjectExists = CloudObjectExists(cloudADOperations, linkingGuid);
                            }
                            else
                            {
                                string cloudRoot = string.Empty;
                                foreach (var cloud in cloudListItems.Where(
                                    (KeyValuePair<string, string> c) => { return tbDN.Text.IndexOf(c.Key, StringComparison.CurrentCultureIgnoreCase) != -1; }))
                                {
                                    cloudRoot = cloud.Value;
                                    break;
                                }
                                string cloudAccount = GetCloudObjectAccountExternal(linkingGuid, cloudRoot, (string)ResolveObject(10202));
                                // The object counts as found only when a non-empty identifier
                                // comes back. A null from an exception in the helper counts as not
                                // found.
                                linkedObjectExists = cloudAccount != null && !string.IsNullOrEmpty(cloudAccount);
                            }
                            if (linkedObjectExists)
                            {
                                item.ImageIndex = 0;
                                item.SubItems.Add(Strings.okString, Color.Green, Color.White, null);
                                item.SubItems.Add(Strings.ObjectTemplateValidated);
                            }
                            else
                            {
                                item.ImageIndex = 1;
                                item.SubItems.Add(Strings.ko, Color.Red, Color.White, null);
                                item.SubItems.Add(Strings.ConfBadCategory);
                                // Only Office365 rows get the extra hints at indexes 4 and 5,
                                // which produces a six-subitem row.
                                if (GetConnectorType(oRegVal) == Connector.Office365)
                                {
                                    item.SubItems.Add(Strings.MustCreateCategory);
                                    item.SubItems.Add(Strings.SeeConfiguration);
                                }
                            }
                        }
                        lvDiagnose.Items.Add(item);
                    }
                    else
                    {
                        item.ImageIndex = 1;
                        item.SubItems.Add(Strings.ko, Color.Red, Color.White, null);
                        item.SubItems.Add(Strings.CheckLocalAccountNotFoundError);
                        lvDiagnose.Items.Add(item);
                    }
                }
            }
            catch (Exception)
            {
            }
            btnDiagnose.Enabled = true;
        }

        /// <summary>
        /// Builds an ADOperations from the local root matched by the last diagnose and the given
        /// cloud root. It fills a template with the GUID and object type, fetches the object
        /// details and returns their unique identifier. Any exception returns null.
        /// </summary>
        private string GetCloudObjectAccountExternal(string szUserGUID, string rootDir, string szObjectType = "User")
        {
            try
            {
                ADOperations externalOperations = new ADOperations(string.Empty, lblLocalADRootPath.Text, rootDir, currentInstance, 0);
                var objectTemplate = new ObbeLix.ObjectTemplateModel();
                SetCloudGuid(objectTemplate, szUserGUID);
                SetObjectType(objectTemplate, szObjectType);
                var objectDetails = (ObbeLix.ObjectResponseModel)FetchObjectDetails(externalOperations, objectTemplate);
                return (string)GetUniqueIdentifier(objectDetails);
            }
            catch
            {
                return null;
            }
        }

        private void lvDiagnose_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // The pointer changes only over the hint at index 4, or index 5 when the row has
                // six subitems. For example, a failed readiness row has five subitems (text,
                // label, KO, message, hint), so only index 4 qualifies. Rows with three messages
                // or fewer keep the default pointer.
                var info = lvDiagnose.HitTest(e.Location);
                if (info.Item != null && info.SubItem != null && info.Item.SubItems.Count > 4
                    && ((info.Item.SubItems[4] != null && info.SubItem == info.Item.SubItems[4]) ||
                    (info.Item.SubItems.Count == 6 && info.Item.SubItems[5] != null && info.SubItem == info.Item.SubItems[5])))
                {
                    try
                    {
                        // Loads a stock system cursor by numeric ID through Win32 LoadCursor with
                        // no module handle. If building the Cursor throws, it falls back to
                        // Cursors.Hand.
                        lvDiagnose.Cursor = new Cursor(LoadCursor(IntPtr.Zero, 0x7F89));
                    }
                    catch (Exception)
                    {
                        lvDiagnose.Cursor = Cursors.Hand;
                    }
                }
                else
                    lvDiagnose.Cursor = Cursors.Default;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Uses the same logic shifted one column left: index 3, or index 4 when the row has five
        /// subitems. These are the columns that ListLogs_Click handles as open (case 3) and delete
        /// (case 4).
        /// </summary>
        private void ListLogs_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                var info = ListLogs.HitTest(e.Location);
                if (info.Item != null && info.SubItem != null &&
                    info.Item.SubItems.Count > 3 &&
                    ((info.Item.SubItems[3] != null && info.SubItem == info.Item.SubItems[3]) ||
                    (info.Item.SubItems.Count == 5 && info.Item.SubItems[4] != null && info.SubItem == info.Item.SubItems[4])))
                {
                    try
                    {
                        ListLogs.Cursor = new Cursor(LoadCursor(IntPtr.Zero, 0x7F89));
                    }
                    catch (Exception)
                    {
                        ListLogs.Cursor = Cursors.Hand;
                    }
                }
                else
                    ListLogs.Cursor = Cursors.Default;
            }
            catch
            {

            }
        }

        #region Send2Recycle

        /// <summary>
        /// Calls the shell delete with FOF_ALLOWUNDO so the file goes to the recycle bin, and ORs
        /// in the caller's flags. Returns true only when SHFileOperation returns 0. Exceptions
        /// thrown by the call give false.
        /// </summary>
        static public bool Send2RecycleBin(string path, FileOperationFlags flags)
        {
            try
            {
                SHFILEOPSTRUCT shf = new SHFILEOPSTRUCT
                {
                    wFunc = FileOperationType.FO_DELETE,
                    fFlags = FileOperationFlags.FOF_ALLOWUNDO | flags
                };
                // pFrom is a list of paths ended by a double null, so two appended nulls make a
                // list with exactly one entry.
                shf.pFrom = path + '\0' + '\0';
                return SHFileOperation(ref shf) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        private void ListLogs_Click(object sender, EventArgs e)
        {
            try
            {
                // Click carries no location, so the current screen cursor position is converted to
                // list-client coordinates before hit testing.
                var p = ListLogs.PointToClient(Cursor.Position);
                var info = ListLogs.HitTest(p);
                if (info.Item == null || info.SubItem == null)
                    return;
                int index = info.Item.Index;
                string filePath;
                switch (info.Item.SubItems.IndexOf(info.SubItem))
                {
                    case 3:
                        var currentProc = new Process();
                        currentProc.StartInfo.FileName = (string)ResolveObject(9476);
                        // The default folder is the installation path, a resolved segment and the
                        // instance. If the LogFolder text differs from it, ignoring case, the text
                        // box wins. The file name is the Text of the clicked row.
                        filePath = (string)GetInstallationPath(oRegVal) + (string)ResolveObject(10436) + currentInstance;
                        if (filePath.ToLower() != LogFolder.Text.ToLower())
                            filePath = LogFolder.Text;
                        currentProc.StartInfo.Arguments = filePath + (string)ResolveObject(5862) + ListLogs.Items[index].Text;
                        currentProc.Start();
                        break;
                    case 4:
                        filePath = (string)GetInstallationPath(oRegVal) + (string)ResolveObject(10436) + currentInstance;
                        if (filePath.ToLower() != LogFolder.Text.ToLower())
                            filePath = LogFolder.Text;
                        // The silent, no-confirmation and no-error-UI flags suppress shell
                        // dialogs, so failure is reported only through this message.
                        if (!Send2RecycleBin(filePath + (string)ResolveObject(5862) + ListLogs.Items[index].Text, FileOperationFlags.FOF_SILENT | FileOperationFlags.FOF_NOCONFIRMATION | FileOperationFlags.FOF_NOERRORUI))
                            DisplayError("The log file could not be deleted.");
                        // The list is rebuilt after every delete attempt, whether or not it
                        // succeeded.
                        ListLogs.Items.Clear();
                        DisplayLogsList();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
        }
    }
}
