// Stand-in for System.DirectoryServices.DirectorySearcher and its result types (framework assembly): searches the data
// files of DsStore.cs with a real RFC 4515 filter parser/evaluator, base/one-level/subtree scope and ranged attribute reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
	public enum SearchScope
	{
		Base = 0,
		OneLevel = 1,
		Subtree = 2
	}

	#region DirectorySearcher
	public class DirectorySearcher : IDisposable
	{
		private readonly DirectoryEntry oRoot;
		private string szFilter = "(objectClass=*)";

		public DirectorySearcher(DirectoryEntry searchRoot)
		{
			oRoot = searchRoot;
			PropertiesToLoad = new StringCollection();
			SearchScope = SearchScope.Subtree;
		}

		public string Filter
		{
			get { return szFilter; }
			set { szFilter = string.IsNullOrEmpty(value) ? "(objectClass=*)" : value; }
		}

		public StringCollection PropertiesToLoad { get; private set; }
		public SearchScope SearchScope { get; set; }
		public int PageSize { get; set; }
		public int SizeLimit { get; set; }
		public bool Tombstone { get; set; }

		public SearchResult FindOne()
		{
			SearchResultCollection oResults = Find(1);
			return oResults.Count == 0 ? null : oResults[0];
		}

		public SearchResultCollection FindAll() => Find(int.MaxValue);

		private SearchResultCollection Find(int iMax)
		{
			DsFilter oFilter = DsFilter.Parse(szFilter);
			// Without paging AD stops at 1000 results (MaxPageSize).
			int iLimit = Math.Min(iMax, Math.Min(SizeLimit > 0 ? SizeLimit : int.MaxValue, PageSize > 0 ? int.MaxValue : 1000));
			return new SearchResultCollection(oRoot.Use((d, oBase) =>
			{
				List<SearchResult> lResults = new List<SearchResult>();
				string szBase = Ds.NormDN(oBase.szDN);
				foreach (DsObject o in d.lObjects)
				{
					if (lResults.Count >= iLimit)
						break;
					if (o.bDeleted && !Tombstone)
						continue;
					bool bInScope = SearchScope == SearchScope.Base ? Ds.NormDN(o.szDN) == szBase
						: SearchScope == SearchScope.OneLevel ? Ds.NormDN(Ds.ParentDN(o.szDN)) == szBase
						: Ds.InTree(o.szDN, oBase.szDN);
					if (bInScope && oFilter.Match(d, o))
						lResults.Add(new SearchResult(oRoot, d, o, PropertiesToLoad));
				}
				return lResults;
			}));
		}

		public void Dispose() { }
	}
	#endregion

	#region Results
	public class SearchResultCollection : ReadOnlyCollectionBase, IDisposable
	{
		internal SearchResultCollection(List<SearchResult> lFound) => InnerList.AddRange(lFound);
		public SearchResult this[int index] => (SearchResult)InnerList[index];
		public void Dispose() { }
	}

	public class SearchResult
	{
		private readonly DirectoryEntry oRoot;

		internal SearchResult(DirectoryEntry oSearchRoot, DsData d, DsObject o, StringCollection oLoad)
		{
			oRoot = oSearchRoot;
			Path = oRoot.PathFor(o.szDN);
			Properties = new ResultPropertyCollection();
			foreach (string szName in oLoad.Count == 0 ? d.Names(o) : oLoad.Cast<string>())
			{
				int iRange = szName.IndexOf(";range=", StringComparison.OrdinalIgnoreCase);
				if (iRange < 0)
				{
					List<object> lValues = d.Values(o, szName);
					if (lValues.Count > 0)
						Properties.dValues[szName] = new ResultPropertyValueCollection(lValues);
					continue;
				}
				// Ranged read "attr;range=lo-hi": AD answers "attr;range=lo-hi", or "attr;range=lo-*" for the last slice.
				string szAttr = szName.Substring(0, iRange);
				string[] aRange = szName.Substring(iRange + 7).Split('-');
				int iLow = int.Parse(aRange[0]), iHigh = aRange[1] == "*" ? int.MaxValue : int.Parse(aRange[1]);
				List<object> lAll = d.Values(o, szAttr);
				if (iLow > 0 && iLow >= lAll.Count)
					throw Ds.Err(0x80072020);
				iHigh = Math.Min(Math.Min(iHigh, iLow + 1499), lAll.Count - 1);
				if (iHigh >= iLow)
					Properties.dValues[szAttr + ";range=" + iLow + "-" + (iHigh == lAll.Count - 1 ? "*" : iHigh.ToString())]
						= new ResultPropertyValueCollection(lAll.GetRange(iLow, iHigh - iLow + 1));
			}
			Properties.dValues["adspath"] = new ResultPropertyValueCollection(new List<object> { Path });
		}

		public string Path { get; private set; }
		public ResultPropertyCollection Properties { get; private set; }

		public DirectoryEntry GetDirectoryEntry() => oRoot.Copy(Path);
	}

	public class ResultPropertyCollection
	{
		internal readonly Dictionary<string, ResultPropertyValueCollection> dValues = new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

		public ResultPropertyValueCollection this[string name]
		{
			get { return dValues.TryGetValue(name, out ResultPropertyValueCollection oValues) ? oValues : new ResultPropertyValueCollection(new List<object>()); }
		}
	}

	public class ResultPropertyValueCollection : ReadOnlyCollectionBase
	{
		internal ResultPropertyValueCollection(List<object> lFound) => InnerList.AddRange(lFound);
		public object this[int index] => InnerList[index];
	}
	#endregion

	#region DsFilter: RFC 4515 search filter
	internal sealed class DsFilter
	{
		private const string szBitAnd = "1.2.840.113556.1.4.803", szBitOr = "1.2.840.113556.1.4.804", szInChain = "1.2.840.113556.1.4.1941";
		private char cOp;
		private List<DsFilter> lSub;
		private string szAttr, szRule, szValue;
		private byte[] aValue;
		private List<string> lParts;

		public static DsFilter Parse(string szText)
		{
			string szFilter = szText.Trim();
			if (!szFilter.StartsWith("("))
				szFilter = "(" + szFilter + ")";
			try
			{
				int i = 0;
				DsFilter oFilter = Item(szFilter, ref i);
				if (i != szFilter.Length)
					throw new FormatException();
				return oFilter;
			}
			catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentOutOfRangeException || e is OverflowException)
			{
				throw new ArgumentException("The " + szText + " search filter is invalid.");
			}
		}

		private static DsFilter Item(string s, ref int i)
		{
			if (s[i++] != '(')
				throw new FormatException();
			DsFilter f = new DsFilter { cOp = s[i] };
			if ("&|!".IndexOf(f.cOp) >= 0)
			{
				f.lSub = new List<DsFilter>();
				for (i++; s[i] != ')'; )
					f.lSub.Add(Item(s, ref i));
				if (f.lSub.Count == 0 || (f.cOp == '!' && f.lSub.Count != 1))
					throw new FormatException();
			}
			else
			{
				int iStart = i;
				while ("=<>~:()".IndexOf(s[i]) < 0)
					i++;
				f.szAttr = s.Substring(iStart, i - iStart).Trim();
				if (s[i] == ':')
				{
					// attr[:dn][:rule]:=value
					int iAssign = s.IndexOf(":=", i, StringComparison.Ordinal);
					string[] aRule = s.Substring(i + 1, Math.Max(0, iAssign - i - 1)).Split(':');
					f.szRule = aRule[aRule.Length - 1];
					f.cOp = 'x';
					i = iAssign + 2;
				}
				else
				{
					f.cOp = s[i];
					if (f.cOp != '=' && s[++i] != '=' || "()".IndexOf(f.cOp) >= 0)
						throw new FormatException();
					i++;
				}
				if (f.szAttr.Length == 0)
					throw new FormatException();
				iStart = i;
				while (s[i] != ')')
					if (s[i++] == '(')
						throw new FormatException();
				string szRaw = s.Substring(iStart, i - iStart);
				if (f.cOp == '=' && szRaw == "*")
					f.cOp = 'p';
				else if (f.cOp == '=' && szRaw.Contains("*"))
				{
					f.cOp = 's';
					f.lParts = szRaw.Split('*').Select(p => Encoding.UTF8.GetString(Unescape(p)).ToLowerInvariant()).ToList();
				}
				else
				{
					f.aValue = Unescape(szRaw);
					f.szValue = Encoding.UTF8.GetString(f.aValue);
				}
			}
			i++;
			return f;
		}

		// RFC 4515 escapes \XX (\2a \28 \29 \5c \00) to bytes; a lone backslash makes the filter invalid.
		private static byte[] Unescape(string szRaw)
		{
			if (Regex.IsMatch(szRaw, @"\\(?![0-9a-fA-F]{2})"))
				throw new FormatException();
			return Regex.Split(szRaw, @"(\\[0-9a-fA-F]{2})")
				.SelectMany(p => p.StartsWith("\\") ? new[] { Convert.ToByte(p.Substring(1), 16) } : Encoding.UTF8.GetBytes(p)).ToArray();
		}

		public bool Match(DsData d, DsObject o)
		{
			switch (cOp)
			{
				case '&': return lSub.All(f => f.Match(d, o));
				case '|': return lSub.Any(f => f.Match(d, o));
				case '!': return !lSub[0].Match(d, o);
				case 'p': return Ds.Same(szAttr, "objectClass") || d.Values(o, szAttr).Count > 0;
			}
			if (cOp == 'x' && szRule == szInChain)
				return InChain(d, o, new HashSet<string>());
			return d.Values(o, szAttr).Any(Test);
		}

		// LDAP_MATCHING_RULE_IN_CHAIN: follows the DN-valued attribute (memberOf, member, ...) up to the asserted DN.
		private bool InChain(DsData d, DsObject o, HashSet<string> hsSeen)
		{
			foreach (string szDN in d.Values(o, szAttr).OfType<string>())
			{
				if (Ds.NormDN(szDN) == Ds.NormDN(szValue))
					return true;
				DsObject oNext = hsSeen.Add(Ds.NormDN(szDN)) ? d.Find(szDN) : null;
				if (oNext != null && InChain(d, oNext, hsSeen))
					return true;
			}
			return false;
		}

		private bool Test(object oValue)
		{
			if (cOp == 's')
			{
				string szText = Text(oValue).ToLowerInvariant();
				int iAt = lParts[0].Length, iLast = lParts.Count - 1;
				if (!szText.StartsWith(lParts[0], StringComparison.Ordinal))
					return false;
				for (int p = 1; p < iLast; p++)
				{
					int iFound = lParts[p].Length == 0 ? iAt : szText.IndexOf(lParts[p], iAt, StringComparison.Ordinal);
					if (iFound < 0)
						return false;
					iAt = iFound + lParts[p].Length;
				}
				return szText.Length - lParts[iLast].Length >= iAt && szText.EndsWith(lParts[iLast], StringComparison.Ordinal);
			}
			if (cOp == 'x' && szRule != "" && szRule != "dn")
			{
				long lAssert;
				if ((szRule != szBitAnd && szRule != szBitOr) || !(oValue is int || oValue is long) || !long.TryParse(szValue, out lAssert))
					return false;
				long lValue = oValue is int ? (uint)(int)oValue : (long)oValue;
				return szRule == szBitAnd ? (lValue & lAssert) == lAssert : (lValue & lAssert) != 0;
			}
			int? iCmp = Compare(oValue);
			if (iCmp == null)
				return false;
			return cOp == '>' ? iCmp >= 0 : cOp == '<' ? iCmp <= 0 : iCmp == 0;
		}

		private int? Compare(object oValue)
		{
			if (oValue is byte[])
				return cOp != '>' && cOp != '<' && aValue.SequenceEqual((byte[])oValue) ? 0 : (int?)null;
			if (oValue is int || oValue is long)
			{
				long lAssert;
				if (!long.TryParse(szValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out lAssert))
					return null;
				if (oValue is int && lAssert > int.MaxValue && lAssert <= uint.MaxValue)
					lAssert = unchecked((int)lAssert);
				return Convert.ToInt64(oValue).CompareTo(lAssert);
			}
			if (oValue is DateTime)
			{
				DateTime? dtAssert = Ds.ParseTime(szValue);
				return dtAssert == null ? (int?)null : ((DateTime)oValue).CompareTo(dtAssert.Value);
			}
			string szText = Text(oValue);
			if (Ds.Same(szAttr, "objectCategory") && szValue.IndexOf('=') < 0)
			{
				string szCat;
				return string.Compare(szText.IndexOf('=') < 0 ? szText : Ds.RdnValue(szText),
					Ds.dCategory.TryGetValue(szValue, out szCat) ? szCat : szValue, StringComparison.OrdinalIgnoreCase);
			}
			if (Ds.hsDN.Contains(szAttr))
				return string.CompareOrdinal(Ds.NormDN(szText), Ds.NormDN(szValue));
			return string.Compare(szText, szValue, StringComparison.OrdinalIgnoreCase);
		}

		private static string Text(object oValue)
		{
			if (oValue is bool)
				return (bool)oValue ? "TRUE" : "FALSE";
			if (oValue is DateTime)
				return Ds.FormatTime((DateTime)oValue);
			return oValue is byte[] ? "" : Convert.ToString(oValue, CultureInfo.InvariantCulture);
		}
	}
	#endregion
}
