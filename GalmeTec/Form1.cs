using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.DirectoryServices;
using System.ServiceProcess;
using System.Threading;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Security.Principal;
using System.Text;

using System.Timers;

namespace GalmeTec
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        [DllImport("HCdirSyncOps.dll")]
        private static extern IntPtr Encrypt(string decString);

        [DllImport("HCdirSyncOps.dll")]
        private static extern IntPtr Decrypt(string encString);

        [DllImport("HCdirSyncOps.dll")]
        private static extern IntPtr ADSyncLimits(ref bool bIsDemo, ref bool bIsExpired, ref bool bIsActivated, ref bool bIsLicensed, ref int nRemaingDays, ref int nSyncLimits, ref bool bIsBlocked, ref bool bIsRental, ref bool bIsAnnual, StringBuilder ssupDate);

        [DllImport("HCdirSyncOps.dll")]
        private static extern bool ActivateSerial(string szKey, StringBuilder sbErrorMessage);

        [DllImport("HCdirSyncOps.dll")]
        private static extern bool SubmitSPLAReport(string reportParam, string szServiceType, StringBuilder sbErrorMessage);

        [DllImport("HCdirSyncOps.dll")]
        private static extern bool RefreshSerial(StringBuilder sbErrorMessage);

        //Cursor load
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SetCursor(IntPtr hCursor);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT FileOp);

        private ObviNex.RegistryValues oRegVal = new ObviNex.RegistryValues();

        private int iSyncInterval = 5;
        private int iMemoryLog;

        private int iServiceStartupIndex;
        private int iSyncIntervalIndex;

        private Thread[] localThread;
        private Thread[] localThreadEx;

        private int totalUsersSync;

        private System.Timers.Timer localTimer;
        private System.Timers.Timer localTimerEx;

        private static System.Threading.Mutex localMutex;
        private static bool configurationsLoaded;
        private bool bLoadingInstances;

        private int sessionId;
        private string sessionName = "";

        private Dictionary<string, string> localListItems = new Dictionary<string, string>();
        private Dictionary<string, string> cloudListItems = new Dictionary<string, string>();

        private string currentInstance = "";
        private bool multipleInstances;

        private Rectangle todayRect;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabPage localAD;
        private System.Windows.Forms.TabPage cloudAD;
        private System.Windows.Forms.TabPage ADatt;
        private System.Windows.Forms.TabPage logging;
        private System.Windows.Forms.TextBox LocalPassword;
        private System.Windows.Forms.TextBox LocalAdmin;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox LocalDomain;
        private System.Windows.Forms.TextBox CloudDomain;
        private System.Windows.Forms.TextBox CloudPassword;
        private System.Windows.Forms.TextBox CloudAdmin;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox UserLinkingAttribute;
        private System.Windows.Forms.TextBox PwdStoringAttribute;
        private System.Windows.Forms.Label lblUserLinkingAttribute;
        private System.Windows.Forms.Label lblPasswordStoringAttribute;
        private System.Windows.Forms.Button SaveSettings0;
        private System.Windows.Forms.ComboBox LogType;
        private System.Windows.Forms.TextBox LogFolder;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.Label Error;
        private System.Windows.Forms.Label Success;
        private System.Windows.Forms.Button LogFolderBrowse;
        private System.Windows.Forms.TabPage syncService;
        private System.Windows.Forms.TabPage about;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.ComboBox StartupType;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.Label ServiceStatus;
        private System.Windows.Forms.Button ServiceStop;
        private System.Windows.Forms.Button ServiceStart;
        private System.Windows.Forms.Label SrvName;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.ComboBox SyncInterval;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.TextBox SyncGroup;
        private System.Windows.Forms.Label label25;
        private System.Windows.Forms.ListView ListLocalAD;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.ColumnHeader columnHeader6;
        private System.Windows.Forms.Button LocalADRootBrowse;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ListView ListCloudAD;
        private System.Windows.Forms.ColumnHeader columnHeader12;
        private System.Windows.Forms.ColumnHeader columnHeader13;
        private System.Windows.Forms.ColumnHeader columnHeader14;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader7;
        private System.Windows.Forms.ColumnHeader columnHeader8;
        private System.Windows.Forms.ColumnHeader columnHeader9;
        private System.Windows.Forms.ColumnHeader columnHeader10;
        private System.Windows.Forms.Label label26;
        private System.Windows.Forms.TabPage licensing;
        private System.Windows.Forms.ListView ListLicensing;
        private System.Windows.Forms.ColumnHeader columnHeader17;
        private System.Windows.Forms.ColumnHeader columnHeader18;
        private System.Windows.Forms.ColumnHeader columnHeader19;
        private System.Windows.Forms.ColumnHeader columnHeader11;
        private System.Windows.Forms.ColumnHeader columnHeader15;
        private System.Windows.Forms.ColumnHeader columnHeader16;
        private System.Windows.Forms.Label TotalSyncUsers;
        private System.Windows.Forms.TextBox textBox3;
        private System.Windows.Forms.Label label28;
        private System.Windows.Forms.Label label29;
        private System.Windows.Forms.Label label30;
        private System.Windows.Forms.Label SerialLimits;
        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.ColumnHeader columnHeader20;
        private System.Windows.Forms.Button btnActivate;
        private System.Windows.Forms.Label lblLicStatus;
        private System.Windows.Forms.Label label31;
        private System.Windows.Forms.Label lblGroupLinkingAttribute;
        private System.Windows.Forms.TextBox ContactLinkingAttribute;
        private System.Windows.Forms.TextBox GroupLinkingAttribute;
        private System.Windows.Forms.Label lblContactLinkingAttribute;
        private System.Windows.Forms.Label label35;
        private System.Windows.Forms.Label label34;
        private System.Windows.Forms.Label label37;
        private System.Windows.Forms.Label label36;
        private System.Windows.Forms.CheckBox ObjSyncDeleteEnabled;
        private System.Windows.Forms.CheckBox ObjSyncCreateEnabled;
        private System.Windows.Forms.CheckBox PasswordSyncEnabled;
        private System.Windows.Forms.CheckBox AttSyncEnabled;
        private System.Windows.Forms.Button SyncingAttributes;
        private System.Windows.Forms.TabPage diagnose;
        private System.Windows.Forms.Label lblTestApp;
        private System.Windows.Forms.Label lblDN;
        private System.Windows.Forms.Button btnDiagnose;
        private System.Windows.Forms.TextBox tbDN;
        private System.Windows.Forms.Label lblLocalADRootPath;
        private System.Windows.Forms.ListView lvDiagnose;
        private System.Windows.Forms.ColumnHeader columnHeader21;
        private System.Windows.Forms.ColumnHeader columnHeader22;
        private System.Windows.Forms.ColumnHeader columnHeader23;
        private System.Windows.Forms.ColumnHeader columnHeader24;
        private System.Windows.Forms.ColumnHeader columnHeader25;
        private System.Windows.Forms.ColumnHeader columnHeader26;
        private System.Windows.Forms.Button btnSumbitSPLAReport;
        private System.Windows.Forms.Button btnDownloadSPLAReport;
        private System.Windows.Forms.SaveFileDialog saveFileDialogSPLA;
        private System.Windows.Forms.Button ServiceTrigger;
        private System.Windows.Forms.ListView ListLogs;
        private System.Windows.Forms.ColumnHeader columnHeader27;
        private System.Windows.Forms.ColumnHeader columnHeader28;
        private System.Windows.Forms.ColumnHeader columnHeader29;
        private System.Windows.Forms.ColumnHeader columnHeader30;
        private System.Windows.Forms.Label label38;
        private System.Windows.Forms.Label label39;
        private System.Windows.Forms.ColumnHeader columnHeader31;
        private System.Windows.Forms.Label label40;
        private System.Windows.Forms.ComboBox FilterFiles;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.TextBox ObjSyncCreateRegex;
        private System.Windows.Forms.ComboBox CloudSSLorTLS;
        private System.Windows.Forms.PictureBox pictureBox3;
        private System.Windows.Forms.ToolTip toolTip2;
        private System.Windows.Forms.TabPage auditing;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ListView AuditLogs;
        private System.Windows.Forms.ColumnHeader columnHeader32;
        private System.Windows.Forms.ColumnHeader columnHeader33;
        private System.Windows.Forms.ColumnHeader columnHeader34;
        private System.Windows.Forms.ColumnHeader columnHeader36;
        private System.Windows.Forms.DateTimePicker dateTimePicker1;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button SaveSettings1;
        private System.Windows.Forms.Button SaveSettings2;
        private System.Windows.Forms.Button SaveSettings3;
        private System.Windows.Forms.ComboBox PushType;
        private System.Windows.Forms.TextBox PushURL;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox SecurityKey;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label releaseDate;
        private System.Windows.Forms.ComboBox selectInstances;
        private System.Windows.Forms.PictureBox pictureBox4;
        private System.Windows.Forms.PictureBox pictureBox5;
        private System.Windows.Forms.ToolTip toolTip3;
        private System.Windows.Forms.ToolTip toolTip4;
        private System.Windows.Forms.Label TotalSyncUsersEx;
        private System.Windows.Forms.PictureBox pictureBox6;
        private System.Windows.Forms.ToolTip toolTip5;
        private System.Windows.Forms.Button checkConn;
        private System.Windows.Forms.CheckBox GlobalSyncAtt;
        private System.Windows.Forms.ComboBox ConnectorType;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.ListView logList;
        private System.Windows.Forms.ColumnHeader columnHeader37;
        private System.Windows.Forms.ColumnHeader columnHeader39;
        private System.Windows.Forms.ColumnHeader columnHeader40;
        private System.Windows.Forms.ColumnHeader columnHeader41;
        private System.Windows.Forms.Button logButton;
        private System.Windows.Forms.ColumnHeader columnHeader42;
        private System.Windows.Forms.ColumnHeader columnHeader44;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.DateTimePicker logEndDate;
        private System.Windows.Forms.DateTimePicker logStartDate;
        private System.Windows.Forms.ComboBox memoryLog;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Button btnCheck;
        private System.Windows.Forms.Label lblDiagnoseDescription;
        private System.Windows.Forms.TextBox tbMbxLocal;
        private System.Windows.Forms.ComboBox selectOU;
        private System.Windows.Forms.RichTextBox cmdOutput;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.Label label41;
        private System.Windows.Forms.ComboBox LocalSSLorTLS;
        private System.Windows.Forms.Label label42;
        private System.Windows.Forms.Label lblDivisionChangeMessage;
        private System.Windows.Forms.PictureBox pictureBox7;
        private System.Windows.Forms.ToolTip toolTip6;
        private System.Windows.Forms.LinkLabel linkLabel1;

        private static string EncStr(string decString)
        {
            return Marshal.PtrToStringAnsi(Encrypt(decString));
        }

        private static string DecStr(string encString)
        {
            return Marshal.PtrToStringAnsi(Decrypt(encString));
        }

        private static string GetADSyncLimits(ref bool bIsDemo, ref bool bIsExpired, ref bool bIsActivated, ref bool bIsLicensed, ref int nRemaingDays, ref int nSyncLimits, ref bool bIsBlocked, ref bool bIsRental, ref bool bIsAnnual, ref StringBuilder ssupDate)
        {
            return Marshal.PtrToStringAnsi(ADSyncLimits(ref bIsDemo, ref bIsExpired, ref bIsActivated, ref bIsLicensed, ref nRemaingDays, ref nSyncLimits, ref bIsBlocked, ref bIsRental, ref bIsAnnual, ssupDate));
        }

        private static bool ActivateKey(string szKey, ref StringBuilder sbErrorMessage)
        {
            return ActivateSerial(szKey, sbErrorMessage);
        }

        private static bool SubmitSPLAReport(string szReportParam, string szServiceType, ref StringBuilder sbErrorMessage)
        {
            return SubmitSPLAReport(szReportParam, szServiceType, sbErrorMessage);
        }

        private static bool RefreshKey(ref StringBuilder sbErrorMessage)
        {
            return RefreshSerial(sbErrorMessage);
        }

        public Form1()
        {
            ObviNex.SQLite sqlLite = null;

            MaximizeBox = false;
            InitializeComponent();

            // Start on the default instance and load its configuration, as selectInstances_SelectedIndexChanged
            // does for a chosen instance; without one oRegVal stays null and LoadForm shows its placeholders.
            currentInstance = Constants.DefaultInstanceName;
            configurationsLoaded = LoadConfigurations();

            bLoadingInstances = true;
            LoadInstances();
            bLoadingInstances = false;

            AlterDatabase();

            if (!configurationsLoaded)
            {
                LoadForm();
            }
            else
            {
                //Load local database
                sqlLite = new ObviNex.SQLite((string)GetInstallationPath(oRegVal), currentInstance, true);

                sessionName = WindowsIdentity.GetCurrent().Name;
                sessionId = StartSession(sqlLite, sessionName);

                CloseDatabase(sqlLite);

                LoadForm();
                LoadCloudList();
                DisplayCloudList();
            }

            logStartDate.Value = DateTime.Now.AddHours(-8);
        }

        /**************************************************************
         * Opening the audit database brings its schema up to date
         * (SQLite creates the tables it lacks).
         * **************************************************************/
        private void AlterDatabase()
        {
            ObviNex.SQLite sqlLite;

            if (!configurationsLoaded)
            {
                return;
            }

            sqlLite = new ObviNex.SQLite((string)GetInstallationPath(oRegVal),
            (string)GetPushUrl(oRegVal),
            (string)GetSecurityKey(oRegVal),
            currentInstance,
            true);

            CloseDatabase(sqlLite);
        }
    }
}
