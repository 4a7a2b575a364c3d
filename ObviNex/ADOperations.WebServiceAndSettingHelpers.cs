/*
 * Removes a user from the cloud directory through the web-service client, forwards lookups and
 * mapping requests to that client, and provides many static one-line helpers. Each helper takes
 * untyped object arguments, casts them to one concrete type (RegistryValues, RegistryKey,
 * DirectorySearcher, Process, string and others) and performs a single member access or library
 * call. A wrong argument type therefore surfaces as an InvalidCastException inside the helper
 * rather than at the caller. The instance methods share the serviceClient and log fields. The
 * directory-search helpers only work in order: set the filter and page size, add names to the
 * properties to load, call FindAll, then enumerate the results and read their properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Net;
using Newtonsoft.Json;
using ObbeLix;

namespace ObviNex
{
    public partial class ADOperations
    {
        /// <summary>
        /// Deletes the cloud counterpart of a local directory object in two service calls: it first
        /// looks the object up by local GUID and type to learn its CloudGUID, then sends a delete
        /// request keyed by the same local GUID and type. The cloud GUID is written to
        /// szCloudUserGUID as soon as the lookup succeeds, so the caller gets it even when the
        /// delete itself fails. It returns true only when both calls report IsSuccess; a failed
        /// lookup, a failed delete or any exception gives false. Failures other than exceptions are
        /// not logged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool DeleteCloudUserExt(string szObjectGUID, string szLoggingUserName, string szObjectType, bool bLoggingEnabled, ref string szCloudUserGUID)
        {
            ObjectTemplateModel stSearchCriteria;
            ObjectResponseModel stObject;
            StatusModel stStatusModel;
            bool bReturn = false;
            try
            {
                DeleteObjectModel stDeleteObject;

                // The same template object is used for the lookup and then also receives the
                // CloudGUID, so stSearchCriteria and stCriteria refer to one instance.
                ObjectTemplateModel stCriteria = new ObjectTemplateModel();
                SetObjectTemplateLocalGuid(stCriteria, szObjectGUID);
                SetObjectTemplateObjectType(stCriteria, szObjectType);

                stSearchCriteria = stCriteria;
                stObject = serviceClient.GetObjectDetails(stSearchCriteria);
                // If the lookup fails, the method returns before the ref parameter is assigned, so
                // szCloudUserGUID keeps whatever value the caller passed in.
                if (!stObject.IsSuccess)
                {
                    return bReturn;
                }
                else
                {
                    szCloudUserGUID = stObject.CloudGUID;
                    stSearchCriteria.CloudGUID = szCloudUserGUID;
                }
                // The delete request is built from the local GUID and object type again, not from
                // the cloud GUID just found.
                stDeleteObject = new DeleteObjectModel();
                SetDeleteObjectLocalGuid(stDeleteObject, szObjectGUID);
                SetObjectType(stDeleteObject, szObjectType);
                stStatusModel = serviceClient.DeleteObject(stDeleteObject);
                if (stStatusModel.IsSuccess)
                {
                    bReturn = true;
                    // Logging needs both the flag and a non-null log, so a missing logger never
                    // turns a successful delete into an exception.
                    if ((bLoggingEnabled == true) && (log != null))
                    {
                        // The unique identifier comes from the lookup response, so the message
                        // names the object as the service described it before deletion.
                        log.Log(Logging.actType.UserDeleteSync, szLoggingUserName, szCloudUserGUID, Logging.resType.Success, 
                            "DELETED CLOUD USER " + (string)GetObjectTemplateUniqueIdentifier(stObject) + " VIA HC API");
                    }
                }
                else
                {
                    return bReturn;
                }
            }
            catch (Exception ex)
            {
                // Any exception from either service call or from logging ends here, and the method
                // reports failure instead of rethrowing.
                bReturn = false;
                if ((bLoggingEnabled == true) && (log != null))
                {
                    // The "Remove: " prefixes set exception entries apart from the success entry.
                    // If the exception came before the lookup result was read, the cloud GUID
                    // shown is the caller's original value.
                    log.Log(Logging.actType.UserDeleteSync, "Remove: " + szLoggingUserName, "Remove: " + szCloudUserGUID, Logging.resType.Exception, ex.Message);
                }
            }
            return bReturn;
        }

        /// <summary>
        /// Returns an object containing the details of the object found that matches the search criteria, if no object is found ResultCode is 0
        /// </summary>
        /// <param name="searchCriteria">the details the search will match against AD</param>
        /// <returns>An object containing details of any matching objects based on the search criteria</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ObbeLix.ObjectResponseModel GetObjectDetails(ObjectTemplateModel searchCriteria)
        {
            // Passes the criteria to the service client unchanged and returns its response, so any
            // error handling is left to the caller, who checks the response fields.
            return serviceClient.GetObjectDetails(searchCriteria);
        }


        /// <summary>
        /// Maps an external object and returns the details of the resulting object
        /// </summary>
        /// <param name="searchCriteria">the details of the object to map</param>
        /// <returns>An object containing details of the mapped object</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ObbeLix.ObjectResponseModel MapExternalObject(MapObjectModel searchCriteria)
        {
            // Forwards the mapping request unchanged, and the response is returned as the service
            // produced it.
            return serviceClient.MapExternalObject(searchCriteria);
        }

        /// <summary>
        /// Returns an object containing a collection of objects, all of which match the details passed in via the searchCriteria param, if no objects are found, ResultCode = 0
        /// </summary>
        /// <param name="searchCriteria">Details will be matched against AD, the details that can be searched for must be under the MideLix API documentation</param>
        /// <returns>An object containing a collection of objects, all of which match the details specified in the argument</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ObbeLix.ObjectListModel GetObjectsList(ObjectTemplateModel searchCriteria)
        {
            // Forwards the search to the service client and returns its list response as is,
            // without filtering or paging here.
            return serviceClient.GetObjectsList(searchCriteria);
        }

        /// <summary>
        /// GetDefaultDomains - Returns the cloud directory holding the default domains
        /// </summary>
        /// <returns>the cloud directory returned by the service</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ObbeLix.CloudDirectory GetDefaultDomains()
        {
            // Fetches the domain suffix data from the service client and returns it as the
            // default-domains directory.
            return serviceClient.GetDomainSuffix();
        }

        /// <summary>
        /// Reads an ANSI string from unmanaged memory up to its first null byte, so the pointer
        /// must address a null-terminated buffer. A zero pointer yields null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object PtrToAnsiString(IntPtr pointer)
        {
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pointer);
        }

        /// <summary>
        /// Casts the database to SQLite and each text argument to string, then returns that
        /// object's own success flag for the iteration entry. Passing a non-string value throws
        /// before anything is written.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool LogIterationDetails(object database, int iterationId, object action, int objectCount, object value1, object value2, object value3, object value4, object value5, object value6)
        {
            return ((SQLite)database).LogIterationActionDetails(iterationId, (string)action, objectCount, (string)value1, (string)value2, (string)value3, (string)value4, (string)value5, (string)value6);
        }

        /// <summary>
        /// Closes the SQLite connection held by the object. The caller must not use that database
        /// object after this call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CloseDatabase(object database)
        {
            ((SQLite)database).Close();
        }

        /// <summary>
        /// Gives UTC time, which stays free of daylight-saving jumps, in contrast to GetLocalNow.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DateTime GetUtcNow()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// The argument must be a ServiceController; the result is its short service name, not the
        /// display name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetServiceName(object service)
        {
            return ((System.ServiceProcess.ServiceController)service).ServiceName;
        }

        /// <summary>
        /// string.Concat treats null parts as empty, so Concat of "a", null and "c" gives "ac"
        /// instead of throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object JoinThreeStrings(object first, object second, object third)
        {
            return string.Concat((string)first, (string)second, (string)third);
        }

        /// <summary>
        /// Reads one WMI property by name from a management object. An unknown property name makes
        /// the WMI library throw rather than return null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetWmiPropertyValue(object managementObject, object propertyName)
        {
            return ((System.Management.ManagementBaseObject)managementObject).GetPropertyValue((string)propertyName);
        }

        /// <summary>
        /// Throws ArgumentException if no process with that id is running, so callers need the id
        /// of a live process.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetProcessById(int processId)
        {
            return System.Diagnostics.Process.GetProcessById(processId);
        }

        /// <summary>
        /// Returns the paged memory size in bytes as captured by the Process object; the figure is
        /// a snapshot that changes only when the object is refreshed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long GetPagedMemorySize(object process)
        {
            return ((System.Diagnostics.Process)process).PagedMemorySize64;
        }

        /// <summary>
        /// Returns non-paged system memory in bytes, with the same snapshot behaviour as the paged
        /// figure above.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long GetNonpagedSystemMemorySize(object process)
        {
            return ((System.Diagnostics.Process)process).NonpagedSystemMemorySize64;
        }

        /// <summary>
        /// Writes one formatted console line; the format may refer only to placeholders {0} and
        /// {1}.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void WriteConsoleLine(object format, object arg0, object arg1)
        {
            Console.WriteLine((string)format, arg0, arg1);
        }

        /// <summary>
        /// Opens the named subkey read-only; a missing subkey yields null, which callers must check
        /// before reading values.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object OpenRegistrySubKey(object key, object name)
        {
            return ((Microsoft.Win32.RegistryKey)key).OpenSubKey((string)name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetRegistryValue(object key, object name)
        {
            // Returns the raw registry value as an object, or null if the name is absent. A DWORD
            // arrives as a boxed int and a string value as a string, which is why the converters
            // below exist.
            return ((Microsoft.Win32.RegistryKey)key).GetValue((string)name);
        }

        /// <summary>
        /// This setter and the string setters that follow cast with (string), so null is stored as
        /// null but any non-string value throws InvalidCastException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetInstallationPath(object values, object value)
        {
            ((RegistryValues)values).InstallationPath = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetPwdStoringAttribute(object values, object value)
        {
            ((RegistryValues)values).PwdStoringAttribute = (string)value;
        }

        /// <summary>
        /// Releases the registry handle. Subkeys opened from this key are separate handles and need
        /// their own close.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CloseRegistryKey(object key)
        {
            ((Microsoft.Win32.RegistryKey)key).Close();
        }

        /// <summary>
        /// Despite the name, this takes a format and two arguments; a placeholder such as {2}
        /// throws FormatException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FormatThreeArgs(object format, object arg0, object arg1)
        {
            return string.Format((string)format, arg0, arg1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetLocalAdDomain(object values, object value)
        {
            ((RegistryValues)values).LocalADDomain = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetLocalAdRootPath(object values, object value)
        {
            ((RegistryValues)values).LocalADRootPath = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetLocalAdAdmin(object values, object value)
        {
            ((RegistryValues)values).LocalADAdmin = (string)value;
        }

        /// <summary>
        /// Hands the value to DecStr and returns its result without casting, so the caller casts it
        /// before passing it to a setter.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object DecryptString(object value)
        {
            return DecStr(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetLocalAdAdminPwd(object values, object value)
        {
            ((RegistryValues)values).LocalADAdminPwd = (string)value;
        }

        /// <summary>
        /// Convert.ToInt32 accepts a boxed int, a numeric string such as "1", or null, which gives
        /// 0. Non-numeric text throws FormatException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ToInt32Value(object value)
        {
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Takes an already converted int, such as the result of ToInt32Value, instead of the raw
        /// registry object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetLocalSsl(object values, int value)
        {
            ((RegistryValues)values).LocalSSL = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetConnectorType(object values, int value)
        {
            ((RegistryValues)values).ConnectorType = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetUserLinkingAttribute(object values, object value)
        {
            ((RegistryValues)values).UserLinkingAttribute = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetGroupLinkingAttribute(object values, object value)
        {
            ((RegistryValues)values).GroupLinkingAttribute = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetContactLinkingAttribute(object values, object value)
        {
            ((RegistryValues)values).ContactLinkingAttribute = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetLogType(object values, object value)
        {
            ((RegistryValues)values).LogType = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetLogPath(object values, object value)
        {
            ((RegistryValues)values).LogPath = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetPushType(object values, object value)
        {
            ((RegistryValues)values).PushType = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetPushUrl(object values, object value)
        {
            ((RegistryValues)values).PushURL = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetSecurityKey(object values, object value)
        {
            ((RegistryValues)values).SecurityKey = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCloudAdDomain(object values, object value)
        {
            ((RegistryValues)values).CloudADDomain = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCloudAdAdmin(object values, object value)
        {
            ((RegistryValues)values).CloudADAdmin = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCloudAdAdminPwd(object values, object value)
        {
            ((RegistryValues)values).CloudADAdminPwd = (string)value;
        }

        /// <summary>
        /// Convert.ToString turns null into an empty string and a boxed number such as 443 into
        /// "443", so the result can be cast to string safely.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ToStringValue(object value)
        {
            return Convert.ToString(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetUniversalGroupDn(object values, object value)
        {
            ((RegistryValues)values).UniversalGroupDN = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetObjSyncCreateRegex(object values, object value)
        {
            ((RegistryValues)values).ObjSyncCreateRegex = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetLastSyncDate(object values, object value)
        {
            ((RegistryValues)values).LastSyncDate = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCloudSsl(object values, int value)
        {
            ((RegistryValues)values).CloudSSL = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCloudAdRootPath(object values, object value)
        {
            ((RegistryValues)values).CloudADRootPath = (string)value;
        }

        /// <summary>
        /// String equality here compares by value and ordinally, and two nulls count as equal, so
        /// IsNotEqualString(null, null) is false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsNotEqualString(object first, object second)
        {
            return (string)first != (string)second;
        }

        /// <summary>
        /// Produces a new char array, typically fed to SplitString as the separator set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ToCharArray(object value)
        {
            return ((string)value).ToCharArray();
        }

        /// <summary>
        /// Splits on every listed character; consecutive separators produce empty entries, so
        /// "a;;b" with ';' gives "a", "", "b".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object SplitString(object value, object separators)
        {
            return ((string)value).Split((char[])separators);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCloudSubOuUsers(object values, object value)
        {
            ((RegistryValues)values).CloudSubOUUsers = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCloudSubOuGroups(object values, object value)
        {
            ((RegistryValues)values).CloudSubOUGroups = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCloudSubOuContacts(object values, object value)
        {
            ((RegistryValues)values).CloudSubOUContacts = (string)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetDefaultSuffix(object values, object value)
        {
            ((RegistryValues)values).DefaultSuffix = (string)value;
        }

        /// <summary>
        /// Returns the stored local SSL number; callers turn it into a flag with ToBooleanValue.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetLocalSsl(object values)
        {
            return ((RegistryValues)values).LocalSSL;
        }

        /// <summary>
        /// Changes the TLS protocols for the whole process, so it affects later HTTPS connections
        /// made through ServicePointManager, not only the current call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetServicePointSecurityProtocol(SecurityProtocolType protocol)
        {
            ServicePointManager.SecurityProtocol = protocol;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetCloudSsl(object values)
        {
            return ((RegistryValues)values).CloudSSL;
        }

        /// <summary>
        /// Any non-zero value counts as true, so a stored value of 2 enables the option just as 1
        /// does, and only 0 disables it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ToBooleanValue(int value)
        {
            return Convert.ToBoolean(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetConnectorType(object values)
        {
            return ((RegistryValues)values).ConnectorType;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetCloudAdDomain(object values)
        {
            return ((RegistryValues)values).CloudADDomain;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetCloudAdRootPath(object values)
        {
            return ((RegistryValues)values).CloudADRootPath;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetCloudAdAdmin(object values)
        {
            return ((RegistryValues)values).CloudADAdmin;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetLogType(object values)
        {
            return ((RegistryValues)values).LogType;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsEqualString(object first, object second)
        {
            return (string)first == (string)second;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetLogPath(object values)
        {
            return ((RegistryValues)values).LogPath;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object JoinFourStrings(object first, object second, object third, object fourth)
        {
            return string.Concat((string)first, (string)second, (string)third, (string)fourth);
        }

        /// <summary>
        /// Local time, unlike GetUtcNow, and subject to daylight-saving shifts.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DateTime GetLocalNow()
        {
            return DateTime.Now;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FormatWithArg(object format, object arg0)
        {
            return string.Format((string)format, arg0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetPushUrl(object values)
        {
            return ((RegistryValues)values).PushURL;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetSecurityKey(object values)
        {
            return ((RegistryValues)values).SecurityKey;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetPushType(object values)
        {
            return ((RegistryValues)values).PushType;
        }

        /// <summary>
        /// Casts every text argument to string before logging, so an identifier passed as another
        /// type throws here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void WriteLog(object logging, Logging.actType act, object userName, object objectName, Logging.resType res, object message)
        {
            ((Logging)logging).Log(act, (string)userName, (string)objectName, res, (string)message);
        }

        /// <summary>
        /// Closes the Logging instance; later WriteLog calls on it depend on how that class handles
        /// a closed log.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CloseLog(object logging)
        {
            ((Logging)logging).Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetUniversalGroupDn(object values)
        {
            return ((RegistryValues)values).UniversalGroupDN;
        }

        /// <summary>
        /// The only getter that uses a null-conditional access, so a null settings object yields
        /// null here while the other getters throw NullReferenceException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetLocalAdRootPath(object values)
        {
            return ((RegistryValues)values)?.LocalADRootPath;
        }

        /// <summary>
        /// Returns -1 when the character is absent, which must be checked before using the index
        /// with SubstringAt.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int IndexOfChar(object value, char character)
        {
            return ((string)value).IndexOf(character);
        }

        /// <summary>
        /// The start index plus the length must lie inside the string; for example, "dc=x,dc=y"
        /// with start 0 and length 4 gives "dc=x", while length 20 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object SubstringAt(object value, int startIndex, int length)
        {
            return ((string)value).Substring(startIndex, length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object JoinTwoStrings(object first, object second)
        {
            return string.Concat((string)first, (string)second);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetLocalAdDomain(object values)
        {
            return ((RegistryValues)values).LocalADDomain;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetUserLinkingAttribute(object values)
        {
            return ((RegistryValues)values).UserLinkingAttribute;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetPwdStoringAttribute(object values)
        {
            return ((RegistryValues)values).PwdStoringAttribute;
        }

        /// <summary>
        /// Concatenates every element in order, and null elements add nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatStringArray(object values)
        {
            return string.Concat((string[])values);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetLocalAdAdmin(object values)
        {
            return ((RegistryValues)values).LocalADAdmin;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetLocalAdAdminPwd(object values)
        {
            return ((RegistryValues)values).LocalADAdminPwd;
        }

        /// <summary>
        /// A non-zero page size makes the directory search return results in pages, so large result
        /// sets are not cut off by the server size limit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetSearcherPageSize(object searcher, int pageSize)
        {
            ((DirectorySearcher)searcher).PageSize = pageSize;
        }

        /// <summary>
        /// The filter must be LDAP filter syntax; it is applied when FindAll runs, not here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetSearcherFilter(object searcher, object filter)
        {
            ((DirectorySearcher)searcher).Filter = (string)filter;
        }

        /// <summary>
        /// Returns the searcher's live collection, so names added to it through
        /// AddToStringCollection change what FindAll retrieves. An empty collection means all
        /// attributes are loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetPropertiesToLoad(object searcher)
        {
            return ((DirectorySearcher)searcher).PropertiesToLoad;
        }

        /// <summary>
        /// Returns the zero-based index of the added entry; duplicates are accepted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int AddToStringCollection(object collection, object value)
        {
            return ((StringCollection)collection).Add((string)value);
        }

        /// <summary>
        /// Runs the search with the filter, page size and property list set earlier; the returned
        /// collection holds unmanaged resources and is meant to be disposed after use.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FindAllEntries(object searcher)
        {
            return ((DirectorySearcher)searcher).FindAll();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetResultCount(object results)
        {
            return ((SearchResultCollection)results).Count;
        }

        /// <summary>
        /// Counts only the direct subkeys of the key, not deeper levels.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetSubKeyCount(object key)
        {
            return ((Microsoft.Win32.RegistryKey)key).SubKeyCount;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetSubKeyNames(object key)
        {
            return ((Microsoft.Win32.RegistryKey)key).GetSubKeyNames();
        }

        /// <summary>
        /// Copies the list into a new array, so later changes to the list do not affect it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ListToArray(object list)
        {
            return ((List<string>)list).ToArray();
        }

        /// <summary>
        /// Enumeration begins before the first item, so MoveNext must be called before
        /// GetCurrentItem.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetResultEnumerator(object results)
        {
            return ((SearchResultCollection)results).GetEnumerator();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetCurrentItem(object enumerator)
        {
            // Valid only after a MoveNext that returned true; before that, or after the end,
            // reading Current throws InvalidOperationException.
            return ((IEnumerator)enumerator).Current;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetResultProperties(object result)
        {
            // Returns the attributes loaded for one search result, limited to the names added to
            // PropertiesToLoad.
            return ((SearchResult)result).Properties;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetResultProperty(object properties, object name)
        {
            // Looks up one attribute by name and returns its value collection, which may hold
            // several values for a multi-valued attribute.
            return ((ResultPropertyCollection)properties)[(string)name];
        }
    }

}
