// Stand-in for the Active Directory server behind System.DirectoryServices (there is none on this machine).
// Each LDAP host is one JSON data file <host>.json in the folder named by the environment variable HCDIRSYNC_AD_DIR.
// Every operation locks the file (<host>.json.lock), reads it fresh and, when something changed, writes it back at once.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]
[assembly: System.Reflection.AssemblyFileVersion("4.0.0.0")]

namespace System.DirectoryServices
{
	#region DsObject: one directory entry as stored
	internal sealed class DsObject
	{
		public string szDN;
		public Guid oGuid;
		public string szPassword;
		public Dictionary<string, List<object>> dAttrs = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

		public List<object> Get(string szName) => dAttrs.TryGetValue(szName, out List<object> l) ? l : null;
		public void Set(string szName, params object[] aValues) => dAttrs[szName] = new List<object>(aValues);
		public bool bDeleted => true.Equals(Get("isDeleted")?.FirstOrDefault());
		public string SchemaClass => (string)Get("objectClass")?.LastOrDefault() ?? "top";
	}
	#endregion

	#region DsData: the contents of one host file
	internal sealed class DsData
	{
		public string szFile, szHost, szAdmin, szAdminPwd, szBaseDN, szDomain;
		public JObject oRoot;
		public List<DsObject> lObjects = new List<DsObject>();
		public bool bDirty;
		private Dictionary<string, DsObject> dByDN;
		private Dictionary<string, List<object>> dMemberOf;

		public void Changed()
		{
			bDirty = true;
			dByDN = null;
			dMemberOf = null;
		}

		public DsObject Find(string szDN)
		{
			if (dByDN == null)
			{
				dByDN = new Dictionary<string, DsObject>();
				foreach (DsObject o in lObjects)
					if (!o.bDeleted)
						dByDN[Ds.NormDN(o.szDN)] = o;
			}
			return dByDN.TryGetValue(Ds.NormDN(szDN), out DsObject oRet) ? oRet : null;
		}

		// RootDSE of the host: naming contexts, host name, server time.
		public DsObject RootDse()
		{
			DsObject o = new DsObject { szDN = "" };
			o.Set("defaultNamingContext", szBaseDN);
			o.Set("rootDomainNamingContext", szBaseDN);
			o.Set("configurationNamingContext", "CN=Configuration," + szBaseDN);
			o.Set("schemaNamingContext", "CN=Schema,CN=Configuration," + szBaseDN);
			o.Set("dnsHostName", szHost);
			o.Set("currentTime", Ds.FormatTime(DateTime.UtcNow));
			return o;
		}

		public DsObject Find(Guid oGuid) => lObjects.FirstOrDefault(o => o.oGuid == oGuid && !o.bDeleted);

		public IEnumerable<DsObject> Children(DsObject oParent)
		{
			string szParent = Ds.NormDN(oParent.szDN);
			return lObjects.Where(o => !o.bDeleted && Ds.NormDN(Ds.ParentDN(o.szDN)) == szParent);
		}

		// Attribute values, stored and computed (memberOf is the back-link of the groups' member values).
		public List<object> Values(DsObject o, string szName)
		{
			List<object> lStored = o.Get(szName);
			switch (szName.ToLowerInvariant())
			{
				case "distinguishedname": return new List<object> { o.szDN };
				case "name": return new List<object> { Ds.RdnValue(o.szDN) };
				case "objectguid": return new List<object> { o.oGuid.ToByteArray() };
				case "memberof":
					if (dMemberOf == null)
					{
						dMemberOf = new Dictionary<string, List<object>>();
						foreach (DsObject oGroup in lObjects.Where(x => !x.bDeleted && x.Get("member") != null))
							foreach (object oMember in oGroup.Get("member"))
							{
								string szKey = Ds.NormDN((string)oMember);
								dMemberOf[szKey] = dMemberOf.ContainsKey(szKey) ? dMemberOf[szKey] : new List<object>();
								dMemberOf[szKey].Add(oGroup.szDN);
							}
					}
					return new List<object>(dMemberOf.TryGetValue(Ds.NormDN(o.szDN), out List<object> lGroups) ? lGroups : new List<object>());
				case "objectcategory":
					if (lStored == null && Ds.dCategory.TryGetValue(o.SchemaClass, out string szCat))
						return new List<object> { "CN=" + szCat + ",CN=Schema,CN=Configuration," + szBaseDN };
					break;
				case "samaccounttype":
					int iType = (int?)o.Get("groupType")?[0] ?? 0;
					if (lStored == null && Ds.Same(o.SchemaClass, "user"))
						return new List<object> { 805306368 };
					if (lStored == null && Ds.Same(o.SchemaClass, "group"))
						return new List<object> { ((iType & 4) != 0 ? 536870912 : 268435456) + (iType < 0 ? 0 : 1) };
					break;
			}
			if (Ds.Same(szName, Ds.RdnType(o.szDN)))
				return new List<object> { Ds.RdnValue(o.szDN) };
			return new List<object>(lStored ?? new List<object>());
		}

		public List<string> Names(DsObject o)
		{
			List<string> lNames = new List<string>(o.dAttrs.Keys) { "distinguishedName", "name", "objectGUID", "objectCategory", "memberOf", "sAMAccountType", Ds.RdnType(o.szDN) };
			return lNames.Distinct(StringComparer.OrdinalIgnoreCase).Where(n => Values(o, n).Count > 0).ToList();
		}

		public Dictionary<string, List<object>> View(DsObject o)
		{
			Dictionary<string, List<object>> dView = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
			foreach (string szName in Names(o))
				dView[szName] = Values(o, szName).Select(v => Ds.ToEntryValue(szName, v)).ToList();
			return dView;
		}

		// The admin account of the file (name, DOMAIN\name, name@domain) or a user whose password was set by SetPassword.
		public bool Authenticate(string szUser, string szPwd)
		{
			if (string.IsNullOrEmpty(szUser) || string.IsNullOrEmpty(szPwd))
				return false;
			string szName = szUser.Substring(szUser.IndexOf('\\') + 1);
			string szShort = szName.Split('@')[0];
			string szAdm = (szAdmin ?? "").Substring((szAdmin ?? "").IndexOf('\\') + 1).Split('@')[0];
			if (Ds.Same(szShort, szAdm) && szPwd == szAdminPwd)
				return true;
			foreach (DsObject o in lObjects)
			{
				if (o.szPassword != szPwd || o.bDeleted)
					continue;
				if (Ds.NormDN(o.szDN) == Ds.NormDN(szUser) || Values(o, "userPrincipalName").Any(v => Ds.Same((string)v, szName))
					|| Values(o, "sAMAccountName").Any(v => Ds.Same((string)v, szShort)))
					return true;
			}
			return false;
		}

		public DsObject Create(string szDN, string szClass)
		{
			if (Ds.RdnType(szDN).Length == 0)
				throw Ds.Err(0x80072032);
			if (Find(Ds.ParentDN(szDN)) == null)
				throw Ds.Err(0x80072030);
			if (Find(szDN) != null)
				throw Ds.Err(0x80071392);
			DsObject o = new DsObject { szDN = szDN };
			o.Set("objectClass", szClass);
			if (Ds.Same(szClass, "user"))
				o.Set("userAccountControl", 546);
			if (Ds.Same(szClass, "group"))
				o.Set("groupType", -2147483646);
			Fix(o);
			lObjects.Add(o);
			Changed();
			return o;
		}

		// Gives a loaded or new entry what AD always has: GUID, full objectClass chain, creation/change times.
		public void Fix(DsObject o)
		{
			List<object> lClass = o.Get("objectClass");
			bool bNew = o.oGuid == Guid.Empty || o.Get("whenCreated") == null || o.Get("whenChanged") == null;
			if (lClass != null && lClass.Count == 1 && Ds.dChain.TryGetValue((string)lClass[0], out string[] aChain))
			{
				o.Set("objectClass", aChain);
				bNew = true;
			}
			o.oGuid = o.oGuid == Guid.Empty ? Guid.NewGuid() : o.oGuid;
			foreach (string szTime in new[] { "whenCreated", "whenChanged" })
				o.dAttrs[szTime] = o.Get(szTime) ?? new List<object> { Ds.Now() };
			bDirty |= bNew;
		}

		public void Delete(DsObject oTop)
		{
			DateTime dtNow = Ds.Now();
			HashSet<string> hsGone = new HashSet<string>();
			foreach (DsObject o in lObjects.Where(x => !x.bDeleted && Ds.InTree(x.szDN, oTop.szDN)).ToList())
			{
				o.Set("isDeleted", true);
				o.Set("lastKnownParent", Ds.ParentDN(o.szDN));
				o.Set("whenChanged", dtNow);
				hsGone.Add(Ds.NormDN(o.szDN));
			}
			foreach (DsObject o in lObjects.Where(x => !x.bDeleted))
				foreach (string szLink in Ds.aLinks)
				{
					List<object> l = o.Get(szLink);
					if (l != null && l.RemoveAll(v => hsGone.Contains(Ds.NormDN((string)v))) > 0)
					{
						if (l.Count == 0)
							o.dAttrs.Remove(szLink);
						o.Set("whenChanged", dtNow);
					}
				}
			Changed();
		}

		public void Rename(DsObject oTop, string szNewRdn)
		{
			string szParent = Ds.ParentDN(oTop.szDN);
			string szNewDN = szNewRdn + (szParent.Length > 0 ? "," + szParent : "");
			if (Ds.RdnType(szNewDN).Length == 0)
				throw Ds.Err(0x80072032);
			DsObject oOther = Find(szNewDN);
			if (oOther != null && oOther != oTop)
				throw Ds.Err(0x80071392);
			string szOld = oTop.szDN;
			foreach (DsObject o in lObjects)
			{
				if (Ds.InTree(o.szDN, szOld))
					o.szDN = Ds.Rebase(o.szDN, szOld, szNewDN);
				foreach (string szLink in Ds.aLinks)
				{
					List<object> l = o.Get(szLink);
					for (int i = 0; l != null && i < l.Count; i++)
						if (Ds.InTree((string)l[i], szOld))
							l[i] = Ds.Rebase((string)l[i], szOld, szNewDN);
				}
			}
			oTop.Set("whenChanged", Ds.Now());
			Changed();
		}
	}
	#endregion

	#region Ds: files, locking, values, DNs, errors
	internal static class Ds
	{
		public static readonly string[] aLinks = { "member", "manager", "managedBy" };
		private static readonly HashSet<string> hsInt = Set("groupType userAccountControl sAMAccountType instanceType systemFlags lockoutThreshold badPwdCount logonCount primaryGroupID countryCode pwdProperties minPwdLength pwdHistoryLength adminCount msExchRecipientDisplayType");
		private static readonly HashSet<string> hsLong = Set("accountExpires badPasswordTime lastLogon lastLogonTimestamp lastLogoff lockoutTime pwdLastSet lockoutDuration lockOutObservationWindow maxPwdAge minPwdAge uSNChanged uSNCreated msExchRecipientTypeDetails");
		private static readonly HashSet<string> hsBool = Set("isDeleted msExchHideFromAddressLists showInAdvancedViewOnly isCriticalSystemObject");
		private static readonly HashSet<string> hsBinary = Set("objectGUID objectSid thumbnailPhoto jpegPhoto msExchMailboxGuid mS-DS-ConsistencyGuid userCertificate");
		private static readonly HashSet<string> hsDate = Set("whenCreated whenChanged");
		public static readonly HashSet<string> hsDN = Set("member memberOf manager managedBy directReports distinguishedName objectCategory");
		public static readonly HashSet<string> hsSystem = Set("memberOf objectGUID distinguishedName name whenCreated whenChanged isDeleted sAMAccountType");
		public static readonly Dictionary<string, string[]> dChain = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
		{
			{ "user", new[] { "top", "person", "organizationalPerson", "user" } },
			{ "contact", new[] { "top", "person", "organizationalPerson", "contact" } },
			{ "group", new[] { "top", "group" } },
			{ "organizationalUnit", new[] { "top", "organizationalUnit" } },
			{ "domainDNS", new[] { "top", "domain", "domainDNS" } }
		};
		public static readonly Dictionary<string, string> dCategory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "user", "Person" }, { "contact", "Person" }, { "person", "Person" }, { "group", "Group" }, { "computer", "Computer" },
			{ "organizationalUnit", "Organizational-Unit" }, { "container", "Container" }, { "domainDNS", "Domain-DNS" }
		};

		private static HashSet<string> Set(string szNames) => new HashSet<string>(szNames.Split(' '), StringComparer.OrdinalIgnoreCase);
		public static bool Same(string sz1, string sz2) => string.Equals(sz1, sz2, StringComparison.OrdinalIgnoreCase);

		private static readonly Dictionary<uint, string> dErrors = new Dictionary<uint, string>
		{
			{ 0x80072030, "There is no such object on the server." },
			{ 0x8007052E, "The user name or password is incorrect." },
			{ 0x80071392, "The object already exists." },
			{ 0x8007203A, "The server is not operational." },
			{ 0x80072035, "The server is unwilling to process the request." },
			{ 0x8007200D, "The specified directory service attribute or value already exists." },
			{ 0x8007200A, "The specified directory service attribute or value does not exist." },
			{ 0x8007200B, "The attribute syntax specified to the directory service is invalid." },
			{ 0x80072032, "An invalid dn syntax has been specified." },
			{ 0x80072020, "An operations error occurred." },
			{ 0x800708C5, "The password does not meet the password policy requirements." },
			{ 0x8000500D, "The directory property cannot be found in the cache." }
		};

		// The exception ADSI gives for an HRESULT: DirectoryServicesCOMException for server errors (0x8007xxxx).
		public static COMException Err(uint iHr)
		{
			string szMsg = dErrors.TryGetValue(iHr, out string sz) ? sz : "Unknown error (0x" + iHr.ToString("x8") + ")";
			return (iHr >> 16) == 0x8007 ? new DirectoryServicesCOMException(szMsg, (int)iHr) : new COMException(szMsg, (int)iHr);
		}

		public static string[] Files()
		{
			string szDir = Environment.GetEnvironmentVariable("HCDIRSYNC_AD_DIR");
			return string.IsNullOrEmpty(szDir) || !Directory.Exists(szDir) ? new string[0] : Directory.GetFiles(szDir, "*.json");
		}

		public static string FileOf(string szHost)
		{
			szHost = szHost.Split(':')[0];
			return Files().FirstOrDefault(f => Same(Path.GetFileNameWithoutExtension(f), szHost));
		}

		// One transaction on a host file: lock, read, run, write back if changed, unlock.
		public static T Run<T>(string szFile, Func<DsData, T> fnWork)
		{
			string szLock = szFile + ".lock";
			FileStream oLock = null;
			for (int i = 0; oLock == null; i++)
			{
				try
				{
					oLock = new FileStream(szLock, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
				}
				catch (IOException)
				{
					if (!File.Exists(szFile))
						throw Err(0x8007203A);
					if (i > 500 && File.GetLastWriteTimeUtc(szLock) < DateTime.UtcNow.AddSeconds(-10))
						File.Delete(szLock);
					Thread.Sleep(10);
				}
			}
			try
			{
				DsData oData = Load(szFile);
				T oRet = fnWork(oData);
				if (oData.bDirty)
					Save(oData);
				return oRet;
			}
			finally
			{
				oLock.Dispose();
			}
		}

		private static DsData Load(string szFile)
		{
			DsData oData = new DsData { szFile = szFile, szHost = Path.GetFileNameWithoutExtension(szFile) };
			using (JsonTextReader oReader = new JsonTextReader(new StreamReader(szFile, Encoding.UTF8)) { DateParseHandling = DateParseHandling.None })
				oData.oRoot = JObject.Load(oReader);
			oData.szAdmin = (string)oData.oRoot["admin"];
			oData.szAdminPwd = (string)oData.oRoot["password"];
			oData.szDomain = (string)oData.oRoot["domain"];
			oData.szBaseDN = (string)oData.oRoot["baseDN"] ?? "DC=" + string.Join(",DC=", (oData.szDomain ?? oData.szHost).Split('.'));
			foreach (JObject oJson in (oData.oRoot["entries"] as JArray ?? new JArray()).OfType<JObject>())
			{
				DsObject o = new DsObject();
				foreach (JProperty oProp in oJson.Properties())
				{
					if (oProp.Name == "dn")
						o.szDN = (string)oProp.Value;
					else if (oProp.Name == "password")
						o.szPassword = (string)oProp.Value;
					else if (Same(oProp.Name, "objectGUID"))
						o.oGuid = new Guid((string)oProp.Value);
					else
					{
						List<object> lValues = (oProp.Value is JArray ? oProp.Value.Children().ToArray() : new[] { oProp.Value })
							.Select(t => t is JObject ? Convert.FromBase64String((string)t["b64"]) : Norm(oProp.Name, ((JValue)t).Value))
							.Where(v => v != null).ToList();
						if (lValues.Count > 0)
							o.dAttrs[oProp.Name] = lValues;
					}
				}
				oData.Fix(o);
				oData.lObjects.Add(o);
			}
			if (oData.Find(oData.szBaseDN) == null)
			{
				DsObject oBase = new DsObject { szDN = oData.szBaseDN };
				oBase.Set("objectClass", "domainDNS");
				oData.Fix(oBase);
				oData.lObjects.Insert(0, oBase);
				oData.Changed();
			}
			return oData;
		}

		private static void Save(DsData oData)
		{
			JArray aEntries = new JArray();
			foreach (DsObject o in oData.lObjects)
			{
				JObject oJson = new JObject { { "dn", o.szDN }, { "objectGUID", o.oGuid.ToString() } };
				if (o.szPassword != null)
					oJson["password"] = o.szPassword;
				foreach (KeyValuePair<string, List<object>> kv in o.dAttrs)
					oJson[kv.Key] = kv.Value.Count == 1 && !Same(kv.Key, "objectClass") ? ToJson(kv.Value[0]) : new JArray(kv.Value.Select(ToJson));
				aEntries.Add(oJson);
			}
			oData.oRoot["entries"] = aEntries;
			string szTemp = oData.szFile + ".tmp";
			File.WriteAllText(szTemp, oData.oRoot.ToString(Formatting.Indented), new UTF8Encoding(false));
			File.Replace(szTemp, oData.szFile, null);
		}

		private static JToken ToJson(object oValue)
		{
			if (oValue is byte[])
				return new JObject { { "b64", Convert.ToBase64String((byte[])oValue) } };
			return oValue is DateTime ? new JValue(FormatTime((DateTime)oValue)) : new JValue(oValue);
		}

		// Values: the stored form (string, int, long, bool, DateTime, byte[]) by attribute syntax
		public static object Norm(string szAttr, object oValue)
		{
			if (oValue == null)
				return null;
			if (oValue is Enum)
				oValue = Convert.ToInt64(oValue);
			ActiveDs.IADsLargeInteger oLarge = oValue as ActiveDs.IADsLargeInteger;
			if (oValue is ActiveDs.IADsLargeInteger)
				oValue = ((long)oLarge.HighPart << 32) | (uint)oLarge.LowPart;
			try
			{
				if (hsInt.Contains(szAttr))
					return unchecked((int)Convert.ToInt64(oValue, CultureInfo.InvariantCulture));
				if (hsLong.Contains(szAttr))
					return Convert.ToInt64(oValue, CultureInfo.InvariantCulture);
				if (hsDate.Contains(szAttr))
					return oValue is DateTime ? ToUtc((DateTime)oValue) : ParseTime(Convert.ToString(oValue, CultureInfo.InvariantCulture)).Value;
				if (hsBinary.Contains(szAttr) && (oValue is Guid || oValue is string))
					return (oValue is Guid ? (Guid)oValue : new Guid((string)oValue)).ToByteArray();
			}
			catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException || e is InvalidOperationException)
			{
				throw Err(0x8007200B);
			}
			if (hsBool.Contains(szAttr))
				return oValue is bool ? oValue : Same(Convert.ToString(oValue), "TRUE");
			if (oValue is byte[])
				return oValue;
			if (oValue is bool)
				return (bool)oValue ? "TRUE" : "FALSE";
			if (oValue is DateTime)
				return FormatTime((DateTime)oValue);
			string szValue = Convert.ToString(oValue, CultureInfo.InvariantCulture);
			return szValue.Length == 0 ? null : szValue;
		}

		// DirectoryEntry.Properties gives large integers as IADsLargeInteger objects; SearchResult gives them as long.
		public static object ToEntryValue(string szAttr, object oValue) => oValue is long && hsLong.Contains(szAttr) ? new LargeInteger((long)oValue) : oValue;

		public static bool ValueEquals(object o1, object o2)
		{
			if (o1 is byte[] && o2 is byte[])
				return ((byte[])o1).SequenceEqual((byte[])o2);
			if (o1 is string && o2 is string)
				return Same((string)o1, (string)o2);
			return Equals(o1, o2);
		}

		public static DateTime Now()
		{
			DateTime dtNow = DateTime.UtcNow;
			return new DateTime(dtNow.Ticks - dtNow.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
		}

		private static DateTime ToUtc(DateTime dt) => dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime();

		public static string FormatTime(DateTime dt) => ToUtc(dt).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".0Z";

		public static DateTime? ParseTime(string szTime)
		{
			DateTime dt;
			DateTimeStyles eStyle = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
			string[] aFormats = { "yyyyMMddHHmmss.0Z", "yyyyMMddHHmmss.fZ", "yyyyMMddHHmmss.fffZ", "yyyyMMddHHmmssZ", "yyyyMMddHHmmss" };
			if (DateTime.TryParseExact(szTime, aFormats, CultureInfo.InvariantCulture, eStyle, out dt) || DateTime.TryParse(szTime, CultureInfo.InvariantCulture, eStyle, out dt))
				return dt;
			return null;
		}

		// Lower case without blanks around , = + (compares DNs as AD does, case-insensitively).
		public static string NormDN(string szDN)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in (szDN ?? "").Trim())
			{
				if (c == ' ' && sb.Length > 0 && ",=+".IndexOf(sb[sb.Length - 1]) >= 0)
					continue;
				while (",=+".IndexOf(c) >= 0 && sb.Length > 0 && sb[sb.Length - 1] == ' ')
					sb.Length--;
				sb.Append(char.ToLowerInvariant(c));
			}
			return sb.ToString();
		}

		private static int FirstComma(string szDN)
		{
			for (int i = 0; i < szDN.Length; i++)
				if (szDN[i] == '\\')
					i++;
				else if (szDN[i] == ',')
					return i;
			return -1;
		}

		public static string ParentDN(string szDN)
		{
			int i = FirstComma(szDN);
			return i < 0 ? "" : szDN.Substring(i + 1).Trim();
		}

		public static string Rdn(string szDN)
		{
			int i = FirstComma(szDN);
			return (i < 0 ? szDN : szDN.Substring(0, i)).Trim();
		}

		public static string RdnType(string szDN)
		{
			string szRdn = Rdn(szDN);
			int i = szRdn.IndexOf('=');
			return i <= 0 ? "" : szRdn.Substring(0, i).Trim();
		}

		public static string RdnValue(string szDN)
		{
			string szRdn = Rdn(szDN);
			return Regex.Replace(szRdn.Substring(szRdn.IndexOf('=') + 1).Trim(), @"\\(.)", "$1");
		}

		public static bool ValidDN(string szDN)
		{
			for (string sz = szDN; sz.Length > 0; sz = ParentDN(sz))
				if (RdnType(sz).Length == 0)
					return false;
			return true;
		}

		public static bool InTree(string szDN, string szTop)
		{
			string szNorm = NormDN(szDN), szNormTop = NormDN(szTop);
			return szNorm == szNormTop || szNorm.EndsWith("," + szNormTop);
		}

		// szDN lies under szOld; gives the same DN under szNew.
		public static string Rebase(string szDN, string szOld, string szNew) => NormDN(szDN) == NormDN(szOld) ? szNew : Rdn(szDN) + "," + Rebase(ParentDN(szDN), szOld, szNew);
	}
	#endregion

	#region LargeInteger: what ADSI gives for Integer8 attributes in DirectoryEntry.Properties
	internal sealed class LargeInteger : ActiveDs.IADsLargeInteger
	{
		public LargeInteger(long lValue)
		{
			HighPart = (int)(lValue >> 32);
			LowPart = unchecked((int)lValue);
		}

		public int HighPart { get; set; }
		public int LowPart { get; set; }
	}
	#endregion
}
