using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace HCdirSync.Tests
{
    /// <summary>
    /// A private registry, install folder and pair of directories (local AD, cloud AD) on the AD stand-in,
    /// configured under the first commit's plain key names (the engine's instance key, the service's key, the audit key).
    /// </summary>
    public class TestEnvironment : IDisposable
    {
        public const string szLocalHost = "local.test", szCloudHost = "cloud.test";
        public const string szLocalRoot = "OU=Sync,DC=local,DC=test", szCloudRoot = "OU=Synced,DC=cloud,DC=test";
        public const string szProductKey = @"SOFTWARE\dalmeTia.NET\obbeLix", szServiceKey = @"Software\BRARENEX\CloudDirSync\Main";
        public const string szSyncGroup = "CN=SyncGroup,OU=Sync,DC=local,DC=test";
        public const string szLocalAdmin = "Administrator", szLocalPassword = "L0cal!pwd";
        public const string szCloudAdmin = "CloudAdmin", szCloudPassword = "Cl0ud!pwd";
        public const string szUserLink = "extensionAttribute10", szGroupLink = "extensionAttribute11", szContactLink = "extensionAttribute12";
        public const string szPwdAttribute = "extensionAttribute5";

        public readonly string szFolder;
        private System.Diagnostics.Process oCloudService;

        [DllImport("HCdirSyncOps.dll", EntryPoint = "Encrypt")]
        private static extern IntPtr NativeEncrypt(string szText);

        static TestEnvironment()
        {
            // Mono's registry reads this before its first use: every test process gets its own HKLM.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "hcreg-" + Guid.NewGuid().ToString("N")));
        }

        public TestEnvironment(string szInstance = "Default")
        {
            szFolder = Path.Combine(Path.GetTempPath(), "hctest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(szFolder, "ad"));
            Directory.CreateDirectory(Path.Combine(szFolder, "logs"));
            Environment.SetEnvironmentVariable("HCDIRSYNC_AD_DIR", Path.Combine(szFolder, "ad"));

            SeedDirectory(szLocalHost, szLocalAdmin, szLocalPassword, "DC=local,DC=test",
                new JObject { ["dn"] = szLocalRoot, ["objectClass"] = "organizationalUnit" },
                new JObject { ["dn"] = "CN=John Doe," + szLocalRoot, ["objectClass"] = "user", ["sAMAccountName"] = "jdoe", ["userPrincipalName"] = "jdoe@local.test", ["title"] = "Engineer", [szPwdAttribute] = Encrypt("Jd0e!secret") },
                new JObject { ["dn"] = "CN=Sales," + szLocalRoot, ["objectClass"] = "group", ["sAMAccountName"] = "Sales", ["groupType"] = -2147483646, ["member"] = new JArray("CN=John Doe," + szLocalRoot) },
                new JObject { ["dn"] = "CN=Partner," + szLocalRoot, ["objectClass"] = "contact", ["mail"] = "partner@other.test" },
                new JObject { ["dn"] = szSyncGroup, ["objectClass"] = "group", ["sAMAccountName"] = "SyncGroup", ["groupType"] = -2147483640,
                    ["member"] = new JArray("CN=John Doe," + szLocalRoot, "CN=Sales," + szLocalRoot, "CN=Partner," + szLocalRoot) });
            SeedDirectory(szCloudHost, szCloudAdmin, szCloudPassword, "DC=cloud,DC=test",
                new JObject { ["dn"] = szCloudRoot, ["objectClass"] = "organizationalUnit" });

            using (RegistryKey oProduct = Registry.LocalMachine.CreateSubKey(TestEnvironment.szProductKey))
            {
                oProduct.SetValue("ReleaseDate", "2024-01-01");
                oProduct.SetValue("AppPath", szFolder);
                oProduct.SetValue("PasswordSyncAttribute", szPwdAttribute);
            }
            using (RegistryKey oAudit = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ADConnect Sync"))
                oAudit.SetValue("DBPath", szFolder);
            // the instance key that the engine reads, and the key that the service's SyncJob reads
            foreach (string szKey in new[] { szProductKey + @"\" + szInstance, szServiceKey })
            using (RegistryKey oInstance = Registry.LocalMachine.CreateSubKey(szKey))
            {
                oInstance.SetValue("LocalDomain", szLocalHost);
                oInstance.SetValue("LocalADRoot", new[] { szLocalRoot }, RegistryValueKind.MultiString);
                oInstance.SetValue("LocalAdmin", szLocalAdmin);
                oInstance.SetValue("LocalPassword", Encrypt(szLocalPassword));
                oInstance.SetValue("LocalSSL", 0);
                oInstance.SetValue("UniversalGroupDN", szSyncGroup);
                oInstance.SetValue("UserLinkingAttribute", szUserLink);
                oInstance.SetValue("GroupLinkingAttribute", szGroupLink);
                oInstance.SetValue("ContactLinkingAttribute", szContactLink);
                oInstance.SetValue("ConnectorType", 0);
                oInstance.SetValue("CloudDomain", szCloudHost);
                oInstance.SetValue("CloudAdmin", szCloudAdmin);
                oInstance.SetValue("CloudPassword", Encrypt(szCloudPassword));
                oInstance.SetValue("CloudSSL", 0);
                oInstance.SetValue("LogFolder", Path.Combine(szFolder, "logs"));
                oInstance.SetValue("LogType", 2);
                oInstance.SetValue("PushType", 0);
                oInstance.SetValue("PushURL", "");
                oInstance.SetValue("SecurityKey", "");
                oInstance.SetValue("ObjSyncCreateRegex", "");
                foreach (string szSwitch in new[] { "AttSyncEnabled", "PasswordSyncEnabled", "ObjSyncCreateEnabled", "ObjSyncDeleteEnabled" })
                    oInstance.SetValue(szSwitch, 1);
                oInstance.SetValue("SyncInterval", 5);
                using (RegistryKey oRoot = oInstance.CreateSubKey(szLocalRoot))
                {
                    oRoot.SetValue("CloudADRoot", szCloudRoot);
                    oRoot.SetValue("DefaultSuffix", "cloud.test");
                }
            }
        }

        /// <summary>The cloud path argument of the jobs: cloud root ! users OU ! groups OU ! contacts OU ! suffix.</summary>
        public static string CloudPath => szCloudRoot + "!!!!cloud.test";

        /// <summary>
        /// Starts the web-service stand-in on a free local port and points the instance at it (connector type 1).
        /// </summary>
        public string UseCloudService(string szKey, string szInstance = "Default")
        {
            System.Net.Sockets.TcpListener oProbe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            oProbe.Start();
            int iPort = ((System.Net.IPEndPoint)oProbe.LocalEndpoint).Port;
            oProbe.Stop();
            oCloudService = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono",
                "HCdirSyncCloudService.exe --port " + iPort + " --data \"" + Path.Combine(szFolder, "cloud") + "\" --key " + szKey + " --suffix cloud.test")
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            while (!(oCloudService.StandardOutput.ReadLine() ?? "listening").StartsWith("listening")) { }
            string szUrl = "http://127.0.0.1:" + iPort;
            using (RegistryKey oInstance = Registry.LocalMachine.OpenSubKey(TestEnvironment.szProductKey + @"\" + szInstance, true))
            {
                oInstance.SetValue("ConnectorType", 1);
                oInstance.SetValue("CloudDomain", szUrl);
                oInstance.SetValue("CloudAdmin", szKey);
            }
            return szUrl;
        }

        /// <summary>The objects the web-service stand-in holds for a cloud root.</summary>
        public JArray CloudObjects(string szRoot = szCloudRoot)
        {
            string szFile = Path.Combine(szFolder, "cloud", "root_" + szRoot + ".json");
            return File.Exists(szFile) ? JArray.Parse(File.ReadAllText(szFile)) : new JArray();
        }

        /// <summary>Sets one value of the Default instance, as the UI writes it.</summary>
        public static void SetInstanceValue(string szName, object oValue, string szKey = szProductKey + @"\Default")
        {
            using (RegistryKey oInstance = Registry.LocalMachine.OpenSubKey(szKey, true))
                oInstance.SetValue(szName, oValue);
        }

        public static object InstanceValue(string szName, string szKey = szProductKey + @"\Default")
        {
            using (RegistryKey oInstance = Registry.LocalMachine.OpenSubKey(szKey))
                return oInstance.GetValue(szName);
        }

        public static string Encrypt(string szText) => Marshal.PtrToStringAnsi(NativeEncrypt(szText));

        public void SeedDirectory(string szHost, string szAdmin, string szPassword, string szBaseDN, params JObject[] aEntries)
        {
            JObject oFile = new JObject { ["admin"] = szAdmin, ["password"] = szPassword, ["baseDN"] = szBaseDN, ["entries"] = new JArray(aEntries) };
            File.WriteAllText(Path.Combine(szFolder, "ad", szHost + ".json"), oFile.ToString());
        }

        /// <summary>The stored entries of one host, as the stand-in keeps them.</summary>
        public JArray Entries(string szHost) => (JArray)JObject.Parse(File.ReadAllText(Path.Combine(szFolder, "ad", szHost + ".json")))["entries"];

        public JObject Entry(string szHost, string szDN)
        {
            foreach (JObject o in Entries(szHost))
                if (string.Equals((string)o["dn"], szDN, StringComparison.OrdinalIgnoreCase))
                    return o;
            return null;
        }

        public void Dispose()
        {
            if (oCloudService != null && !oCloudService.HasExited)
                oCloudService.Kill();
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\dalmeTia.NET", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ADConnect Sync", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\BRARENEX", false);
            try { Directory.Delete(szFolder, true); } catch (IOException) { }
        }
    }
}
