/*
 * Handles clicks on the target list, the source list, the source-root browse button and the
 * activate button. The target list opens a settings dialog for the clicked column, and the source
 * list deletes a context from its delete column. Any change made through the target dialog, a
 * source deletion or the browse button goes into the registry or oRegVal. Each such change is
 * logged through a short-lived SQLite object and the affected list view is redrawn. The source
 * list depends on localListItems keeping string keys "1" to n that match the row text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using ObviNex;
using Microsoft.Win32;
using System.ComponentModel;
using System.Security.Principal;
using System.ServiceProcess;

namespace GalmeTec
{
	public partial class Form1 : Form
    {
        private void ListCloudAD_Click(object sender, EventArgs e)
        {
			Form5 AttributeSettings;	// Attribute settings form
			Form3 TargetSettings;     // Target settings form
			SQLite dataStorage;

			// Needs a selected row here and a row under the cursor below, so a click on empty
			// space beside the rows does nothing.
			if (ListCloudAD.SelectedItems.Count <= 0)
				return;

			// Identify selected item
			System.Drawing.Point clickLocation	= ListCloudAD.PointToClient(Cursor.Position);
			// The cursor position is mapped into list coordinates so the hit test finds the row
			// and cell actually clicked.
			ListViewHitTestInfo testInfo	= ListCloudAD.HitTest(clickLocation);
			if (testInfo.Item == null)	// a click beside the rows
				return;
			int selectedItem	= testInfo.Item.Index;	// Get selected listview item
			// If no cell was hit, SubItem is null and IndexOf returns -1, which falls to the
			// default case.
			int selectedColumn	= testInfo.Item.SubItems.IndexOf(testInfo.SubItem);	// Get clicked column
			ListViewItem selectedEntry = ListCloudAD.SelectedItems[0];

			switch (selectedColumn)
			{
				case 1: // Target settings
					// Read current candidate settings
					string currentParameters = ListCloudAD.Items[selectedItem].SubItems[selectedColumn].Text;
					RegistryKey key = Registry.LocalMachine;
					// The target key path is REG_KEY_BASE, then currentInstance, then the row's
					// first-column text.
					RegistryKey targetKey = key.OpenSubKey(string.Format("{0}\\{1}\\{2}", Constants.REG_KEY_BASE, currentInstance,
						ListCloudAD.Items[selectedItem].SubItems[0].Text));
					string currentSuffix = string.Empty;
					// If the key is missing, OpenSubKey gives null, or if the value is missing,
					// GetValue gives null. Either way a NullReferenceException is thrown and the
					// catch leaves the suffix empty.
					try
					{
						currentSuffix = targetKey.GetValue(Constants.defaultsuffix).ToString();
						targetKey.Close();
						key.Close();
					}
					catch
					{
						currentSuffix = string.Empty;
					}
					finally
					{
						if (targetKey != null) targetKey.Close();
					}
					int connectorIndex = ConnectorType.SelectedIndex;

					// For an Office365 connector the cloud domain is passed as an empty string,
					// otherwise as the CloudDomain text.
					TargetSettings = new Form3(currentParameters, currentInstance, currentSuffix, false,
							connectorIndex == Connector.Office365 ? "" : CloudDomain.Text,
							connectorIndex,
							CloudAdmin.Text);
					TargetSettings.MaximizeBox = false;
					TargetSettings.StartPosition = FormStartPosition.CenterParent;
					TargetSettings.ControlBox = false;
					TargetSettings.FormBorderStyle = FormBorderStyle.FixedToolWindow;

					// If OK, replace value
					if (TargetSettings.ShowDialog() != DialogResult.OK)
						return;

					// Removing the old entry first lets the new root be stored under the same row
					// key.
					cloudListItems.Remove(selectedEntry.Text);
					cloudListItems.Add(selectedEntry.Text, TargetSettings.rootPath);

					// Save changes to registry
					string keyPath = string.Format("{0}\\{1}\\{2}", Constants.REG_KEY_BASE, currentInstance,
						ListCloudAD.Items[selectedItem].SubItems[0].Text);
					RegistryKey regkey = Registry.LocalMachine;
					// CreateSubKey opens the key for writing, creating it if it does not exist, so
					// the save works even when the earlier read found no key.
					RegistryKey writeKey = regkey.CreateSubKey(keyPath);
					writeKey.SetValue(Constants.cadOU, TargetSettings.rootPath);
					writeKey.SetValue(Constants.defaultsuffix, TargetSettings.defaultSuffix.ToString());
					writeKey.Close();
					regkey.Close();
					regkey = null;

					// The last LogAction argument is true only when the push type equals one of
					// the two push-type constants.
					dataStorage = new SQLite(oRegVal.InstallationPath, oRegVal.PushURL, oRegVal.SecurityKey, currentInstance, true);
					dataStorage.LogAction(	sessionId,
						sessionName,
						string.Format(Constants.dfTargetChange, TargetSettings.rootPath),
						oRegVal.PushType == Constants.pushTypeFirst || oRegVal.PushType == Constants.pushTypeSecond);
					dataStorage.Close();
					dataStorage = null;

					// Refresh target listview
					ListCloudAD.Items.Clear();
					DisplayCloudList();
					break;

				case 3: // Attribute settings
					// Slot order: row name, domain, admin, password, SSL flag as text, then the
					// user, group and contact linking attributes.
					string[] localParameters = new string[8];
					localParameters[0] = ListCloudAD.Items[selectedItem].SubItems[0].Text;
					localParameters[1] = oRegVal.LocalADDomain;
					localParameters[2] = oRegVal.LocalADAdmin;
					localParameters[3] = oRegVal.LocalADAdminPwd;
					localParameters[4] = oRegVal.LocalSSL.ToString();
					localParameters[5] = oRegVal.UserLinkingAttribute;
					localParameters[6] = oRegVal.GroupLinkingAttribute;
					localParameters[7] = oRegVal.ContactLinkingAttribute;

					string[] cloudParameters = new string[5];
					// The cloud side takes column 1 of the clicked row, the target root, as its
					// first value.
					cloudParameters[0] = ListCloudAD.Items[selectedItem].SubItems[1].Text;
					cloudParameters[1] = oRegVal.CloudADDomain;
					cloudParameters[2] = oRegVal.CloudADAdmin;
					cloudParameters[3] = oRegVal.CloudADAdminPwd;
					cloudParameters[4] = oRegVal.CloudSSL.ToString();

					AttributeSettings = new Form5(	localParameters,
						cloudParameters,
						oRegVal.UniversalGroupDN,
						false,
						"",
						"",
						oRegVal.InstallationPath,
						sessionId,
						sessionName,
						oRegVal.PushType == Constants.pushTypeFirst || oRegVal.PushType == Constants.pushTypeSecond,
						oRegVal.PushURL,
						oRegVal.SecurityKey,
						currentInstance,
						oRegVal.ConnectorType
					);
					AttributeSettings.MaximizeBox = false;
					AttributeSettings.StartPosition = FormStartPosition.CenterParent;
					// The dialog result is not checked and the list is not redrawn afterwards.
					AttributeSettings.ShowDialog();
					break;
				default:
					break;
			}
		}

		private void ListLocalAD_Click(object sender, EventArgs e)
        {
			SQLite dataStorage;

			if (ListLocalAD.SelectedItems.Count <= 0)
				return;

			// Identify clicked item
			System.Drawing.Point clickLocation	= ListLocalAD.PointToClient(Cursor.Position);
			ListViewHitTestInfo testInfo		= ListLocalAD.HitTest(clickLocation);
			if (testInfo.Item == null)	// a click beside the rows
				return;
			int selectedItem	= testInfo.Item.Index;	// Get selected listview item
			int selectedColumn	= testInfo.Item.SubItems.IndexOf(testInfo.SubItem);	// Get clicked column
			ListViewItem selectedEntry = ListLocalAD.SelectedItems[0];

			// If delete column, delete clicked item
			if (selectedColumn == 4)
			{
				if (MessageBox.Show(this, "This will delete the associated context!", "Confirm Delete",
							MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No)
					return;

				// Example: keys "1", "2" and "3" with row "2" clicked. At i=0 root 1 goes to slot
				// 0, at i=1 the deletion is logged and skipped, and at i=2 root 3 goes to slot 1,
				// giving two roots.
				string[] newBaseDNs = new string[localListItems.Count - 1];

				for (int i = 0, j = 0; i < localListItems.Count; i++)
				{
					// Row text is the 1-based key, so it matches when it equals i+1.
					if (int.Parse(selectedEntry.Text) == i + 1)
					{
						dataStorage = new SQLite(oRegVal.InstallationPath, oRegVal.PushURL, oRegVal.SecurityKey, currentInstance, true);
						dataStorage.LogAction(sessionId, sessionName,
							string.Format(Constants.dfContextDelete, localListItems[(i + 1).ToString()]),
							oRegVal.PushType == Constants.pushTypeFirst || oRegVal.PushType == Constants.pushTypeSecond);
						dataStorage.Close();
						dataStorage = null;
						continue;
					}
					newBaseDNs[j++] = localListItems[(i + 1).ToString()];
				}
				// The shortened root array replaces the stored roots before the source list is
				// rebuilt from them.
				oRegVal.LocalADRoot = newBaseDNs;

				// Reload the source list
				ListLocalAD.Items.Clear();
				localListItems.Clear();
				// If loading fails, both the list view and localListItems stay empty and nothing
				// is redrawn.
				if (!LoadLocalList())
					return;
				DisplayLocalList();

				return;
			}
		}

		private void LocalADRootBrowse_Click(object sender, EventArgs e)
		{
			Form2 SelectOU;			// Container selection
			SQLite dataStorage;		// Journaling class

			Cursor.Current = Cursors.WaitCursor;
			// Connection values must pass VerifyFormValues0 and are saved before the browse form
			// uses them.
			if (!VerifyFormValues0())		// Check connection parameters
			{
				Cursor.Current = Cursors.Default;
				return;
			}
			SaveRegistry0();

			// Start browse form
			SelectOU = new Form2(new string[] { oRegVal.LocalADDomain, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd }, oRegVal.LocalSSL);
			SelectOU.MaximizeBox = false;
			SelectOU.StartPosition = FormStartPosition.CenterParent;
			// Form2 reports connection errors through err and errMsg before it is shown, so the
			// dialog is never opened on failure.
			if (SelectOU.err)
			{
				DisplayError(SelectOU.errMsg);
				Cursor.Current = Cursors.Default;
				return;
			}
			Cursor.Current = Cursors.Default;
			if (SelectOU.ShowDialog() != DialogResult.OK)
			{
				Cursor.Current = Cursors.Default;
				return;
			}

			// Skip duplicates and empty selections
			if (localListItems.ContainsValue(SelectOU.rootPath) || SelectOU.rootPath == "")
			{
				dataStorage = new SQLite(oRegVal.InstallationPath, oRegVal.PushURL, oRegVal.SecurityKey, currentInstance, true);
				dataStorage.LogAction(sessionId, sessionName, string.Format(Constants.dfContextSkip, SelectOU.rootPath),
					oRegVal.PushType == Constants.pushTypeFirst || oRegVal.PushType == Constants.pushTypeSecond);
				dataStorage.Close();
				dataStorage = null;
				Cursor.Current = Cursors.Default;
				return;
			}

			// Create local AD source context (admin side)
			localListItems.Add((localListItems.Count + 1).ToString(), SelectOU.rootPath);
			dataStorage = new SQLite(oRegVal.InstallationPath, oRegVal.PushURL, oRegVal.SecurityKey, currentInstance, true);
			dataStorage.LogAction(sessionId, sessionName, string.Format(Constants.dfContextAdd, SelectOU.rootPath),
				oRegVal.PushType == Constants.pushTypeFirst || oRegVal.PushType == Constants.pushTypeSecond);
			dataStorage.Close();
			dataStorage = null;

			// Refresh admin side listview
			ListLocalAD.Items.Clear();
			DisplayLocalList();
			Cursor.Current = Cursors.Default;
			return;
		}
		private void btnActivate_Click(object sender, EventArgs e)
        {
			StringBuilder Description;  // Will store key description
			bool result = false;
			string Key = string.Empty;
			bool refreshFlag = false;	// True for refresh, false for activation

			Cursor.Current = Cursors.WaitCursor;
			Description = new StringBuilder(256);

			// The captions are compared in upper case, so differences in letter case do not
			// matter.
			if (btnActivate.Text.ToUpper() == "Upgrade REgistration".ToUpper())	// the caption LicensingLimitations gives an activated licence
			{
				// RefreshKey fills Description with the message shown on both success and failure.
				refreshFlag = RefreshKey(ref Description);
				if (refreshFlag)
				{
					LicensingLimitations();
					DisplaySuccess(Description.ToString());
				}
				else
					DisplayError(Description.ToString());

				Cursor.Current = Cursors.Default;
				return;
			}

			Key = textBox3.Text;
			// An empty key is rejected before ActivateKey is called.
			if (Key == "")
			{
				MessageBox.Show("Please enter an activation key.", "Confirm Delete", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			result = ActivateKey(Key, ref Description);

			if (result)
			{
				// Licensing limits are reapplied only after a successful activation, before the
				// success message is shown.
				LicensingLimitations();
				DisplaySuccess(Description.ToString());
			}
			else
				DisplayError(Description.ToString());

			Cursor.Current = Cursors.Default;
			return;
		}
	}
}
