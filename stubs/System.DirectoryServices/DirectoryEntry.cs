// Stand-in for System.DirectoryServices.DirectoryEntry and its property/children collections (framework assembly,
// whose Mono copy throws NotImplementedException for Guid, Invoke("SetPassword") and more). Works on the data files of DsStore.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
	#region Enums and small types
	[Flags]
	public enum AuthenticationTypes
	{
		None = 0,
		Secure = 1,
		SecureSocketsLayer = 2,
		Signing = 64,
		Sealing = 128
	}

	public enum PasswordEncodingMethod
	{
		PasswordEncodingSsl = 0,
		PasswordEncodingClear = 1
	}

	public class DirectoryEntryConfiguration
	{
		public PasswordEncodingMethod PasswordEncoding { get; set; }
	}

	public class DirectoryServicesCOMException : COMException
	{
		internal DirectoryServicesCOMException(string message, int errorCode) : base(message, errorCode) { }
	}
	#endregion

	#region DirectoryEntry
	public class DirectoryEntry : IDisposable
	{
		private string szPath, szUser, szPwd;
		// Bind state: host file, text between LDAP:// and the object ("" when serverless), object identity once found.
		private string szFile, szServer, szPathDN;
		private bool bRootDse;
		private Guid oBoundGuid;
		private DsObject oSnap;
		internal Dictionary<string, List<object>> dView;
		// A child made by Children.Add and not committed yet.
		private DirectoryEntry oNewParent;
		private string szNewRdn, szNewClass;
		private PropertyCollection oProperties;
		private DirectoryEntryConfiguration oOptions;

		public DirectoryEntry() { }

		public DirectoryEntry(string path) : this(path, null, null, AuthenticationTypes.Secure) { }

		public DirectoryEntry(string path, string username, string password) : this(path, username, password, AuthenticationTypes.Secure) { }

		public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
		{
			szPath = path;
			szUser = username;
			szPwd = password;
			AuthenticationType = authenticationType;
		}

		internal DirectoryEntry(DirectoryEntry oParent, string szRdn, string szClass)
			: this(null, oParent.szUser, oParent.szPwd, oParent.AuthenticationType)
		{
			oNewParent = oParent;
			szNewRdn = szRdn;
			szNewClass = szClass;
		}

		public string Path
		{
			get { return szPath; }
			set { szPath = value; Unbind(); }
		}

		public string Username
		{
			get { return szUser; }
			set { szUser = value; Unbind(); }
		}

		public string Password
		{
			set { szPwd = value; Unbind(); }
		}

		public AuthenticationTypes AuthenticationType { get; set; }

		public string Name => oNewParent != null ? szNewRdn : Ds.Rdn(Bind().szDN);

		public Guid Guid
		{
			get
			{
				if (oNewParent != null)
					throw Ds.Err(0x8000500D);
				return Bind().oGuid;
			}
		}

		public string SchemaClassName => oNewParent != null ? szNewClass : Bind().SchemaClass;

		public PropertyCollection Properties
		{
			get
			{
				if (oProperties == null)
				{
					if (oNewParent == null)
						Bind();
					oProperties = new PropertyCollection(this);
				}
				return oProperties;
			}
		}

		public DirectoryEntries Children => new DirectoryEntries(this);

		public DirectoryEntryConfiguration Options => oOptions ?? (oOptions = new DirectoryEntryConfiguration());

		private void Unbind()
		{
			szFile = null;
			oBoundGuid = Guid.Empty;
			oSnap = null;
			dView = null;
			oProperties = null;
		}

		private DsObject Bind()
		{
			if (oSnap == null)
				Use((d, o) => Snap(d, o));
			return oSnap;
		}

		private int Snap(DsData d, DsObject o)
		{
			oSnap = new DsObject { szDN = o.szDN, oGuid = o.oGuid, dAttrs = new Dictionary<string, List<object>>(o.dAttrs, StringComparer.OrdinalIgnoreCase) };
			dView = d.View(o);
			oProperties = null;
			return 0;
		}

		// Splits LDAP://server/DN, LDAP://server, LDAP://server/<GUID=...> and serverless LDAP://DN; finds the host file.
		private void Resolve()
		{
			if (szPath == null || !szPath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
				throw Ds.Err(0x80005000);
			string szRest = szPath.Substring(7), szObject = szRest;
			int iSlash = szRest.IndexOf('/'), iName = szRest.IndexOfAny(new[] { '=', '<' });
			szServer = "";
			if ((iName < 0 || (iSlash >= 0 && iSlash < iName)) && !Ds.Same(szRest, "RootDSE"))
			{
				szServer = iSlash < 0 ? szRest : szRest.Substring(0, iSlash);
				szObject = iSlash < 0 ? "" : szRest.Substring(iSlash + 1);
			}
			string szGuid = Regex.Match(szObject, "^<GUID=([0-9a-f]{32}|[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12})>$", RegexOptions.IgnoreCase).Groups[1].Value;
			Guid oPathGuid = szGuid.Length == 0 ? Guid.Empty : szGuid.Length == 36 ? new Guid(szGuid)
				: new Guid(Enumerable.Range(0, 16).Select(i => Convert.ToByte(szGuid.Substring(2 * i, 2), 16)).ToArray());
			bRootDse = Ds.Same(szObject, "RootDSE");
			szPathDN = szObject.Length == 0 || szGuid.Length > 0 || bRootDse ? null : szObject;
			if (szServer.Length + szObject.Length == 0 || (szPathDN != null && (szPathDN.StartsWith("<") || !Ds.ValidDN(szPathDN))))
				throw Ds.Err(0x80005000);
			oBoundGuid = oPathGuid;
			szFile = szServer.Length > 0 ? Ds.FileOf(szServer) : bRootDse ? Ds.Files().OrderBy(f => f).FirstOrDefault()
				: Ds.Files().FirstOrDefault(f => Ds.Run(f, d => (oPathGuid != Guid.Empty ? d.Find(oPathGuid) : d.Find(szPathDN)) != null));
			if (szFile == null)
				throw Ds.Err(0x8007203A);
		}

		// One transaction on this entry's object: checks the credentials, finds the object (live only), runs fnWork.
		// RootDSE is read without credentials, as AD allows.
		internal T Use<T>(Func<DsData, DsObject, T> fnWork)
		{
			if (oNewParent != null)
				throw Ds.Err(0x80072030);
			if (szFile == null)
				Resolve();
			return Ds.Run(szFile, d =>
			{
				if (bRootDse)
					return fnWork(d, d.RootDse());
				if (!d.Authenticate(szUser, szPwd))
					throw Ds.Err(0x8007052E);
				DsObject o = oBoundGuid != Guid.Empty ? d.Find(oBoundGuid) : d.Find(szPathDN ?? d.szBaseDN);
				if (o == null)
					throw Ds.Err(0x80072030);
				oBoundGuid = o.oGuid;
				return fnWork(d, o);
			});
		}

		internal string PathFor(string szDN) => "LDAP://" + (szServer.Length > 0 ? szServer + "/" : "") + szDN;

		internal DirectoryEntry Copy(string szFullPath) => new DirectoryEntry(szFullPath, szUser, szPwd, AuthenticationType);

		public void CommitChanges()
		{
			if (oNewParent == null)
			{
				if (oProperties != null && oProperties.Changed.Any())
					Use((d, o) => Apply(d, o));
				return;
			}
			oNewParent.Use((d, oParent) =>
			{
				// Values given before the first commit replace the defaults a new entry gets.
				DsObject oNew = d.Create(szNewRdn + "," + oParent.szDN, szNewClass);
				foreach (PropertyValueCollection oValues in oProperties?.Changed ?? new PropertyValueCollection[0])
					if (!Ds.hsSystem.Contains(oValues.PropertyName) && !Ds.Same(oValues.PropertyName, "objectClass"))
						oNew.dAttrs.Remove(oValues.PropertyName);
				return Apply(d, oNew);
			});
			szFile = oNewParent.szFile;
			szServer = oNewParent.szServer;
			szPath = PathFor(oSnap.szDN);
			oBoundGuid = oSnap.oGuid;
			oNewParent = null;
		}

		// Sends the changed properties: the whole list after Value/Clear/[i], else each Add and Remove as AD would get them.
		private int Apply(DsData d, DsObject o)
		{
			foreach (PropertyValueCollection oValues in oProperties?.Changed ?? new PropertyValueCollection[0])
			{
				string szName = oValues.PropertyName;
				if (Ds.hsSystem.Contains(szName))
					throw Ds.Err(0x80072035);
				List<object> lValues = oValues.bReplace ? oValues.lValues.Select(v => Ds.Norm(szName, v)).Where(v => v != null).ToList()
					: new List<object>(o.Get(szName) ?? new List<object>());
				foreach (KeyValuePair<bool, object> kv in oValues.bReplace ? oValues.lChanges.Take(0) : oValues.lChanges)
				{
					object oValue = Ds.Norm(szName, kv.Value);
					int iAt = lValues.FindIndex(v => Ds.ValueEquals(v, oValue));
					if (kv.Key == (iAt >= 0))
						throw Ds.Err(kv.Key ? 0x8007200Du : 0x8007200Au);
					if (kv.Key)
						lValues.Add(oValue);
					else
						lValues.RemoveAt(iAt);
				}
				o.dAttrs[szName] = lValues;
				if (lValues.Count == 0 || Ds.Same(szName, Ds.RdnType(o.szDN)))
					o.dAttrs.Remove(szName);
			}
			o.Set("whenChanged", Ds.Now());
			d.Changed();
			return Snap(d, o);
		}

		public void DeleteTree()
		{
			Use((d, o) => { d.Delete(o); return 0; });
			Unbind();
		}

		public void Rename(string newName)
		{
			string szNewDN = Use((d, o) => { d.Rename(o, newName); return o.szDN; });
			szPath = PathFor(szNewDN);
			oSnap = null;
			oProperties = null;
		}

		public object Invoke(string methodName, params object[] args)
		{
			if (!Ds.Same(methodName, "SetPassword") || args == null || args.Length != 1)
				throw new COMException("Unknown name.", unchecked((int)0x80020006));
			string szNewPwd = args[0] as string;
			if (string.IsNullOrEmpty(szNewPwd))
				throw Ds.Err(0x800708C5);
			Use((d, o) =>
			{
				o.szPassword = szNewPwd;
				o.Set("pwdLastSet", DateTime.UtcNow.ToFileTimeUtc());
				o.Set("whenChanged", Ds.Now());
				d.Changed();
				return 0;
			});
			oSnap = null;
			return null;
		}

		public void Close()
		{
			if (oNewParent == null)
				Unbind();
		}

		public void Dispose() => Close();
	}
	#endregion

	#region DirectoryEntries: the children one level down
	public class DirectoryEntries : IEnumerable
	{
		private readonly DirectoryEntry oParent;

		internal DirectoryEntries(DirectoryEntry oEntry) => oParent = oEntry;

		public DirectoryEntry Add(string name, string schemaClassName)
		{
			oParent.Use((d, o) => 0);
			return new DirectoryEntry(oParent, name, schemaClassName);
		}

		public IEnumerator GetEnumerator() => oParent.Use((d, o) => d.Children(o).Select(x => oParent.Copy(oParent.PathFor(x.szDN))).ToList()).GetEnumerator();
	}
	#endregion

	#region PropertyCollection / PropertyValueCollection: the property cache of one entry
	public class PropertyCollection
	{
		private readonly DirectoryEntry oEntry;
		private readonly Dictionary<string, PropertyValueCollection> dValues = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

		internal PropertyCollection(DirectoryEntry oOwner) => oEntry = oOwner;

		public PropertyValueCollection this[string propertyName]
		{
			get
			{
				if (!dValues.TryGetValue(propertyName, out PropertyValueCollection oValues))
				{
					List<object> lValues = null;
					oEntry.dView?.TryGetValue(propertyName, out lValues);
					dValues[propertyName] = oValues = new PropertyValueCollection(propertyName, lValues);
				}
				return oValues;
			}
		}

		internal IEnumerable<PropertyValueCollection> Changed => dValues.Values.Where(v => v.bReplace || v.lChanges.Count > 0).ToList();
	}

	public class PropertyValueCollection : IEnumerable
	{
		internal readonly List<object> lValues;
		// Add (true) and Remove (false) sent as such on commit; bReplace sends the whole list instead (Value, Clear, [i] set).
		internal readonly List<KeyValuePair<bool, object>> lChanges = new List<KeyValuePair<bool, object>>();
		internal bool bReplace;

		internal PropertyValueCollection(string szName, List<object> lCurrent)
		{
			PropertyName = szName;
			lValues = lCurrent == null ? new List<object>() : new List<object>(lCurrent);
		}

		public string PropertyName { get; private set; }

		public int Count => lValues.Count;

		public object Value
		{
			get { return lValues.Count == 0 ? null : lValues.Count == 1 ? lValues[0] : lValues.ToArray(); }
			set
			{
				lValues.Clear();
				if (value is object[])
					lValues.AddRange((object[])value);
				else if (value != null)
					lValues.Add(value);
				bReplace = true;
			}
		}

		public object this[int index]
		{
			get { return lValues[index]; }
			set { lValues[index] = value; bReplace = true; }
		}

		public int Add(object value)
		{
			lValues.Add(value);
			lChanges.Add(new KeyValuePair<bool, object>(true, value));
			return lValues.Count - 1;
		}

		public void Remove(object value)
		{
			int iAt = lValues.FindIndex(v => Ds.ValueEquals(v, value));
			if (iAt < 0)
				throw new ArgumentException("Cannot remove the specified item because it was not found in the specified Collection.");
			lValues.RemoveAt(iAt);
			lChanges.Add(new KeyValuePair<bool, object>(false, value));
		}

		public bool Contains(object value) => lValues.Any(v => Ds.ValueEquals(v, value));

		public void Clear()
		{
			lValues.Clear();
			bReplace = true;
		}

		public IEnumerator GetEnumerator() => lValues.GetEnumerator();
	}
	#endregion
}
