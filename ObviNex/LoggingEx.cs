/*
 * Reports server state and log entries to a web service as JSON over HTTP. The constructor builds
 * one HttpClient with a base address, an Authorization header and a one-minute timeout, and
 * PushLog and Test both post through it to the same URL. PushLog sends a single ServerLogDto and
 * discards the response and any error. Test reads licensing values from a native library, totals
 * synced objects across the directories listed in a ListView, posts them as a ServerDto and
 * returns whether the post succeeded.
 */
using ObviNex;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ObviNex
{
    public class LoggingEx
    {
        protected readonly HttpClient ServiceClient;
        protected readonly string accessURL = "";
        protected readonly string securityKey = "";
        /// <summary>
        /// The constructor always overwrites this starting value with its instanceName argument.
        /// </summary>
        private string currentInstance = "C_93075e768-369b-401d-8eb9-7dec66ec308d";

        [DllImport(@"CalleNo.dll", EntryPoint = "ADSyncLimits")]
        private static extern IntPtr ADSyncLimits(ref bool bIsDemo, ref bool bIsExpired, ref bool bIsActivated, ref bool bIsLicensed, ref int nRemaingDays, ref int nSyncLimits, ref bool bIsBlocked, ref bool bIsRental, ref bool bIsAnnual, StringBuilder ssupDate);

        /// <summary>
        /// Passes every flag and counter by reference so the native call can fill them, fills
        /// ssupDate in place, and converts the returned pointer to a string as ANSI text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetADSyncLimits(ref bool bIsDemo, ref bool bIsExpired, ref bool bIsActivated, ref bool bIsLicensed, ref int nRemaingDays, ref int nSyncLimits, ref bool bIsBlocked, ref bool bIsRental, ref bool bIsAnnual, ref StringBuilder ssupDate) =>
            Marshal.PtrToStringAnsi(ADSyncLimits(ref bIsDemo, ref bIsExpired, ref bIsActivated, ref bIsLicensed, ref nRemaingDays, ref nSyncLimits, ref bIsBlocked, ref bIsRental, ref bIsAnnual, ssupDate));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LoggingEx(string webURL, string apiKey, string instanceName, string scheme = "basic")
        {
            accessURL = webURL;
            securityKey = apiKey;
            currentInstance = instanceName;
            // If either the URL or the key is empty, no client is created and ServiceClient stays
            // null, so later posts throw inside their try blocks and the callers catch it.
            if (accessURL != "" && securityKey != "")
            { 
                // This setting is static, so it applies to the whole process and not only to this
                // client.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;

                ServiceClient = new HttpClient();
                ServiceClient.BaseAddress = new Uri(accessURL);

                // The key is sent verbatim as the header value, and adding it without validation
                // stops HttpClient from rejecting its format.
                ServiceClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", securityKey);
                ServiceClient.Timeout = TimeSpan.FromMinutes(1.0);
            }

        }

        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PushLog(ServerLogDto data)
        {
            try
            {
                // The using block disposes the content once the post completes.
                using (var dataToPush = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, global::LiteralStrings.StringTable.LookupString(11826)))
                {
                    // Blocks until the response arrives or the one-minute timeout expires.
                    var ServiceResult = ServiceClient.PostAsync(
                        accessURL,
                        dataToPush).Result;
                }
            }
            catch (Exception)
            {
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Test(ListView ListLocalAD,  bool localAD, bool cloudAD, List<OUDto> OUs)
        {
            var success = false;

            try
            {
                // These are the values reported if the native call leaves them unchanged.
                bool bIsDemo = true;
                bool bIsExpired = true;
                bool bIsActivated = false;
                bool bIsLicensed = false;
                int nRemaingDays = 0;
                int nSyncLimits = 0;
                bool bIsBlocked = false;
                bool bIsRental = false;
                bool bIsAnnual = false;
                StringBuilder ssupDate = new StringBuilder(256);


                String usage_status = GetADSyncLimits(ref bIsDemo, ref bIsExpired, ref bIsActivated, ref bIsLicensed, ref nRemaingDays, ref nSyncLimits, ref bIsBlocked, ref bIsRental, ref bIsAnnual, ref ssupDate);

                int totalusers = 0;
                // Each row's second column supplies the target for one ADOperations object. A
                // failing row adds nothing, so rows returning 10, failing and returning 5 give a
                // total of 15.
                for (int i = 0; i < ListLocalAD.Items.Count; i++)
                {
                    try
                    {
                        ADOperations objAD = new ADOperations(ListLocalAD.Items[i].SubItems[1].Text.ToString(), currentInstance);
                        objAD.TotalObjectsInAD();
                        int sync_user = objAD.TotalSyncObjectsInAD();

                        totalusers += sync_user;
                    }
                    catch { }
                }

                var data = new ServerDto();
                data.ServerName = Environment.MachineName;
                data.InstanceName = currentInstance;
                data.ServerType = true;
                data.LicenseKeyStatus = bIsLicensed;
                // The allowed total comes from the native sync limit, while the synced total is
                // the count built from the list above.
                data.TotalUsersAllowed = nSyncLimits;
                data.TotalUsersSync = totalusers;
                data.LocalDC = localAD;
                data.CloudDC = cloudAD;
                data.OUs = OUs;

                var dataToPush = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, global::LiteralStrings.StringTable.LookupString(11826));
                var ServiceResult = ServiceClient.PostAsync(
                    accessURL,
                    dataToPush).Result;
                // True only for a 2xx response; any exception earlier leaves success false.
                success = ServiceResult.IsSuccessStatusCode;
            }
            catch (Exception)
            {
            }

            return success;
        }
    }

    /// <summary>
    /// Json.NET serializes these properties using their own names as the JSON keys.
    /// </summary>
    public class ServerLogDto
    {
        public string ServerName { get; set; }
        public string InstanceName { get; set; }
        public DateTime DateTime { get; set; }
        public string Action { get; set; }
        public string LocalObject { get; set; }
        public string CloudObject { get; set; }
        public string Result { get; set; }
        public string Detail { get; set; }
    }


    public class OUDto
    {
        public string OUName { get; set; }
        public int Users { get; set; }
    }

    public class ServerDto
    {
        public string ServerName { get; set; }
        public string InstanceName { get; set; }
        public bool ServerType { get; set; }
        public int TotalUsersSync { get; set; }
        public int TotalUsersAllowed { get; set; }
        public bool LicenseKeyStatus { get; set; }
        public bool LocalDC { get; set; }
        public bool CloudDC { get; set; }

        /// <summary>
        /// Supplied by the caller of Test and serialized as a nested array.
        /// </summary>
        public List<OUDto> OUs { get; set; }
    }
}
