/*
 * Fills the settings form from the per-instance configuration object oRegVal through its Get*
 * readers, then shows the state of the HCdirSync Windows service. LoadForm first adapts the layout
 * to single or multiple instances and enables the linking-attribute fields only for the instance
 * named "default". It then either shows placeholders and an error when oRegVal is null, or copies
 * each setting into its control. Both paths call LoadService, which reads the service status and
 * registry start type, sets the start, stop and trigger buttons, and maps iSyncInterval and
 * iMemoryLog onto their combo boxes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.ServiceProcess;
using System.DirectoryServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Policy;
using Timer = System.Timers.Timer;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using ComboBox = System.Windows.Forms.ComboBox;


namespace GalmeTec
{
	public partial class Form1 : Form
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		void LoadService()
		{
			Microsoft.Win32.RegistryKey ServiceKey;
			Microsoft.Win32.RegistryKey ServiceParms;
			String ServiceStarterType;

			try
			{
				ServiceController MySrv = new ServiceController("HCdirSync");

				// All three buttons start disabled, so only Running or Stopped enables any of
				// them. Pending or unknown states, or an exception from the controller, leave
				// every button off.
				ServiceStart.Enabled = false;
				ServiceStop.Enabled = false;
				ServiceTrigger.Enabled = false;

				SrvName.Text = MySrv.DisplayName;

				if (MySrv.Status == ServiceControllerStatus.Running)
				{
					ServiceStatus.Text = "Running";
					ServiceStart.Enabled = false;
					ServiceStop.Enabled = true;
					ServiceTrigger.Enabled = true;
				}
				else if (MySrv.Status == ServiceControllerStatus.Stopped)
				{
					ServiceStatus.Text = "Stopped";
					ServiceStart.Enabled = true;
					ServiceStop.Enabled = false;
					ServiceTrigger.Enabled = false;
				}
				else if (MySrv.Status == ServiceControllerStatus.StopPending)
				{
					ServiceStatus.Text = "Stop pending";
				}
				else if (MySrv.Status == ServiceControllerStatus.StartPending)
				{
					ServiceStatus.Text = "Start pending";
				}
				else
				{
					ServiceStatus.Text = "Unknown";
				}

				ServiceKey = Microsoft.Win32.Registry.LocalMachine;
				// OpenSubKey returns null when the service key is missing, so the GetValue call
				// below throws and control goes to the catch.
				ServiceParms = ServiceKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\HCdirSync");

				ServiceStarterType = Convert.ToString(ServiceParms.GetValue("Start"));

				ServiceParms.Close();
				ServiceKey.Close();

				// The registry Start value maps 2 (automatic) to index 0, 3 (manual) to 1 and 4
				// (disabled) to 2. Any other value also selects 0, and iServiceStartupIndex keeps
				// the index that was chosen.
				if (ServiceStarterType == "2")
				{
					StartupType.SelectedIndex = iServiceStartupIndex = 0;
				}
				else if (ServiceStarterType == "3")
				{
					StartupType.SelectedIndex = iServiceStartupIndex = 1;
				}
				else if (ServiceStarterType == "4")
				{
					StartupType.SelectedIndex = iServiceStartupIndex = 2;
				}
				else
				{
					StartupType.SelectedIndex = iServiceStartupIndex = 0;
				}
			}
			catch (Exception ex)
			{
				// Any failure, such as a missing service or key, shows one message and skips the
				// rest of the block, so the startup combo keeps its previous selection. Execution
				// still continues to the interval mapping below.
				DisplayError("No Service");
			}

			// the sync interval and the memory log come from the configuration, with or without the service
			if (iSyncInterval == 120)
			{
				SyncInterval.SelectedIndex = iSyncIntervalIndex = 3;
			}
			else if (iSyncInterval == 360)
			{
				SyncInterval.SelectedIndex = iSyncIntervalIndex = 4;
			}
			else if (iSyncInterval == 720)
			{
				SyncInterval.SelectedIndex = iSyncIntervalIndex = 5;
			}
			else if (iSyncInterval == 30)
			{
				SyncInterval.SelectedIndex = iSyncIntervalIndex = 1;
			}
			else if (iSyncInterval == 60)
			{
				SyncInterval.SelectedIndex = iSyncIntervalIndex = 2;
			}
			else if (iSyncInterval == 5)
			{
				SyncInterval.SelectedIndex = iSyncIntervalIndex = 0;
			}
			else
			{
				SyncInterval.SelectedIndex = iSyncIntervalIndex = 0;
			}

			// Assigning an out-of-range SelectedIndex would throw, so a bad stored value leaves
			// the current selection unchanged.
			if (iMemoryLog >= 0 && iMemoryLog < memoryLog.Items.Count)
			{
				memoryLog.SelectedIndex = iMemoryLog;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void LoadForm()
		{
			int iEquals;
			int iComma;
			bool linkingEnabled;

			// With several instances the trigger button gets wider text; with one, the instance
			// selection controls are hidden.
			if (multipleInstances)
			{
				ServiceTrigger.Text = "Sync all instances";
				ServiceTrigger.Size = new Size(172, 24);
			}
			else
			{
				selectInstances.Visible = false;
				GlobalSyncAtt.Visible = false;
				pictureBox4.Visible = false;
				label27.Text = "Instance";
				label27.Visible = false;
				TotalSyncUsersEx.Visible = false;
				pictureBox5.Visible = false;
				pictureBox6.Visible = false;
			}

			// Both sides are lowercased, so "Default" or "DEFAULT" also enables linking.
			linkingEnabled = currentInstance.ToLower() == "default".ToLower();

			UserLinkingAttribute.Enabled = linkingEnabled;
			ContactLinkingAttribute.Enabled = linkingEnabled;
			GroupLinkingAttribute.Enabled = linkingEnabled;
			lblUserLinkingAttribute.Enabled = linkingEnabled;
			lblGroupLinkingAttribute.Enabled = linkingEnabled;
			lblContactLinkingAttribute.Enabled = linkingEnabled;

			// Without a configuration object the form still loads the service state before
			// reporting the missing entry.
			if (oRegVal == null)
			{
				PwdStoringAttribute.Text = "<none>";
				UserLinkingAttribute.Text = "<not linked>";
				GroupLinkingAttribute.Text = "<not linked>";
				ContactLinkingAttribute.Text = "<none>";
				LogType.SelectedIndex = 0;
				PushType.SelectedIndex = 0;
				FilterFiles.SelectedIndex = 0;
				LoadService();
				DisplayError("No registry entry for given instance, please verify your registry and try again.");
			}
			else
			{
				// The date is written only while the label holds the bare prefix, so repeated
				// loads don't append it twice. The label moves left 6 pixels per character minus
				// 5, so a 10-character date shifts it 55 pixels.
				if (GetReleaseDate(oRegVal).ToString() != "" && releaseDate.Text == "Release date: ")
				{
					releaseDate.Left = releaseDate.Left - GetReleaseDate(oRegVal).ToString().Length * 6 + 5;
					releaseDate.Text = "Release date: " + GetReleaseDate(oRegVal).ToString();
				}

				// int.Parse throws FormatException if a stored value is not numeric.
				LogType.SelectedIndex = int.Parse(GetLogType(oRegVal).ToString());
				PushType.SelectedIndex = int.Parse(GetPushType(oRegVal).ToString());
				FilterFiles.SelectedIndex = 0;
				LogFolder.Text = GetLogPath(oRegVal).ToString();
				PushURL.Text = GetPushUrl(oRegVal).ToString();
				SecurityKey.Text = GetSecurityKey(oRegVal).ToString();
				LocalAdmin.Text = GetLocalAdAdmin(oRegVal).ToString();
				LocalPassword.Text = GetLocalAdAdminPassword(oRegVal).ToString();
				LocalDomain.Text = GetLocalAdDomain(oRegVal).ToString();

				//Check Local SSL status
				switch (GetLocalSsl(oRegVal))
				{
					case 1:
						LocalSSLorTLS.SelectedIndex = 1;
						break;
					case 2:
						LocalSSLorTLS.SelectedIndex = 2;
						break;
					default:
						LocalSSLorTLS.SelectedIndex = 0;
						break;
				}

				ConnectorType.SelectedIndex = GetConnectorType(oRegVal);
				// Called after the index is set, so it sees the loaded connector type.
				ChangeConnectorType();

				CloudAdmin.Text = GetCloudAdAdmin(oRegVal).ToString();
				CloudDomain.Text = GetCloudAdDomain(oRegVal).ToString();
				CloudPassword.Text = GetCloudAdAdminPassword(oRegVal).ToString();

				switch (GetCloudSsl(oRegVal))
				{
					case 1:
						CloudSSLorTLS.SelectedIndex = 1;
						break;
					case 2:
						CloudSSLorTLS.SelectedIndex = 2;
						break;
					default:
						CloudSSLorTLS.SelectedIndex = 0;
						break;
				}

				// An empty attribute name is shown as a placeholder rather than a blank box.
				PwdStoringAttribute.Text = (GetPwdStoringAttribute(oRegVal).ToString() != string.Empty) ? GetPwdStoringAttribute(oRegVal).ToString() : "<none>";
				UserLinkingAttribute.Text = (GetUserLinkingAttribute(oRegVal).ToString() != string.Empty) ? GetUserLinkingAttribute(oRegVal).ToString() : "<not linked>";
				GroupLinkingAttribute.Text = (GetGroupLinkingAttribute(oRegVal).ToString() != string.Empty) ? GetGroupLinkingAttribute(oRegVal).ToString() : "<not linked>";
				ContactLinkingAttribute.Text = (GetContactLinkingAttribute(oRegVal).ToString() != string.Empty) ? GetContactLinkingAttribute(oRegVal).ToString() : "<none>";

				AttSyncEnabled.Checked = GetAttSyncEnabled(oRegVal);

				// The checkbox state decides whether the dependent attribute list can be edited.
				if (AttSyncEnabled.Checked)
				{
					SyncingAttributes.Enabled = true;
				}
				else
				{
					SyncingAttributes.Enabled = false;
				}

				ObjSyncCreateEnabled.Checked = GetObjSyncCreateEnabled(oRegVal);

				if (ObjSyncCreateEnabled.Checked)
				{
					ObjSyncCreateRegex.Enabled = true;
				}
				else
				{
					ObjSyncCreateRegex.Enabled = false;
				}

				ObjSyncDeleteEnabled.Checked = GetObjSyncDeleteEnabled(oRegVal);
				PasswordSyncEnabled.Checked = GetPasswordSyncEnabled(oRegVal);
				ObjSyncCreateRegex.Text = GetObjSyncCreateRegex(oRegVal).ToString();

				SyncGroup.Text = "";	// an instance without a sync group DN shows none
				if (GetUniversalGroupDn(oRegVal) != "")
				{
					SyncGroup.Text = GetUniversalGroupDn(oRegVal);

					// For "CN=Sync Users,OU=Groups", iEquals is 2 and iComma is 13, so
					// Substring(3, 10) gives "Sync Users". Without an '=' before a ',', the full
					// DN stays shown.
					iEquals = GetUniversalGroupDn(oRegVal).IndexOf('=');
					iComma = GetUniversalGroupDn(oRegVal).IndexOf(',');

					if (iEquals != -1 & iComma != -1 & iComma > iEquals)
					{
						SyncGroup.Text = GetUniversalGroupDn(oRegVal).Substring(iEquals + 1, iComma - iEquals - 1);
					}
				}

				GlobalSyncAtt.Checked = GetGlobalSyncAtt(oRegVal);

				LoadService();

				// The local list is displayed only when LoadLocalList reports success.
				if (LoadLocalList())
				{
					DisplayLocalList();
				}
			}

			logStartDate.Format = DateTimePickerFormat.Custom;
			logEndDate.Format = DateTimePickerFormat.Custom;
			logStartDate.CustomFormat = "dd/MM/yyyy";
			logEndDate.CustomFormat = "dd/MM/yyyy";
			// The rectangle sits 80 pixels right of the end-date picker's left edge and 180 pixels
			// below its bottom, sized 120 by 20.
			todayRect = new Rectangle(logEndDate.Left + 80, logEndDate.Bottom + 180, 120, 20);
		}
	}
}
