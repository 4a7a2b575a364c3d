// Stand-in for the cloud directory web service behind ObbeLix.ServiceClient (ObviNex/ObbeLix/ServiceClient.cs)
// and for the log-push endpoint (PushURL) of ObviNex.LoggingEx. An HttpListener bound to 127.0.0.1 only.
// Objects live in one JSON file per cloud root in the data folder; pushed log records go to <data>/pushlog.txt.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HCdirSyncCloudService
{
    #region Models
    public class StatusModel
    {
        public string ErrorMessage { get; set; } = "";
        public bool IsSuccess { get; set; }
    }

    public class ObjectResponseModel : StatusModel
    {
        public string GroupType { get; set; }
        public string LocalGUID { get; set; } = "";
        public string CloudGUID { get; set; } = "";
        public string UniqueIdentifier { get; set; } = "";
        public string ObjectType { get; set; } = "";
    }

    public class ObjectListModel : StatusModel
    {
        public List<ObjectResponseModel> Objects { get; set; }
    }

    public class CloudDirectory : StatusModel
    {
        public string RootDir { get; set; }
        public string[] DefaultSuffix { get; set; }
    }

    public class CloudObject
    {
        public string CloudGUID = "";
        public string LocalGUID = "";
        public string UniqueIdentifier = "";
        public string ObjectType = "";
        public string CommonName = "";
        public string SAMAccountName = "";
        public string UserPrincipalName = "";
        public string GroupType = "";
        public string DistinguishedName = "";
        public Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> Members = new List<string>();
        public string Password;
        public string ThumbnailPhoto;
    }
    #endregion

    public static class Program
    {
        #region Settings
        private static string szDataFolder;
        private static string szApiKey;
        private static string szPushKey;
        private static string[] aSuffixes = new string[0];
        private static readonly ManualResetEvent oStopEvent = new ManualResetEvent(false);
        #endregion

        #region Start and stop
        public static int Main(string[] args)
        {
            int iPort = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": int.TryParse(args[i + 1], out iPort); break;
                    case "--data": szDataFolder = args[i + 1]; break;
                    case "--key": szApiKey = args[i + 1]; break;
                    case "--pushkey": szPushKey = args[i + 1]; break;
                    case "--suffix": aSuffixes = args[i + 1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray(); break;
                    default: iPort = -1; break;
                }
            }
            if (args.Length % 2 != 0 || iPort <= 0 || iPort > 65535 || string.IsNullOrEmpty(szDataFolder) || string.IsNullOrEmpty(szApiKey))
            {
                Console.Error.WriteLine("usage: mono HCdirSyncCloudService.exe --port <n> --data <folder> --key <apiKey> [--pushkey <logKey>] [--suffix a.com,b.com]");
                return 2;
            }
            szPushKey = szPushKey ?? szApiKey;
            Directory.CreateDirectory(szDataFolder);

            HttpListener oListener = new HttpListener();
            oListener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
            oListener.Prefixes.Add("http://localhost:" + iPort + "/");
            oListener.Start();
            WatchSignals();
            Console.WriteLine("listening on http://127.0.0.1:" + iPort + "/");

            while (true)
            {
                IAsyncResult oPending = oListener.BeginGetContext(null, null);
                if (WaitHandle.WaitAny(new WaitHandle[] { oPending.AsyncWaitHandle, oStopEvent }) == 1)
                    break;
                HandleRequest(oListener.EndGetContext(oPending));
            }
            oListener.Close();
            Console.WriteLine("stopped");
            return 0;
        }

        // SIGTERM and SIGINT through Mono.Posix (loaded by name, so the project builds without it); Ctrl-C elsewhere.
        private static void WatchSignals()
        {
            const string szPosix = ", Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
            Type tSignal = Type.GetType("Mono.Unix.UnixSignal" + szPosix);
            Type tSignum = Type.GetType("Mono.Unix.Native.Signum" + szPosix);
            if (tSignal == null || tSignum == null)
            {
                Console.CancelKeyPress += (oSender, oArgs) => { oArgs.Cancel = true; oStopEvent.Set(); };
                return;
            }
            Array aSignals = Array.CreateInstance(tSignal, 2);
            aSignals.SetValue(Activator.CreateInstance(tSignal, Enum.Parse(tSignum, "SIGTERM")), 0);
            aSignals.SetValue(Activator.CreateInstance(tSignal, Enum.Parse(tSignum, "SIGINT")), 1);
            var oWaitAny = tSignal.GetMethod("WaitAny", new[] { aSignals.GetType() });
            Thread oThread = new Thread(() => { oWaitAny.Invoke(null, new object[] { aSignals }); oStopEvent.Set(); });
            oThread.IsBackground = true;
            oThread.Start();
        }
        #endregion

        #region Request dispatch
        private static void HandleRequest(HttpListenerContext oContext)
        {
            int iStatus = 200;
            object oBody;
            try
            {
                HttpListenerRequest oRequest = oContext.Request;
                string szRaw = oRequest.RawUrl ?? "/";
                int iQuery = szRaw.IndexOf('?');
                string szQuery = iQuery < 0 ? "" : szRaw.Substring(iQuery + 1);
                List<string> liSegments = (iQuery < 0 ? szRaw : szRaw.Substring(0, iQuery)).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => Uri.UnescapeDataString(s)).ToList();
                string szMethod = oRequest.HttpMethod.ToUpperInvariant();
                string szAuth = oRequest.Headers["Authorization"] ?? "";
                string szText = "";
                if (oRequest.HasEntityBody)
                {
                    using (StreamReader oReader = new StreamReader(oRequest.InputStream, Encoding.UTF8))
                        szText = oReader.ReadToEnd();
                }

                if (liSegments.Count > 0 && Same(liSegments[0], "logs"))
                    oBody = PushLog(szMethod, szAuth, szText, ref iStatus);
                else if (!szAuth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || szAuth.Substring(7).Trim() != szApiKey)
                    oBody = Fail(ref iStatus, 401, new StatusModel(), "Unauthorized: invalid security key");
                else
                {
                    // {base}/HCManagement/{root}/{action} or {base}/HCAdAdmin/{root}/DomainSuffix; the root may be empty or hold '/'.
                    int iArea = liSegments.FindIndex(s => Same(s, "HCManagement") || Same(s, "HCAdAdmin"));
                    bool bRoute = iArea >= 0 && iArea < liSegments.Count - 1;
                    string szRoot = bRoute ? string.Join("/", liSegments.Skip(iArea + 1).Take(liSegments.Count - iArea - 2)) : "";
                    JObject oJson = szText.Trim().Length > 0 ? JObject.Parse(szText) : new JObject();
                    NameValueCollection dcFields = HttpUtility.ParseQueryString(szQuery);
                    foreach (JProperty oProp in oJson.Properties().Where(p => p.Value is JValue))
                        dcFields[oProp.Name] = (string)oProp.Value ?? "";
                    oBody = Dispatch(szMethod, bRoute ? liSegments[iArea] + "/" + liSegments.Last() : "", szRoot, dcFields, oJson, ref iStatus);
                }
            }
            catch (Exception ex)
            {
                oBody = Fail(ref iStatus, ex is JsonException ? 400 : 500, new StatusModel(), ex.Message);
            }

            try
            {
                byte[] aBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(oBody));
                oContext.Response.StatusCode = iStatus;
                oContext.Response.ContentType = "application/json; charset=utf-8";
                oContext.Response.ContentLength64 = aBytes.Length;
                oContext.Response.OutputStream.Write(aBytes, 0, aBytes.Length);
                oContext.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        private static object Dispatch(string szMethod, string szRoute, string szRoot, NameValueCollection dcFields, JObject oJson, ref int iStatus)
        {
            string szRoutes = " GET  GET HCAdAdmin/DomainSuffix POST HCManagement/NewObject GET HCManagement/ObjectDetails GET HCManagement/ObjectList"
                + " PUT HCManagement/UpdateObject PUT HCManagement/UserPassword DELETE HCManagement/DeleteObject PUT HCManagement/MapExternalObject ";
            if (szRoutes.IndexOf(" " + szMethod + " " + szRoute + " ", StringComparison.OrdinalIgnoreCase) < 0)
                return Fail(ref iStatus, szRoutes.IndexOf(" " + szRoute + " ", StringComparison.OrdinalIgnoreCase) < 0 ? 404 : 405, new StatusModel(), "No such route: " + szMethod + " " + szRoute);
            string szAction = szRoute.Substring(szRoute.IndexOf('/') + 1).ToLowerInvariant();
            if (szAction == "")
                return new StatusModel { IsSuccess = true };
            if (szAction == "domainsuffix")
                return new CloudDirectory { RootDir = szRoot, DefaultSuffix = aSuffixes, IsSuccess = true };

            List<CloudObject> liObjects = Load(szRoot);
            string szType = Get(dcFields, "ObjectType");
            string szCloud = Get(dcFields, "CloudGUID");
            string szLocal = Get(dcFields, "LocalGUID");
            string szName = Get(dcFields, "UniqueIdentifier");
            if (szAction == "newobject")
                return CreateObject(szRoot, liObjects, dcFields, ref iStatus);
            if (szAction == "objectlist")
            {
                return new ObjectListModel
                {
                    IsSuccess = true,
                    Objects = liObjects.Where(o => (szType == "" || Same(o.ObjectType, szType)) && (szCloud == "" || Same(o.CloudGUID, szCloud))
                        && (szLocal == "" || Same(o.LocalGUID, szLocal)) && (szName == "" || HasName(o, szName))).Select(ToResponse).ToList()
                };
            }

            // Map looks up by name only; delete by the GUIDs only.
            bool bMap = szAction == "mapexternalobject";
            CloudObject oObject = Find(liObjects, szType, bMap ? "" : szCloud, bMap ? "" : szLocal, szAction == "deleteobject" ? "" : szName);
            if (oObject == null)
                return Fail(ref iStatus, 404, bMap || szAction == "objectdetails" ? new ObjectResponseModel() : new StatusModel(),
                    "Object not found: CloudGUID=" + szCloud + " LocalGUID=" + szLocal + " UniqueIdentifier=" + szName + " ObjectType=" + szType);

            switch (szAction)
            {
                case "objectdetails":
                    return ToResponse(oObject);
                case "updateobject":
                    if (oJson["PropertiesToUpdate"] is JObject oProps)
                    {
                        foreach (JProperty oProp in oProps.Properties())
                            oObject.Properties[oProp.Name] = oProp.Value.Type == JTokenType.Null ? "" : oProp.Value.ToString();
                    }
                    if (oJson["GroupMembersCloudGUIDs"] is JArray oMembers)
                        oObject.Members = oMembers.Select(t => (string)t).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (oJson["ThumbnailPhotoBytes"] is JValue oPhoto && oPhoto.Type != JTokenType.Null)
                        oObject.ThumbnailPhoto = (string)oPhoto;
                    break;
                case "userpassword":
                    if (Get(dcFields, "UserPassword") == "")
                        return Fail(ref iStatus, 400, new StatusModel(), "UserPassword is required");
                    oObject.Password = dcFields["UserPassword"];
                    break;
                case "deleteobject":
                    liObjects.Remove(oObject);
                    foreach (CloudObject oGroup in liObjects)
                        oGroup.Members.RemoveAll(s => Same(s, oObject.CloudGUID));
                    break;
                case "mapexternalobject":
                    CloudObject oOther = szLocal == "" ? null : liObjects.FirstOrDefault(o => o != oObject && Same(o.LocalGUID, szLocal) && Same(o.ObjectType, oObject.ObjectType));
                    if (oOther != null)
                        return Fail(ref iStatus, 409, ToResponse(oObject), "LocalGUID " + szLocal + " is already mapped to " + oOther.CloudGUID);
                    oObject.LocalGUID = szLocal;
                    break;
            }
            Save(szRoot, liObjects);
            return bMap ? ToResponse(oObject) : new StatusModel { IsSuccess = true };
        }
        #endregion

        #region Operations
        private static object CreateObject(string szRoot, List<CloudObject> liObjects, NameValueCollection dcFields, ref int iStatus)
        {
            CloudObject oObject = new CloudObject
            {
                CloudGUID = Guid.NewGuid().ToString(),
                LocalGUID = Get(dcFields, "LocalGUID"),
                ObjectType = Get(dcFields, "ObjectType"),
                CommonName = Get(dcFields, "CommonName"),
                SAMAccountName = Get(dcFields, "SAMAccountName"),
                UserPrincipalName = Get(dcFields, "UserPrincipalName"),
                GroupType = Get(dcFields, "GroupType"),
                DistinguishedName = Get(dcFields, "DistinguishedName"),
                Password = dcFields["UserPassword"]
            };
            if (oObject.CommonName == "" || oObject.ObjectType == "")
                return Fail(ref iStatus, 400, new ObjectResponseModel(), "CommonName and ObjectType are required");
            bool bUser = oObject.ObjectType.Split('.').Last().Equals("user", StringComparison.OrdinalIgnoreCase);
            string szSuffix = Get(dcFields, "Suffix") != "" ? Get(dcFields, "Suffix") : aSuffixes.FirstOrDefault() ?? "";
            if (bUser && !oObject.UserPrincipalName.Contains("@") && szSuffix != "")
                oObject.UserPrincipalName = new[] { oObject.UserPrincipalName, oObject.SAMAccountName, oObject.CommonName }.First(x => x != "") + "@" + szSuffix.TrimStart('@');
            oObject.UniqueIdentifier = bUser && oObject.UserPrincipalName != "" ? oObject.UserPrincipalName
                : Get(dcFields, "UniqueIdentifier") != "" ? Get(dcFields, "UniqueIdentifier") : oObject.CommonName;

            CloudObject oClash = liObjects.FirstOrDefault(o => Same(o.ObjectType, oObject.ObjectType)
                && (Same(o.UniqueIdentifier, oObject.UniqueIdentifier) || (oObject.LocalGUID != "" && Same(o.LocalGUID, oObject.LocalGUID))));
            if (oClash != null)
                return Fail(ref iStatus, 409, ToResponse(oClash), "Object already exists: " + oClash.UniqueIdentifier + " (" + oClash.CloudGUID + ")");
            liObjects.Add(oObject);
            Save(szRoot, liObjects);
            return ToResponse(oObject);
        }

        // By CloudGUID, else LocalGUID, else UniqueIdentifier/UPN/sAMAccountName/common name; within ObjectType when given.
        private static CloudObject Find(List<CloudObject> liObjects, string szType, string szCloud, string szLocal, string szName)
        {
            List<CloudObject> liTyped = liObjects.Where(o => szType == "" || Same(o.ObjectType, szType)).ToList();
            CloudObject oObject = szCloud == "" ? null : liTyped.FirstOrDefault(o => Same(o.CloudGUID, szCloud));
            if (oObject == null && szLocal != "")
                oObject = liTyped.FirstOrDefault(o => Same(o.LocalGUID, szLocal));
            if (oObject == null && szName != "")
                oObject = liTyped.FirstOrDefault(o => Same(o.UniqueIdentifier, szName)) ?? liTyped.FirstOrDefault(o => HasName(o, szName));
            return oObject;
        }

        private static object PushLog(string szMethod, string szAuth, string szText, ref int iStatus)
        {
            string szKey = szAuth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? szAuth.Substring(7) : szAuth;
            if (szKey.Trim() != szPushKey)
                return Fail(ref iStatus, 401, new StatusModel(), "Unauthorized: invalid security key");
            if (szMethod != "POST")
                return Fail(ref iStatus, 405, new StatusModel(), "POST only");
            JToken.Parse(szText);
            File.AppendAllText(Path.Combine(szDataFolder, "pushlog.txt"), szText.Replace("\r", "").Replace("\n", " ").Trim() + "\n", new UTF8Encoding(false));
            return new StatusModel { IsSuccess = true };
        }
        #endregion

        #region Helpers
        private static string StorePath(string szRoot)
        {
            return Path.Combine(szDataFolder, "root_" + new string(szRoot.Select(c => "/\\:*?\"<>|\0".IndexOf(c) >= 0 || c < ' ' ? '_' : c).ToArray()) + ".json");
        }

        private static List<CloudObject> Load(string szRoot)
        {
            string szPath = StorePath(szRoot);
            return File.Exists(szPath) ? JsonConvert.DeserializeObject<List<CloudObject>>(File.ReadAllText(szPath)) ?? new List<CloudObject>() : new List<CloudObject>();
        }

        private static void Save(string szRoot, List<CloudObject> liObjects)
        {
            File.WriteAllText(StorePath(szRoot), JsonConvert.SerializeObject(liObjects, Formatting.Indented));
        }

        private static ObjectResponseModel ToResponse(CloudObject oObject)
        {
            return new ObjectResponseModel
            {
                GroupType = oObject.GroupType,
                LocalGUID = oObject.LocalGUID ?? "",
                CloudGUID = oObject.CloudGUID,
                UniqueIdentifier = oObject.UniqueIdentifier,
                ObjectType = oObject.ObjectType,
                IsSuccess = true
            };
        }

        private static T Fail<T>(ref int iStatus, int iCode, T oModel, string szMessage) where T : StatusModel
        {
            iStatus = iCode;
            oModel.IsSuccess = false;
            oModel.ErrorMessage = szMessage;
            return oModel;
        }

        private static string Get(NameValueCollection dcFields, string szName) => (dcFields[szName] ?? "").Trim();

        private static bool HasName(CloudObject o, string szName)
        {
            return Same(o.UniqueIdentifier, szName) || Same(o.UserPrincipalName, szName) || Same(o.SAMAccountName, szName) || Same(o.CommonName, szName);
        }

        private static bool Same(string szA, string szB) => string.Equals(szA ?? "", szB ?? "", StringComparison.OrdinalIgnoreCase);
        #endregion
    }
}
