// The connector-dependent layout of the main window's cloud page, the checks before the cloud/attribute/notification
// pages are saved, and the read of an instance's configuration into a RegistryNode (the inverse of CreateNewInstance).
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GalmeTec
{
    public partial class Form1 : Form
    {
        #region Cloud page

        // Connector 0 is a cloud directory reached over LDAP (domain, administrator, password, secure connection);
        // any other connector is the cloud directory web service (its base URL and its API key).
        private void ChangeConnectorType()
        {
            bool bLdap = ConnectorType.SelectedIndex <= 0;

            label7.Text = bLdap ? "Cloud domain:" : "Service URL:";
            label9.Text = bLdap ? "Administrator:" : "API key:";
            label10.Visible = bLdap;
            CloudPassword.Visible = bLdap;
            label26.Visible = bLdap;
            CloudSSLorTLS.Visible = bLdap;
        }

        private void ConnectorType_SelectedIndexChanged(object sender, EventArgs e)
        {
            ChangeConnectorType();
        }

        #endregion

        #region Checks before saving

        // cloud directory over LDAP
        private bool VerifyFormValues1()
        {
            if (CloudDomain.Text.Trim() == "")
            {
                FocusObject(cloudAD, CloudDomain);
                DisplayError("Please enter the cloud directory domain name.");
                return false;
            }
            if (CloudAdmin.Text.Trim() == "")
            {
                FocusObject(cloudAD, CloudAdmin);
                DisplayError("Please enter the administrator account of the cloud directory.");
                return false;
            }
            if (CloudPassword.Text == "")
            {
                FocusObject(cloudAD, CloudPassword);
                DisplayError("Please enter the password of the cloud administrator.");
                return false;
            }
            if (!ValidateRootAD(CloudAdmin.Text.Trim(), CloudPassword.Text, CloudDomain.Text.Trim(), CloudSSLorTLS.SelectedIndex))
            {
                FocusObject(cloudAD, CloudDomain);
                DisplayError("The cloud directory could not be reached with these credentials.");
                return false;
            }
            return true;
        }

        // cloud directory web service
        private bool VerifyFormValues1Ex()
        {
            if (!Uri.IsWellFormedUriString(CloudDomain.Text.Trim(), UriKind.Absolute))
            {
                FocusObject(cloudAD, CloudDomain);
                DisplayError("Please enter the URL of the cloud directory web service.");
                return false;
            }
            if (CloudAdmin.Text.Trim() == "")
            {
                FocusObject(cloudAD, CloudAdmin);
                DisplayError("Please enter the API key of the cloud directory web service.");
                return false;
            }
            if (!ValidateWebServiceEx())
            {
                FocusObject(cloudAD, CloudDomain);
                DisplayError("The cloud directory web service could not be reached with this URL and key.");
                return false;
            }
            return true;
        }

        // linking and password-storing attributes
        private bool VerifyFormValues2()
        {
            TextBox[] aBoxes = new TextBox[] { PwdStoringAttribute, UserLinkingAttribute, GroupLinkingAttribute, ContactLinkingAttribute };

            foreach (TextBox oBox in aBoxes)
            {
                // LoadForm shows an empty attribute as a placeholder: it is no attribute name
                if (oBox.Text == "<none>" || oBox.Text == "<not linked>")
                {
                    oBox.Text = "";
                }
                if (oBox.Enabled && oBox.Text.Trim() == "")
                {
                    FocusObject(ADatt, oBox);
                    DisplayError("Please enter an attribute name.");
                    return false;
                }
            }
            return true;
        }

        // push notifications: a URL and a key unless they are off
        private bool VerifyFormValues3()
        {
            if (PushType.SelectedIndex <= 0)
            {
                return true;
            }
            if (!Uri.IsWellFormedUriString(PushURL.Text.Trim(), UriKind.Absolute))
            {
                FocusObject(logging, PushURL);
                DisplayError("Please enter the URL that receives the notifications.");
                return false;
            }
            if (SecurityKey.Text.Trim() == "")
            {
                FocusObject(logging, SecurityKey);
                DisplayError("Please enter the security key of the notifications.");
                return false;
            }
            return true;
        }

        #endregion

        #region Instance template

        // The stored configuration of an instance (passwords stay encrypted), the template of a new instance.
        private RegistryNode LoadInstance(string szInstance)
        {
            RegistryNode oNode = new RegistryNode();
            RegistryKey oBaseKey = Registry.LocalMachine;
            RegistryKey oKey;

            oKey = oBaseKey.OpenSubKey(Constants.REG_KEY_BASE);
            if (oKey != null)
            {
                oNode.PasswordSyncAttribute = Convert.ToString(oKey.GetValue("PasswordSyncAttribute", ""));
                oKey.Close();
            }

            oKey = oBaseKey.OpenSubKey(Constants.REG_KEY_BASE + @"\" + szInstance);
            if (oKey == null)
            {
                return oNode;
            }

            oNode.LocalDomain = Convert.ToString(oKey.GetValue("LocalDomain", ""));
            oNode.LocalADRoot = oKey.GetValue("LocalADRoot") as string[];
            oNode.LocalAdmin = Convert.ToString(oKey.GetValue("LocalAdmin", ""));
            oNode.LocalPassword = Convert.ToString(oKey.GetValue("LocalPassword", ""));
            oNode.LocalSSL = Convert.ToInt32(oKey.GetValue("LocalSSL", 0));
            oNode.UniversalGroupDN = Convert.ToString(oKey.GetValue("UniversalGroupDN", ""));
            oNode.UserLinkingAttribute = Convert.ToString(oKey.GetValue("UserLinkingAttribute", ""));
            oNode.GroupLinkingAttribute = Convert.ToString(oKey.GetValue("GroupLinkingAttribute", ""));
            oNode.ContactLinkingAttribute = Convert.ToString(oKey.GetValue("ContactLinkingAttribute", ""));
            oNode.CloudDomain = Convert.ToString(oKey.GetValue("CloudDomain", ""));
            oNode.CloudAdmin = Convert.ToString(oKey.GetValue("CloudAdmin", ""));
            oNode.CloudPassword = Convert.ToString(oKey.GetValue("CloudPassword", ""));
            oNode.CloudSSL = Convert.ToInt32(oKey.GetValue("CloudSSL", 0));
            oNode.AttSyncEnabled = Convert.ToInt32(oKey.GetValue("AttSyncEnabled", 1)) != 0;
            oNode.AttSyncDate = Convert.ToString(oKey.GetValue("AttSyncDate", ""));
            oNode.PasswordSyncEnabled = Convert.ToInt32(oKey.GetValue("PasswordSyncEnabled", 1)) != 0;
            oNode.ObjSyncCreateEnabled = Convert.ToInt32(oKey.GetValue("ObjSyncCreateEnabled", 1)) != 0;
            oNode.ObjSyncDeleteEnabled = Convert.ToInt32(oKey.GetValue("ObjSyncDeleteEnabled", 0)) != 0;
            oNode.ObjSyncCreateRegex = Convert.ToString(oKey.GetValue("ObjSyncCreateRegex", ""));
            oNode.TriggerADSync = Convert.ToInt32(oKey.GetValue("TriggerADSync", 0)) != 0;
            oNode.TriggerPasswordSync = Convert.ToInt32(oKey.GetValue("TriggerPasswordSync", 0)) != 0;
            oNode.SyncInterval = Convert.ToInt32(oKey.GetValue("SyncInterval", 5));
            oNode.LogFolder = Convert.ToString(oKey.GetValue("LogFolder", ""));
            oNode.LogType = Constants.GetLogType(Convert.ToInt32(oKey.GetValue("LogType", 0)));
            oNode.PushType = Convert.ToInt32(oKey.GetValue("PushType", 0));
            oNode.PushURL = Convert.ToString(oKey.GetValue("PushURL", ""));
            oNode.SecurityKey = Convert.ToString(oKey.GetValue("SecurityKey", ""));

            foreach (string szRoot in oKey.GetSubKeyNames())
            {
                RegistryKey oRootKey = oKey.OpenSubKey(szRoot);
                RegistrySubNodes oSub = new RegistrySubNodes();

                oSub.Name = szRoot;
                oSub.CloudADRoot = Convert.ToString(oRootKey.GetValue(Constants.cadOU, ""));
                oSub.CloudOUContacts = Convert.ToString(oRootKey.GetValue(Constants.cadOUc, ""));
                oSub.CloudOUGroups = Convert.ToString(oRootKey.GetValue(Constants.cadOUg, ""));
                oSub.CloudOUUsers = Convert.ToString(oRootKey.GetValue(Constants.cadOUu, ""));
                oSub.DefaultSuffix = Convert.ToString(oRootKey.GetValue(Constants.defaultsuffix, ""));
                oNode.CloudADRoot.Add(oSub);
                oRootKey.Close();
            }

            oKey.Close();
            return oNode;
        }

        #endregion
    }
}
