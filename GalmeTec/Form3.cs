// Form3: a one-line dialog with two jobs.
// - New configuration (bNewInstance): asks for the name of a new instance; OK returns it in rootPath.
// - Target settings of one local root: edits its cloud target (rootPath) and default UPN suffix (defaultSuffix);
//   for the web-service connector (iConnectorType != 0) the suffixes offered are those the service reports.
using System;
using System.Windows.Forms;
using ObbeLix;

namespace GalmeTec
{
    public partial class Form3 : Form
    {
        public string rootPath = "";
        public string defaultSuffix = "";
        private bool bNewInstance;

        #region Constructor
        public Form3(string szText, string szCaption, string szSuffix, bool bNew, string szCloudDomain, int iConnectorType, string szCloudAdmin)
        {
            InitializeComponent();
            bNewInstance = bNew;
            Text = szCaption;
            defaultSuffix = szSuffix ?? "";
            if (bNewInstance)
            {
                // the prompt is the text; the suffix row is not used
                lblPrompt.Text = szText;
                lblSuffix.Visible = false;
                cbSuffix.Visible = false;
                btnOK.Top = btnCancel.Top = cbSuffix.Top;
                ClientSize = new System.Drawing.Size(ClientSize.Width, btnOK.Bottom + 12);
            }
            else
            {
                tbRootPath.Text = szText ?? "";
                if (iConnectorType != Connector.Office365 && !string.IsNullOrEmpty(szCloudDomain))
                {
                    LoadSuffixes(szCloudDomain, szCloudAdmin);
                }
                cbSuffix.Text = defaultSuffix;
            }
            tbRootPath_TextChanged(null, null);
        }
        #endregion

        #region Suffixes
        // The default domain suffixes of the cloud directory web service (GET HCAdAdmin/DomainSuffix)
        private void LoadSuffixes(string szCloudDomain, string szCloudAdmin)
        {
            try
            {
                ObbeLix.CloudDirectory oDirectory = new ServiceClient(szCloudDomain, "", szCloudAdmin).GetDomainSuffix();
                if (oDirectory != null && oDirectory.DefaultSuffix != null)
                {
                    foreach (string szSuffix in oDirectory.DefaultSuffix)
                    {
                        if (!string.IsNullOrEmpty(szSuffix) && !cbSuffix.Items.Contains(szSuffix))
                        {
                            cbSuffix.Items.Add(szSuffix);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // service not reachable: the suffix is typed in
            }
        }
        #endregion

        #region Event Handling
        // OK only for a usable value: an instance name becomes a registry key and a folder name
        private void tbRootPath_TextChanged(object sender, EventArgs e)
        {
            string szValue = tbRootPath.Text.Trim();
            btnOK.Enabled = szValue != "" && (!bNewInstance || szValue.IndexOfAny(new char[] { '\\', '/' }) < 0);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            rootPath = tbRootPath.Text.Trim();
            if (!bNewInstance)
            {
                defaultSuffix = cbSuffix.Text.Trim();
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
        #endregion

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
