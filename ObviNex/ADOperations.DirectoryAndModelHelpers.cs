/*
 * Thin static wrappers that each take their arguments as object, cast them to one concrete type,
 * and perform exactly one property read, property write or method call. The targets are directory
 * entries and searches, registry keys and settings, XML nodes, strings, list views, a SQLite
 * store, a logger and service models. Callers can hold every value as object and route each typed
 * step through here, so a wrong runtime type throws InvalidCastException inside the wrapper. No
 * member keeps state. NoInlining keeps each wrapper a separate call frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using ObbeLix;

namespace ObviNex
{
    public partial class ADOperations
    {
        /// <summary>
        /// The ReadOnlyCollectionBase cast lets one wrapper count any derived collection, such as
        /// ResultPropertyValueCollection. A collection derived from CollectionBase fails the cast
        /// and needs GetCollectionCount instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetReadOnlyCollectionCount(object collection)
        {
            return ((ReadOnlyCollectionBase)collection).Count;
        }

        /// <summary>
        /// Valid indexes run from 0 to Count - 1, with Count taken from GetReadOnlyCollectionCount;
        /// any other index throws ArgumentOutOfRangeException. A single-valued attribute sits at
        /// index 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetResultPropertyValue(object values, int index)
        {
            return ((ResultPropertyValueCollection)values)[index];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetInstallationPath(object registryValues)
        {
            return ((RegistryValues)registryValues).InstallationPath;
        }

        /// <summary>
        /// The (string) cast accepts null, so a null value stores null in CloudGUID; a non-string
        /// value throws InvalidCastException. The other model setters below follow the same rule.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetObjectTemplateCloudGuid(object template, object value)
        {
            ((ObjectTemplateModel)template).CloudGUID = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetObjectTemplateObjectType(object template, object value)
        {
            ((ObjectTemplateModel)template).ObjectType = (string)value;
        }

        /// <summary>
        /// The template goes to the service exactly as the ObjectTemplate setters in this class
        /// left it (CloudGUID, ObjectType, LocalGUID, UniqueIdentifier); the result is returned
        /// untyped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object InvokeGetObjectDetails(object client, object template)
        {
            return ((ServiceClient)client).GetObjectDetails((ObjectTemplateModel)template);
        }

        /// <summary>
        /// Pairs with GetStatusErrorMessage, which reads the message from the same kind of status
        /// model.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsStatusSuccess(object status)
        {
            return ((StatusModel)status).IsSuccess;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetUpdatePasswordCloudGuid(object model, object value)
        {
            ((UpdateUserPasswordModel)model).CloudGUID = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetUpdatePasswordUserPassword(object model, object value)
        {
            ((UpdateUserPasswordModel)model).UserPassword = (string)value;
        }

        /// <summary>
        /// The model carries whatever SetUpdatePasswordCloudGuid and SetUpdatePasswordUserPassword
        /// put on it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object InvokeUpdateUserPassword(object client, object model)
        {
            return ((ServiceClient)client).UpdateUserPassword((UpdateUserPasswordModel)model);
        }

        /// <summary>
        /// Returns a new DirectoryEntry bound to the result's path; it is IDisposable and can be
        /// released through DisposeObject.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDirectoryEntry(object searchResult)
        {
            return ((SearchResult)searchResult).GetDirectoryEntry();
        }

        /// <summary>
        /// First link of the attribute chain: Properties, then GetPropertyCollectionItem, then a
        /// value read or write, then CommitDirectoryEntry to persist writes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDirectoryEntryProperties(object entry)
        {
            return ((DirectoryEntry)entry).Properties;
        }

        /// <summary>
        /// The name indexer yields a PropertyValueCollection even for an attribute with no values,
        /// so an absent attribute reads as an empty collection rather than null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetPropertyCollectionItem(object properties, object name)
        {
            return ((PropertyCollection)properties)[(string)name];
        }

        /// <summary>
        /// Value gives null for zero values, the value itself for one, and an object[] for several;
        /// an attribute with three values yields a three-element array.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetPropertyValue(object values)
        {
            return ((PropertyValueCollection)values).Value;
        }

        /// <summary>
        /// Assigning Value replaces every cached value of the attribute, and null clears it; the
        /// directory is unchanged until CommitDirectoryEntry runs on the owning entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetPropertyValue(object values, object value)
        {
            ((PropertyValueCollection)values).Value = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CommitDirectoryEntry(object entry)
        {
            ((DirectoryEntry)entry).CommitChanges();
        }

        /// <summary>
        /// Any IDisposable is accepted; a null argument throws NullReferenceException, so optional
        /// objects need a null check first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void DisposeObject(object disposable)
        {
            ((IDisposable)disposable).Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void WriteLog(object logger, Logging.actType action, object message, object detail, Logging.resType result)
        {
            ((Logging)logger).Log(action, (string)message, (string)detail, result);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetCloudAdminPassword(object registryValues)
        {
            return ((RegistryValues)registryValues).CloudADAdminPwd;
        }

        /// <summary>
        /// CollectionBase counterpart of GetReadOnlyCollectionCount. PropertyValueCollection counts
        /// here; ResultPropertyValueCollection does not, because each derives from a different
        /// base.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetCollectionCount(object collection)
        {
            return ((CollectionBase)collection).Count;
        }

        /// <summary>
        /// Index range is 0 to GetCollectionCount(values) - 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetPropertyValueAt(object values, int index)
        {
            return ((PropertyValueCollection)values)[index];
        }

        /// <summary>
        /// Options is a DirectoryEntryConfiguration, the type SetPasswordEncoding casts to, so the
        /// two chain on one entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDirectoryEntryOptions(object entry)
        {
            return ((DirectoryEntry)entry).Options;
        }

        /// <summary>
        /// The chosen PasswordEncodingMethod (SSL or clear) governs how password methods later
        /// invoked on the entry send the password.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetPasswordEncoding(object configuration, PasswordEncodingMethod encoding)
        {
            ((DirectoryEntryConfiguration)configuration).PasswordEncoding = encoding;
        }

        /// <summary>
        /// Calls an ADSI method by name with args as object[]. Errors from the native method arrive
        /// wrapped in TargetInvocationException, and GetInnerException then exposes the cause.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object InvokeDirectoryMethod(object entry, object methodName, object args)
        {
            return ((DirectoryEntry)entry).Invoke((string)methodName, (object[])args);
        }

        /// <summary>
        /// Returns null when nothing is wrapped, so check before passing the result to
        /// GetExceptionMessage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetInnerException(object exception)
        {
            return ((Exception)exception).InnerException;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExceptionMessage(object exception)
        {
            return ((Exception)exception).Message;
        }

        /// <summary>
        /// Returns false once the enumerator has passed the last item, ending a loop over
        /// GetXmlNodeListEnumerator.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool MoveNextEnumerator(object enumerator)
        {
            return ((IEnumerator)enumerator).MoveNext();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetEncryptedPassword(object database, object value)
        {
            return ((SQLite)database).GetEncryptedPassword((string)value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetObjectTemplateLocalGuid(object template, object value)
        {
            ((ObjectTemplateModel)template).LocalGUID = (string)value;
        }

        /// <summary>
        /// Convert.ToString uses the current culture's date format, so the text differs between
        /// machines. ConvertStringToDateTime parses with the same culture, so a round trip holds
        /// only on one culture.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConvertDateTimeToString(DateTime value)
        {
            return Convert.ToString(value);
        }

        /// <summary>
        /// OpenSubKey returns null when the subkey is absent; writable false opens it read-only.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object OpenRegistrySubKey(object key, object name, bool writable)
        {
            return ((RegistryKey)key).OpenSubKey((string)name, writable);
        }

        /// <summary>
        /// When name is absent the default comes back unchanged; a missing value read with default
        /// 0 returns 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetRegistryValue(object key, object name, object defaultValue)
        {
            return ((RegistryKey)key).GetValue((string)name, defaultValue);
        }

        /// <summary>
        /// Ordinal and case-sensitive: "User" against "user" is false, so lower- or upper-case both
        /// sides first to ignore case. A null text throws NullReferenceException, while a null
        /// other returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool StringEquals(object text, object other)
        {
            return ((string)text).Equals((string)other);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetGroupLinkingAttribute(object registryValues)
        {
            return ((RegistryValues)registryValues).GroupLinkingAttribute;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetContactLinkingAttribute(object registryValues)
        {
            return ((RegistryValues)registryValues).ContactLinkingAttribute;
        }

        /// <summary>
        /// SchemaClassName is the entry's schema class, for example "user", "group" or "contact".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetSchemaClassName(object entry)
        {
            return ((DirectoryEntry)entry).SchemaClassName;
        }

        /// <summary>
        /// ToUpper and ToLower follow the current culture, while ToLowerInvariant does not. Under a
        /// Turkish culture "I".ToLower() gives a dotless i but ToLowerInvariant gives "i".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ToUpperText(object text)
        {
            return ((string)text).ToUpper();
        }

        /// <summary>
        /// The entry's objectGUID, returned as a Guid value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Guid GetDirectoryEntryGuid(object entry)
        {
            return ((DirectoryEntry)entry).Guid;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ToLowerText(object text)
        {
            return ((string)text).ToLower();
        }

        /// <summary>
        /// Convert.ToString(string) returns its argument unchanged, null included.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConvertStringToString(object text)
        {
            return Convert.ToString((string)text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsNullOrEmptyString(object text)
        {
            return string.IsNullOrEmpty((string)text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ToLowerInvariantText(object text)
        {
            return ((string)text).ToLowerInvariant();
        }

        /// <summary>
        /// File.Exists returns false, rather than throwing, for null, empty or invalid paths and
        /// for files the caller cannot access.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool FileExists(object path)
        {
            return File.Exists((string)path);
        }

        /// <summary>
        /// Load throws on a missing file or malformed XML; FileExists can check the path first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LoadXmlDocument(object document, object path)
        {
            ((XmlDocument)document).Load((string)path);
        }

        /// <summary>
        /// SelectNodes returns an empty list when nothing matches; a malformed XPath throws
        /// XPathException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object SelectXmlNodes(object node, object xpath)
        {
            return ((XmlNode)node).SelectNodes((string)xpath);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetXmlNodeListEnumerator(object nodes)
        {
            return ((XmlNodeList)nodes).GetEnumerator();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetXmlNodeInnerText(object node)
        {
            return ((XmlNode)node).InnerText;
        }

        /// <summary>
        /// Culture-sensitive search that returns -1 when absent. With "CN=Bob,OU=X" and "," it
        /// returns 6, and SubstringFrom at 6 gives ",OU=X"; passing -1 to SubstringFrom throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int IndexOfString(object text, object value)
        {
            return ((string)text).IndexOf((string)value);
        }

        /// <summary>
        /// startIndex must be 0 to Length; exactly Length yields an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object SubstringFrom(object text, int startIndex)
        {
            return ((string)text).Substring(startIndex);
        }

        /// <summary>
        /// Interprets the value as 100-nanosecond file-time ticks and returns local time. Negative
        /// values, or values past DateTime.MaxValue such as Int64.MaxValue, throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DateTime FileTimeToDateTime(long fileTime)
        {
            return DateTime.FromFileTime(fileTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetLastSyncDate(object registryValues)
        {
            return ((RegistryValues)registryValues).LastSyncDate;
        }

        /// <summary>
        /// Removes leading characters found in trimChars: "000123" trimmed of '0' gives "123". A
        /// null or empty array trims whitespace instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object TrimStartChars(object text, object trimChars)
        {
            return ((string)text).TrimStart((char[])trimChars);
        }

        /// <summary>
        /// null converts to 0, strings parse with the current culture, a non-convertible object
        /// throws InvalidCastException, and out-of-range values throw OverflowException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long ConvertToInt64(object value)
        {
            return Convert.ToInt64(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long ConvertIntToInt64(int value)
        {
            return Convert.ToInt64(value);
        }

        /// <summary>
        /// DateTime comparison uses ticks only and ignores Kind, so a UTC and a local value with
        /// the same clock reading compare equal; IsBeforeDateTime behaves likewise.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsBeforeOrEqual(DateTime first, DateTime second)
        {
            return first <= second;
        }

        /// <summary>
        /// "42" gives 42; null throws ArgumentNullException, non-numeric text FormatException, and
        /// values outside Int32 OverflowException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ParseInt(object text)
        {
            return int.Parse((string)text);
        }

        /// <summary>
        /// With Tombstone true the searcher also returns deleted objects, so results can include
        /// entries no longer live.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetSearcherTombstone(object searcher, bool value)
        {
            ((DirectorySearcher)searcher).Tombstone = value;
        }

        /// <summary>
        /// Ordinal, case-sensitive match; a null value throws ArgumentNullException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool StringContains(object text, object value)
        {
            return ((string)text).Contains((string)value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetCloudSubOUUsers(object registryValues)
        {
            return ((RegistryValues)registryValues).CloudSubOUUsers;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetCloudSubOUGroups(object registryValues)
        {
            return ((RegistryValues)registryValues).CloudSubOUGroups;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetCloudSubOUContacts(object registryValues)
        {
            return ((RegistryValues)registryValues).CloudSubOUContacts;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDefaultSuffix(object registryValues)
        {
            return ((RegistryValues)registryValues).DefaultSuffix;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDirectoryEntryChildren(object entry)
        {
            return ((DirectoryEntry)entry).Children;
        }

        /// <summary>
        /// Creates the child only in the cache; it reaches the directory on CommitDirectoryEntry.
        /// The name carries its RDN prefix, for example "CN=NewGroup".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object AddDirectoryEntry(object children, object name, object schemaClassName)
        {
            return ((DirectoryEntries)children).Add((string)name, (string)schemaClassName);
        }

        /// <summary>
        /// Blocks the calling thread for the full interval, including a UI thread running the form.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SleepThread(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        /// <summary>
        /// Throws ActiveDirectoryObjectNotFoundException when no controller matches the context.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDomainController(object context)
        {
            return DomainController.GetDomainController((DirectoryContext)context);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DateTime GetDomainControllerTime(object controller)
        {
            // The controller's own clock, read remotely, which can differ from the local clock.
            return ((DomainController)controller).CurrentTime;
        }

        /// <summary>
        /// Path, AuthenticationType, Username and Password together decide how the entry binds on
        /// its next directory access.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetDirectoryEntryPath(object entry, object path)
        {
            ((DirectoryEntry)entry).Path = (string)path;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetDirectoryEntryAuthenticationType(object entry, AuthenticationTypes authenticationType)
        {
            ((DirectoryEntry)entry).AuthenticationType = authenticationType;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetDirectoryEntryUsername(object entry, object username)
        {
            ((DirectoryEntry)entry).Username = (string)username;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetDirectoryEntryPassword(object entry, object password)
        {
            ((DirectoryEntry)entry).Password = (string)password;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long GetDateTimeFromLargeInteger2(object largeInteger)
        {
            return GetDateTimeFromLargeInteger(largeInteger);
        }

        /// <summary>
        /// LowPart is a signed int, so a 64-bit value is HighPart * 2^32 + (uint)LowPart: HighPart
        /// 1 with LowPart -1 gives 4294967296 + 4294967295 = 8589934591.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetLargeIntegerLowPart(object largeInteger)
        {
            return ((ActiveDs.IADsLargeInteger)largeInteger).LowPart;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetLargeIntegerHighPart(object largeInteger)
        {
            return ((ActiveDs.IADsLargeInteger)largeInteger).HighPart;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FindOneResult(object searcher)
        {
            // FindOne returns null when nothing matches the filter.
            return ((DirectorySearcher)searcher).FindOne();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetStringLength(object text)
        {
            return ((string)text).Length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetRandomNext(object random, int maxValue)
        {
            // Yields 0 to maxValue - 1, so with maxValue from GetStringLength every result is a
            // valid GetCharAt index; 0 returns 0 and a negative value throws.
            return ((Random)random).Next(maxValue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static char GetCharAt(object text, int index)
        {
            return ((string)text)[index];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatObjects(object first, object second)
        {
            // Nulls concatenate as nothing and other objects through ToString: "CN=" with 5 gives
            // "CN=5".
            return string.Concat(first, second);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetSearchResultAt(object results, int index)
        {
            return ((SearchResultCollection)results)[index];
        }

        /// <summary>
        /// DeleteTree removes the entry and all its descendants on the server at once, with no
        /// CommitDirectoryEntry involved.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void DeleteDirectoryTree(object entry)
        {
            ((DirectoryEntry)entry).DeleteTree();
        }

        /// <summary>
        /// newName is a full RDN with its prefix, for example "CN=NewName".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RenameDirectoryEntry(object entry, object newName)
        {
            ((DirectoryEntry)entry).Rename((string)newName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int AddPropertyValue(object values, object value)
        {
            // Returns the index of the added value; it is cached until CommitDirectoryEntry.
            return ((PropertyValueCollection)values).Add(value);
        }

        /// <summary>
        /// Throws ArgumentException when the value is not present, so PropertyValuesContain can
        /// guard the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemovePropertyValue(object values, object value)
        {
            ((PropertyValueCollection)values).Remove(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetListViewItems(object listView)
        {
            return ((ListView)listView).Items;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ClearListViewItems(object items)
        {
            ((ListView.ListViewItemCollection)items).Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ClearDictionary(object dictionary)
        {
            ((Dictionary<string, string>)dictionary).Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object AddListViewItem(object items, object item)
        {
            // Returns the same ListViewItem that was added.
            return ((ListView.ListViewItemCollection)items).Add((ListViewItem)item);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetListViewItemAt(object items, int index)
        {
            return ((ListView.ListViewItemCollection)items)[index];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetListViewItemChecked(object item, bool value)
        {
            ((ListViewItem)item).Checked = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetObjSyncCreateRegex(object registryValues)
        {
            return ((RegistryValues)registryValues).ObjSyncCreateRegex;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GenerateXeger(object xeger)
        {
            // Returns a random string matching the pattern the Xeger was built with, such as the
            // one from GetObjSyncCreateRegex.
            return ((Fare.Xeger)xeger).Generate();
        }

        /// <summary>
        /// Matching uses the values' Equals, so "abc" does not match "ABC".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool PropertyValuesContain(object values, object value)
        {
            return ((PropertyValueCollection)values).Contains(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DateTime ConvertStringToDateTime(object text)
        {
            return Convert.ToDateTime((string)text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsBeforeDateTime(DateTime first, DateTime second)
        {
            return first < second;
        }

        /// <summary>
        /// Replaces every ordinal occurrence; a null newValue deletes them, and an empty oldValue
        /// throws ArgumentException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ReplaceString(object text, object oldValue, object newValue)
        {
            return ((string)text).Replace((string)oldValue, (string)newValue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetMapObjectLocalGuid(object model, object value)
        {
            ((MapObjectModel)model).LocalGUID = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetMapObjectUniqueIdentifier(object model, object value)
        {
            ((MapObjectModel)model).UniqueIdentifier = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetMapObjectObjectType(object model, object value)
        {
            ((MapObjectModel)model).ObjectType = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object InvokeMapExternalObject(object client, object model)
        {
            // The model holds what the SetMapObject setters assigned.
            return ((ServiceClient)client).MapExternalObject((MapObjectModel)model);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCreateObjectCommonName(object model, object value)
        {
            ((CreateObjectModel)model).CommonName = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCreateObjectUserPassword(object model, object value)
        {
            ((CreateObjectModel)model).UserPassword = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCreateObjectSamAccountName(object model, object value)
        {
            ((CreateObjectModel)model).SAMAccountName = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCreateObjectGroupType(object model, object value)
        {
            ((CreateObjectModel)model).GroupType = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCreateObjectUserPrincipalName(object model, object value)
        {
            ((CreateObjectModel)model).UserPrincipalName = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCreateObjectSuffix(object model, object value)
        {
            ((CreateObjectModel)model).Suffix = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object InvokeCreateObject(object client, object model)
        {
            // The model holds what the SetCreateObject setters assigned.
            return ((ServiceClient)client).CreateObject((CreateObjectModel)model);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetObjectTemplateCloudGuid(object template)
        {
            return ((ObjectTemplateModel)template).CloudGUID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetObjectTemplateUniqueIdentifier(object template)
        {
            return ((ObjectTemplateModel)template).UniqueIdentifier;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetStatusErrorMessage(object status)
        {
            return ((StatusModel)status).ErrorMessage;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetObjectTemplateLocalGuid(object template)
        {
            return ((ObjectTemplateModel)template).LocalGUID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetObjectTemplateUniqueIdentifier(object template, object value)
        {
            ((ObjectTemplateModel)template).UniqueIdentifier = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetDeleteObjectLocalGuid(object model, object value)
        {
            ((DeleteObjectModel)model).LocalGUID = (string)value;
        }
    }
}
