/*
 * Loads the current instance's settings from the local machine registry into the shared oRegVal
 * object and supplies the feedback tooltip and connection checks used by the form's pages.
 * LoadConfigurations reads a base key first, then a per-instance key whose name is built from that
 * base and currentInstance. Several missing values are written back to that key with a default.
 * DisplayError and DisplaySuccess share one tooltip anchored on the Success control and restyle it
 * on every call; toolTip1_Draw paints it. The checks build ObbeLix or ObviNex clients from the
 * typed values, and VerifyFormValues0 stores the local roots in oRegVal before testing each one.
 */
using System;
using System.Windows.Forms;

namespace GalmeTec
{
    public partial class Form1 : Form
    {
        bool LoadConfigurations()
        {
            // Declared outside the try so the finally block can close whichever key is open when
            // an exception leaves the method.
            Microsoft.Win32.RegistryKey oSubReg = null;
            try
            {
                // A settings object that already exists is reused and overwritten field by field.
                // The catch block below resets it to null when loading fails.
                if (oRegVal == null)
                {
                    oRegVal = new ObviNex.RegistryValues();
                }

                Microsoft.Win32.RegistryKey oBaseReg = Microsoft.Win32.Registry.LocalMachine;
                // Opened read-only. If the key is absent, the GetValue call below throws on the
                // null key and the method returns false.
                oSubReg = oBaseReg.OpenSubKey((string)ResolveObject(644));

                // Unguarded reads fail the whole load when a value is missing, because GetValue
                // returns null and ToString then throws. Only the values wrapped in their own try
                // blocks are filled with defaults.
                SetReleaseDate(oRegVal, oSubReg.GetValue((string)ResolveObject(742)).ToString());
                SetInstallationPath(oRegVal, oSubReg.GetValue((string)ResolveObject(768)).ToString());
                SetPwdStoringAttribute(oRegVal, oSubReg.GetValue((string)ResolveObject(794), ResolveObject(488)).ToString());
                // Convert turns a missing (null) value into false here and into 0 for iMemoryLog,
                // so these two reads never fail on absence.
                multipleInstances = Convert.ToBoolean(oSubReg.GetValue((string)ResolveObject(840)));
                iMemoryLog = Convert.ToInt32(oSubReg.GetValue((string)ResolveObject(878)));
                oSubReg.Close();

                // The per-instance key is formatted from the base key name and currentInstance.
                // The same formatted path is reopened with write access in each fallback below.
                oSubReg = oBaseReg.OpenSubKey(string.Format((string)ResolveObject(900), ResolveObject(644), currentInstance));
                SetLogPath(oRegVal, oSubReg.GetValue((string)ResolveObject(918)).ToString());
                SetLogType(oRegVal, oSubReg.GetValue((string)ResolveObject(940)).ToString());
                try
                {
                    SetPushType(oRegVal, oSubReg.GetValue((string)ResolveObject(958)).ToString());
                }
                catch
                {
                    // A missing push type is repaired in the registry, not only in memory, so the
                    // next load finds a value. This needs write access to the local machine key,
                    // and a failure here falls through to the outer catch.
                    Microsoft.Win32.RegistryKey oWritableReg = oBaseReg.OpenSubKey(string.Format((string)ResolveObject(900), ResolveObject(644), currentInstance), true);
                    oWritableReg.SetValue((string)ResolveObject(958), 0);
                    oWritableReg.Close();
                    SetPushType(oRegVal, ResolveObject(978));
                }

                try
                {
                    SetPushUrl(oRegVal, oSubReg.GetValue((string)ResolveObject(984)).ToString());
                }
                catch
                {
                    Microsoft.Win32.RegistryKey oWritableReg = oBaseReg.OpenSubKey(string.Format((string)ResolveObject(900), ResolveObject(644), currentInstance), true);
                    oWritableReg.SetValue((string)ResolveObject(984), "");
                    oWritableReg.Close();
                    SetPushUrl(oRegVal, "");
                }

                try
                {
                    SetSecurityKey(oRegVal, oSubReg.GetValue((string)ResolveObject(1002)).ToString());
                }
                catch
                {
                    Microsoft.Win32.RegistryKey oWritableReg = oBaseReg.OpenSubKey(string.Format((string)ResolveObject(900), ResolveObject(644), currentInstance), true);
                    oWritableReg.SetValue((string)ResolveObject(1002), "");
                    oWritableReg.Close();
                    SetSecurityKey(oRegVal, "");
                }

                SetLocalAdDomain(oRegVal, oSubReg.GetValue((string)ResolveObject(1028)).ToString());
                // The value is cast directly to string[], so it must be stored as a multi-string
                // value. A missing value passes null on to SetLocalAdRoots.
                SetLocalAdRoots(oRegVal, (string[])oSubReg.GetValue((string)ResolveObject(1054)));
                SetLocalAdAdmin(oRegVal, oSubReg.GetValue((string)ResolveObject(1080)).ToString());
                // Both stored passwords go through DecryptValue before reaching oRegVal, so
                // oRegVal holds them in plain form.
                SetLocalAdAdminPassword(oRegVal, DecryptValue(oSubReg.GetValue((string)ResolveObject(1104)).ToString()));
                SetUniversalGroupDn(oRegVal, ConvertToText(oSubReg.GetValue((string)ResolveObject(1134))));
                try
                {
                    // A missing value converts to 0. A non-numeric value throws and also ends up
                    // as 0 through the catch.
                    SetLocalSsl(oRegVal, Convert.ToInt32(oSubReg.GetValue((string)ResolveObject(1170))));
                }
                catch
                {
                    SetLocalSsl(oRegVal, 0);
                }
                SetUserLinkingAttribute(oRegVal, oSubReg.GetValue((string)ResolveObject(1190)).ToString());
                SetGroupLinkingAttribute(oRegVal, oSubReg.GetValue((string)ResolveObject(1234)).ToString());
                SetContactLinkingAttribute(oRegVal, oSubReg.GetValue((string)ResolveObject(1280)).ToString());
                try
                {
                    // A null check runs first so that an absent connector type maps to 0 without
                    // going through the catch.
                    SetConnectorType(oRegVal, oSubReg.GetValue((string)ResolveObject(1330)) == null ? 0 : Convert.ToInt32(oSubReg.GetValue((string)ResolveObject(1330))));
                }
                catch
                {
                    SetConnectorType(oRegVal, 0);
                }
                SetCloudAdDomain(oRegVal, oSubReg.GetValue((string)ResolveObject(1360)).ToString());
                SetCloudAdAdmin(oRegVal, oSubReg.GetValue((string)ResolveObject(1386)).ToString());
                SetCloudAdAdminPassword(oRegVal, DecryptValue(oSubReg.GetValue((string)ResolveObject(1410)).ToString()));
                // Unlike the local SSL read, this conversion has no fallback. A non-numeric value
                // fails the whole load.
                SetCloudSsl(oRegVal, Convert.ToInt32(oSubReg.GetValue((string)ResolveObject(1440))));
                // Absent values default to enabled for attribute sync, password sync and object
                // creation. Object deletion, on the next lines, defaults to disabled because it
                // uses != null with &&.
                SetAttSyncEnabled(oRegVal, (oSubReg.GetValue((string)ResolveObject(1460)) == null) || Convert.ToBoolean(oSubReg.GetValue((string)ResolveObject(1460))));
                SetPasswordSyncEnabled(oRegVal, (oSubReg.GetValue((string)ResolveObject(1492)) == null) || Convert.ToBoolean(oSubReg.GetValue((string)ResolveObject(1492))));
                SetObjSyncCreateEnabled(oRegVal, (oSubReg.GetValue((string)ResolveObject(1534)) == null) || Convert.ToBoolean(oSubReg.GetValue((string)ResolveObject(1534))));
                SetObjSyncDeleteEnabled(oRegVal, (oSubReg.GetValue((string)ResolveObject(1578)) != null) && Convert.ToBoolean(oSubReg.GetValue((string)ResolveObject(1578))));

                try
                {
                    SetObjSyncCreateRegex(oRegVal, oSubReg.GetValue((string)ResolveObject(1622)).ToString());
                }
                catch
                {
                    Microsoft.Win32.RegistryKey oWritableReg = oBaseReg.OpenSubKey(string.Format((string)ResolveObject(900), ResolveObject(644), currentInstance), true);
                    oWritableReg.SetValue((string)ResolveObject(1622), "");
                    oWritableReg.Close();
                    SetObjSyncCreateRegex(oRegVal, "");
                }
                try
                {
                    // Absence gives true through the null check. Only a value that cannot convert
                    // to a boolean reaches the catch, which stores 1 and sets true.
                    SetGlobalSyncAtt(oRegVal, (oSubReg.GetValue((string)ResolveObject(1662)) == null) || Convert.ToBoolean(oSubReg.GetValue((string)ResolveObject(1662))));
                }
                catch
                {
                    Microsoft.Win32.RegistryKey oWritableReg = oBaseReg.OpenSubKey(string.Format((string)ResolveObject(900), ResolveObject(644), currentInstance), true);
                    oWritableReg.SetValue((string)ResolveObject(1662), 1);
                    oWritableReg.Close();
                    SetGlobalSyncAtt(oRegVal, true);
                }

                iSyncInterval = Convert.ToInt32(oSubReg.GetValue((string)ResolveObject(1706)));
                oSubReg.Close();
                oBaseReg.Close();

                // Only these six intervals are accepted. For example, a stored 15 or a missing
                // value (converted to 0) becomes 5.
                if (iSyncInterval != 5 && iSyncInterval != 30 && iSyncInterval != 60 && iSyncInterval != 120 && iSyncInterval != 360 && iSyncInterval != 720)
                {
                    iSyncInterval = 5;
                }

                // Log types outside the three accepted values are reset in memory only; the
                // registry is left unchanged. Push type accepts one additional value.
                if ((string)GetLogType(oRegVal) != (string)ResolveObject(978) && (string)GetLogType(oRegVal) != (string)ResolveObject(1734) && (string)GetLogType(oRegVal) != (string)ResolveObject(310))
                {
                    SetLogType(oRegVal, ResolveObject(978));
                }

                if ((string)GetPushType(oRegVal) != (string)ResolveObject(978) && (string)GetPushType(oRegVal) != (string)ResolveObject(1734) && (string)GetPushType(oRegVal) != (string)ResolveObject(310) && (string)GetPushType(oRegVal) != (string)ResolveObject(316))
                {
                    SetPushType(oRegVal, ResolveObject(978));
                }

                return true;
            }
            catch (Exception)
            {
                // no configuration for this instance: LoadForm shows its placeholders
                oRegVal = null;
                return false;
            }
            finally
            {
                if (oSubReg != null) oSubReg.Close();
            }
        }

        /// <summary>
        /// Hides both status icons and any tooltip currently shown on Success, then shows msg in
        /// red for 5000 ms, offset 5 right and 10 up from Success. DisplaySuccess differs only in
        /// its colours.
        /// </summary>
        void DisplayError(string msg)
        {
            Success.Visible = false;
            Error.Visible = false;
            if (!IsTextEmpty(toolTip1.GetToolTip(Success)))
                toolTip1.Hide(Success);
            toolTip1.UseFading = true;
            toolTip1.UseAnimation = true;
            toolTip1.AutoPopDelay = 5000;
            toolTip1.InitialDelay = 500;
            toolTip1.ReshowDelay = 500;
            toolTip1.BackColor = GetRedColor();
            toolTip1.ForeColor = GetSnowColor();
            toolTip1.IsBalloon = false;
            toolTip1.Show(msg.ToString(), Success, 5, -10, 5000);
        }

        void DisplaySuccess(string msg)
        {
            Error.Visible = false;
            Success.Visible = false;
            if (!IsTextEmpty(toolTip1.GetToolTip(Success)))
                toolTip1.Hide(Success);
            toolTip1.UseFading = true;
            toolTip1.UseAnimation = true;
            toolTip1.AutoPopDelay = 5000;
            toolTip1.InitialDelay = 500;
            toolTip1.ReshowDelay = 500;
            toolTip1.BackColor = GetGreenColor();
            toolTip1.ForeColor = GetWhiteColor();
            toolTip1.IsBalloon = false;
            toolTip1.Show(msg.ToString(), Success, 5, -10, 5000);
        }

        /// <summary>
        /// Called only when the tooltip is owner-drawn. It uses the standard background, border and
        /// text, which take the colours set just before Show.
        /// </summary>
        private void toolTip1_Draw(object sender, DrawToolTipEventArgs e)
        {
            e.DrawBackground();
            e.DrawBorder();
            e.DrawText();
        }

        void FocusObject(TabPage selectTab, TextBox selectControl)
        {
            // The tab is selected first, because a control on a page that is not showing cannot
            // take focus.
            tabControl1.SelectTab(selectTab);
            selectControl.Focus();
        }

        bool ValidateWebServiceEx()
        {
            ObbeLix.StatusModel StatusData;

            try
            {
                // The client is built from the cloud domain and admin text, with an empty string
                // as its second argument. Any exception from construction or the status call
                // counts as a failed check.
                ObbeLix.ServiceClient ws = new ObbeLix.ServiceClient(this.CloudDomain.Text.ToString(), "", this.CloudAdmin.Text.ToString());
                StatusData = (ObbeLix.StatusModel)CheckWebServiceStatus(ws);
                return IsStatusSuccessful(StatusData);
            }
            catch
            {
                return false;
            }
        }

        bool ValidateRootADEx(string RootDir)
        {
            ObbeLix.StatusModel StatusData;
            try
            {
                // Runs the same web service status check as ValidateWebServiceEx.
                ObbeLix.ServiceClient ws = new ObbeLix.ServiceClient(this.CloudDomain.Text.ToString(), "", this.CloudAdmin.Text.ToString());
                StatusData = (ObbeLix.StatusModel)CheckWebServiceStatus(ws);
                return IsStatusSuccessful(StatusData);
            }
            catch
            {
                return false;
            }
        }
        bool ValidateRootAD(string Admin, string Password, string Domain, string ADRoot, int iSSL)
        {
            // A new ADOperations bound to currentInstance is created for every check. This
            // overload tests one specific root under the domain, while the overload below checks
            // the domain connection without a root.
            ObviNex.ADOperations ado = new ObviNex.ADOperations(currentInstance);
            return CheckAdRootExists(ado, Admin, Password, Domain, ADRoot, iSSL);
        }
        bool ValidateRootAD(string Admin, string Password, string Domain, int iSSL)
        {
            ObviNex.ADOperations ado = new ObviNex.ADOperations(currentInstance);
            return CheckAdRootExistsBasic(ado, Admin, Password, Domain, iSSL);
        }

        // Test connection on the cloud page: the cloud directory over LDAP, or the web service (its URL and key)
        private void checkConn_Click(object sender, EventArgs e)
        {
            bool bConnected;

            // The wait cursor covers the synchronous check, which blocks the UI thread until it
            // returns.
            Cursor.Current = Cursors.WaitCursor;
            // Index 0 and no selection (-1) both use the direct directory check. Any other
            // connector type uses the web service status.
            if (ConnectorType.SelectedIndex <= 0)
            {
                bConnected = ValidateRootAD(CloudAdmin.Text.ToString(), CloudPassword.Text.ToString(), CloudDomain.Text.ToString(), CloudSSLorTLS.SelectedIndex);
            }
            else
            {
                bConnected = ValidateWebServiceEx();
            }
            Cursor.Current = Cursors.Default;

            if (bConnected)
            {
                DisplaySuccess("The connection to the cloud directory succeeded.");
            }
            else
            {
                DisplayError("The cloud directory could not be reached with these settings.");
            }
        }

        bool VerifyFormValues0()
        {
            string[] localOU;
            Int32 i;
            bool valid;
            int x;
            string array_element;

            // Required fields are checked in order: domain, admin, password. The first empty one
            // gets focus on the localAD tab and its error. Whitespace-only text passes these
            // checks.
            if (LocalDomain.Text.ToString() == "")
            {
                FocusObject(localAD, LocalDomain);
                DisplayError((string)ResolveObject(1740));
                return false;
            }
            else if (LocalAdmin.Text.ToString() == "")
            {
                FocusObject(localAD, LocalAdmin);
                DisplayError((string)ResolveObject(1836));
                return false;
            }
            else if (LocalPassword.Text.ToString() == "")
            {
                FocusObject(localAD, LocalPassword);
                DisplayError((string)ResolveObject(1970));
                return false;
            }
            else
            {
                // With no local roots listed, the domain and credential checks alone make the form
                // valid.
                if (localListItems.Count > 0)
                {
                    localOU = new string[localListItems.Count];
                    for (i = 0; i < localListItems.Count; i++)
                    {
                        // Entries are looked up by the string keys "1" to "n", so array slot 0
                        // holds entry "1". The loop assumes the keys run without gaps.
                        localOU[i] = localListItems[(i + 1).ToString()];
                    }

                    // The roots are stored in oRegVal before validation, so they stay there even
                    // if validation fails.
                    SetLocalAdRoots(oRegVal, localOU);

                    valid = true;
                    // Every root is tested rather than stopping at the first failure, so each row
                    // of ListLocalAD gets its status in column 3. This assumes row x matches root
                    // x. When several roots fail, each failure calls DisplayError again and the
                    // last one is left showing.
                    for (x = 0; x < ((Array)GetLocalAdRoot(oRegVal)).Length; x++)
                    {
                        array_element = (string)((object[])GetLocalAdRoot(oRegVal))[x];
                        if (ValidateRootAD(LocalAdmin.Text.ToString(), LocalPassword.Text.ToString(), LocalDomain.Text.ToString(), array_element.ToString(), LocalSSLorTLS.SelectedIndex))
                        {
                            ListLocalAD.Items[x].SubItems[3].Text = (string)ResolveObject(2290);
                        }
                        else
                        {
                            DisplayError((string)ResolveObject(2082));
                            ListLocalAD.Items[x].SubItems[3].Text = (string)ResolveObject(2278);
                            valid = false;
                        }
                    }

                    // The method returns false if at least one root failed, after all rows have
                    // been marked.
                    if (!valid)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
