/*
 * Wraps single member accesses on settings objects, WinForms tool tips and controls, directory,
 * database, service, registry and file APIs in static methods, most of whose arguments are typed
 * object and cast to the real type inside. Nothing is kept between calls: each helper reads or
 * writes only what it is handed, so the caller owns every instance, including closing and
 * disposing it. Because the casts are explicit, an argument of the wrong type raises
 * InvalidCastException at run time, and a null reference reaches the member access and raises
 * NullReferenceException. Some helpers only work in a set order: an enumerator must be advanced
 * before its current item is read, and a mutex must be released by the thread that waited on it.
 */
using ObbeLix;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace GalmeTec
{
    public partial class Form1 : Form
    {
        #region Registry values

        /// <summary>
        /// roots must be a string[] or null; any other collection, such as a List&lt;string&gt;,
        /// fails the cast with InvalidCastException before anything is assigned.
        /// </summary>
        internal static void SetLocalAdRoots(object values, object roots)
        {
            ((ObviNex.RegistryValues)values).LocalADRoot = (string[])roots;
        }

        internal static void SetLocalAdAdmin(object values, object admin)
        {
            ((ObviNex.RegistryValues)values).LocalADAdmin = (string)admin;
        }

        /// <summary>
        /// Returns DecStr's result for the value, typed object; the value must be a string or null,
        /// otherwise the cast throws before DecStr runs. EncryptValue is the matching call that
        /// goes through EncStr.
        /// </summary>
        internal static object DecryptValue(object value)
        {
            return DecStr((string)value);
        }

        internal static void SetLocalAdAdminPassword(object values, object password)
        {
            ((ObviNex.RegistryValues)values).LocalADAdminPwd = (string)password;
        }

        /// <summary>
        /// Convert.ToString(object) gives an empty string for null instead of throwing, and
        /// otherwise uses the value's own formatting, so a boxed 5 becomes "5" and true becomes
        /// "True".
        /// </summary>
        internal static object ConvertToText(object value)
        {
            return Convert.ToString(value);
        }

        internal static void SetUniversalGroupDn(object values, object groupDn)
        {
            ((ObviNex.RegistryValues)values).UniversalGroupDN = (string)groupDn;
        }

        /// <summary>
        /// Takes the value as a plain int, unlike the string setters, so no cast or unboxing
        /// happens for it; GetLocalSsl reads the same int back.
        /// </summary>
        internal static void SetLocalSsl(object values, int ssl)
        {
            ((ObviNex.RegistryValues)values).LocalSSL = ssl;
        }

        internal static void SetUserLinkingAttribute(object values, object attribute)
        {
            ((ObviNex.RegistryValues)values).UserLinkingAttribute = (string)attribute;
        }

        internal static void SetGroupLinkingAttribute(object values, object attribute)
        {
            ((ObviNex.RegistryValues)values).GroupLinkingAttribute = (string)attribute;
        }

        internal static void SetContactLinkingAttribute(object values, object attribute)
        {
            ((ObviNex.RegistryValues)values).ContactLinkingAttribute = (string)attribute;
        }

        /// <summary>
        /// The int is assigned as given, with no range check here, and GetConnectorType returns it
        /// unchanged.
        /// </summary>
        internal static void SetConnectorType(object values, int connectorType)
        {
            ((ObviNex.RegistryValues)values).ConnectorType = connectorType;
        }

        internal static void SetCloudAdDomain(object values, object domain)
        {
            ((ObviNex.RegistryValues)values).CloudADDomain = (string)domain;
        }

        internal static void SetCloudAdAdmin(object values, object admin)
        {
            ((ObviNex.RegistryValues)values).CloudADAdmin = (string)admin;
        }

        internal static void SetCloudAdAdminPassword(object values, object password)
        {
            ((ObviNex.RegistryValues)values).CloudADAdminPwd = (string)password;
        }

        internal static void SetCloudSsl(object values, int ssl)
        {
            ((ObviNex.RegistryValues)values).CloudSSL = ssl;
        }

        /// <summary>
        /// This setter and the ones down to SetGlobalSyncAtt take bool directly; the bool getters
        /// further down read each flag back without a cast.
        /// </summary>
        internal static void SetAttSyncEnabled(object values, bool enabled)
        {
            ((ObviNex.RegistryValues)values).AttSyncEnabled = enabled;
        }

        internal static void SetPasswordSyncEnabled(object values, bool enabled)
        {
            ((ObviNex.RegistryValues)values).PasswordSyncEnabled = enabled;
        }

        internal static void SetObjSyncCreateEnabled(object values, bool enabled)
        {
            ((ObviNex.RegistryValues)values).ObjSyncCreateEnabled = enabled;
        }

        internal static void SetObjSyncDeleteEnabled(object values, bool enabled)
        {
            ((ObviNex.RegistryValues)values).ObjSyncDeleteEnabled = enabled;
        }

        internal static void SetObjSyncCreateRegex(object values, object regex)
        {
            ((ObviNex.RegistryValues)values).ObjSyncCreateRegex = (string)regex;
        }

        internal static void SetGlobalSyncAtt(object values, bool enabled)
        {
            ((ObviNex.RegistryValues)values).GlobalSyncAtt = enabled;
        }

        /// <summary>
        /// Returns the stored value as it is, without passing it through DecStr; DecryptValue is a
        /// separate call.
        /// </summary>
        internal static object GetCloudAdAdminPassword(object values)
        {
            return ((ObviNex.RegistryValues)values).CloudADAdminPwd;
        }

        #endregion Registry values

        #region Registry values: getters and the string setters

        /// <summary>
        /// Each getter casts values to RegistryValues and returns one property; string properties
        /// come back typed object, so callers cast again, while the SSL, connector type and flag
        /// getters return their value type directly.
        /// </summary>
        internal static object GetReleaseDate(object values)
        {
            return ((ObviNex.RegistryValues)values).ReleaseDate;
        }

        internal static object GetInstallationPath(object values)
        {
            return ((ObviNex.RegistryValues)values).InstallationPath;
        }

        internal static object GetPwdStoringAttribute(object values)
        {
            return ((ObviNex.RegistryValues)values).PwdStoringAttribute;
        }

        internal static object GetLogPath(object values)
        {
            return ((ObviNex.RegistryValues)values).LogPath;
        }

        internal static object GetLogType(object values)
        {
            return ((ObviNex.RegistryValues)values).LogType;
        }

        internal static object GetPushType(object values)
        {
            return ((ObviNex.RegistryValues)values).PushType;
        }

        internal static object GetPushUrl(object values)
        {
            return ((ObviNex.RegistryValues)values).PushURL;
        }

        internal static object GetSecurityKey(object values)
        {
            return ((ObviNex.RegistryValues)values).SecurityKey;
        }

        internal static object GetLocalAdDomain(object values)
        {
            return ((ObviNex.RegistryValues)values).LocalADDomain;
        }

        internal static object GetLocalAdAdmin(object values)
        {
            return ((ObviNex.RegistryValues)values).LocalADAdmin;
        }

        internal static object GetLocalAdAdminPassword(object values)
        {
            return ((ObviNex.RegistryValues)values).LocalADAdminPwd;
        }

        /// <summary>
        /// Returns the string[] that SetLocalAdRoots assigned, typed object; it must be cast back
        /// to string[] before it can be indexed.
        /// </summary>
        internal static object GetLocalAdRoot(object values)
        {
            return ((ObviNex.RegistryValues)values).LocalADRoot;
        }

        internal static int GetLocalSsl(object values)
        {
            return ((ObviNex.RegistryValues)values).LocalSSL;
        }

        internal static int GetCloudSsl(object values)
        {
            return ((ObviNex.RegistryValues)values).CloudSSL;
        }

        internal static int GetConnectorType(object values)
        {
            return ((ObviNex.RegistryValues)values).ConnectorType;
        }

        internal static object GetCloudAdAdmin(object values)
        {
            return ((ObviNex.RegistryValues)values).CloudADAdmin;
        }

        internal static object GetCloudAdDomain(object values)
        {
            return ((ObviNex.RegistryValues)values).CloudADDomain;
        }

        internal static object GetUserLinkingAttribute(object values)
        {
            return ((ObviNex.RegistryValues)values).UserLinkingAttribute;
        }

        internal static object GetGroupLinkingAttribute(object values)
        {
            return ((ObviNex.RegistryValues)values).GroupLinkingAttribute;
        }

        internal static object GetContactLinkingAttribute(object values)
        {
            return ((ObviNex.RegistryValues)values).ContactLinkingAttribute;
        }

        internal static bool GetAttSyncEnabled(object values)
        {
            return ((ObviNex.RegistryValues)values).AttSyncEnabled;
        }

        internal static bool GetPasswordSyncEnabled(object values)
        {
            return ((ObviNex.RegistryValues)values).PasswordSyncEnabled;
        }

        internal static bool GetObjSyncCreateEnabled(object values)
        {
            return ((ObviNex.RegistryValues)values).ObjSyncCreateEnabled;
        }

        internal static bool GetObjSyncDeleteEnabled(object values)
        {
            return ((ObviNex.RegistryValues)values).ObjSyncDeleteEnabled;
        }

        internal static bool GetGlobalSyncAtt(object values)
        {
            return ((ObviNex.RegistryValues)values).GlobalSyncAtt;
        }

        internal static object GetObjSyncCreateRegex(object values)
        {
            return ((ObviNex.RegistryValues)values).ObjSyncCreateRegex;
        }

        /// <summary>
        /// Unlike the other string getters this one is typed string, so the caller needs no second
        /// cast.
        /// </summary>
        internal static string GetUniversalGroupDn(object values)
        {
            return ((ObviNex.RegistryValues)values).UniversalGroupDN;
        }

        /// <summary>
        /// These setters mirror the getters above: the value must be a string or null, and a boxed
        /// number or any other type fails the cast with InvalidCastException.
        /// </summary>
        internal static void SetReleaseDate(object values, object value)
        {
            ((ObviNex.RegistryValues)values).ReleaseDate = (string)value;
        }

        internal static void SetInstallationPath(object values, object value)
        {
            ((ObviNex.RegistryValues)values).InstallationPath = (string)value;
        }

        internal static void SetPwdStoringAttribute(object values, object value)
        {
            ((ObviNex.RegistryValues)values).PwdStoringAttribute = (string)value;
        }

        internal static void SetLocalAdDomain(object values, object value)
        {
            ((ObviNex.RegistryValues)values).LocalADDomain = (string)value;
        }

        internal static void SetLogPath(object values, object value)
        {
            ((ObviNex.RegistryValues)values).LogPath = (string)value;
        }

        internal static void SetLogType(object values, object value)
        {
            ((ObviNex.RegistryValues)values).LogType = (string)value;
        }

        internal static void SetPushType(object values, object value)
        {
            ((ObviNex.RegistryValues)values).PushType = (string)value;
        }

        internal static void SetPushUrl(object values, object value)
        {
            ((ObviNex.RegistryValues)values).PushURL = (string)value;
        }

        internal static void SetSecurityKey(object values, object value)
        {
            ((ObviNex.RegistryValues)values).SecurityKey = (string)value;
        }

        #endregion Registry values: getters and the string setters

        #region Tool tips

        /// <summary>
        /// Reads the text registered for that control on this ToolTip; IsTextEmpty can test the
        /// returned object, since it casts it to string.
        /// </summary>
        internal static object GetControlToolTip(object toolTip, object control)
        {
            return ((ToolTip)toolTip).GetToolTip((Control)control);
        }

        /// <summary>
        /// string.IsNullOrEmpty treats both null and "" as empty but not whitespace, so " " gives
        /// false; a non-string argument fails the cast.
        /// </summary>
        internal static bool IsTextEmpty(object text)
        {
            return string.IsNullOrEmpty((string)text);
        }

        /// <summary>
        /// ToolTip.Hide removes the tip shown on the given window, the same kind of window
        /// ShowToolTipText takes.
        /// </summary>
        internal static void HideToolTip(object toolTip, object window)
        {
            ((ToolTip)toolTip).Hide((IWin32Window)window);
        }

        internal static void SetToolTipFading(object toolTip, bool useFading)
        {
            ((ToolTip)toolTip).UseFading = useFading;
        }

        internal static void SetToolTipAnimation(object toolTip, bool useAnimation)
        {
            ((ToolTip)toolTip).UseAnimation = useAnimation;
        }

        /// <summary>
        /// AutoPopDelay, InitialDelay and ReshowDelay are all in milliseconds; for example 5000
        /// here keeps a tip up for five seconds while the pointer stays still.
        /// </summary>
        internal static void SetToolTipAutoPopDelay(object toolTip, int delay)
        {
            ((ToolTip)toolTip).AutoPopDelay = delay;
        }

        internal static void SetToolTipInitialDelay(object toolTip, int delay)
        {
            ((ToolTip)toolTip).InitialDelay = delay;
        }

        internal static void SetToolTipReshowDelay(object toolTip, int delay)
        {
            ((ToolTip)toolTip).ReshowDelay = delay;
        }

        /// <summary>
        /// The color getters return fixed named Color values; Color is a value type, so the result
        /// goes to SetToolTipBackColor or SetToolTipForeColor with no cast.
        /// </summary>
        internal static Color GetRedColor()
        {
            return Color.Red;
        }

        internal static void SetToolTipBackColor(object toolTip, Color color)
        {
            ((ToolTip)toolTip).BackColor = color;
        }

        internal static Color GetSnowColor()
        {
            return Color.Snow;
        }

        internal static void SetToolTipForeColor(object toolTip, Color color)
        {
            ((ToolTip)toolTip).ForeColor = color;
        }

        internal static void SetToolTipBalloon(object toolTip, bool isBalloon)
        {
            ((ToolTip)toolTip).IsBalloon = isBalloon;
        }

        /// <summary>
        /// x and y are offsets from the window's client-area top-left corner and duration is in
        /// milliseconds; Show("Saved", box, 0, 20, 3000) puts the tip 20 pixels below the top of
        /// box for three seconds. A non-string text fails the cast before anything is shown.
        /// </summary>
        internal static void ShowToolTipText(object toolTip, object text, object window, int x, int y, int duration)
        {
            ((ToolTip)toolTip).Show((string)text, (IWin32Window)window, x, y, duration);
        }

        internal static Color GetGreenColor()
        {
            return Color.Green;
        }

        internal static Color GetWhiteColor()
        {
            return Color.White;
        }

        /// <summary>
        /// The three draw helpers take the arguments of a ToolTip Draw event, which is raised only
        /// when the ToolTip's OwnerDraw is true; drawing the background first keeps it from
        /// painting over the border and text.
        /// </summary>
        internal static void DrawToolTipBackground(object args)
        {
            ((DrawToolTipEventArgs)args).DrawBackground();
        }

        internal static void DrawToolTipBorder(object args)
        {
            ((DrawToolTipEventArgs)args).DrawBorder();
        }

        internal static void DrawToolTipText(object args)
        {
            ((DrawToolTipEventArgs)args).DrawText();
        }

        #endregion Tool tips

        #region Controls

        internal static void SetSelectedTabPage(object tabControl, object tabPage)
        {
            ((TabControl)tabControl).SelectedTab = (TabPage)tabPage;
        }

        /// <summary>
        /// Control.Focus returns false when the control cannot take focus, for instance when it is
        /// hidden or disabled, so the result shows whether focus really moved.
        /// </summary>
        internal static bool FocusControl(object control)
        {
            return ((Control)control).Focus();
        }

        /// <summary>
        /// SelectedIndex is -1 when nothing is selected; any ListControl, such as a ComboBox or
        /// ListBox, is accepted.
        /// </summary>
        internal static int GetSelectedIndex(object listControl)
        {
            return ((ListControl)listControl).SelectedIndex;
        }

        internal static object GetSubItemText(object subItem)
        {
            return ((ListViewItem.ListViewSubItem)subItem).Text;
        }

        /// <summary>
        /// SelectedItem is null when nothing is chosen; if the items are ComboBoxItem objects, the
        /// result can go to GetComboItemValue.
        /// </summary>
        internal static object GetSelectedComboItem(object comboBox)
        {
            return ((ComboBox)comboBox).SelectedItem;
        }

        /// <summary>
        /// Point is a value type, so changing the returned Point does not move the control; the
        /// changed copy has to be passed to SetControlLocation.
        /// </summary>
        internal static Point GetControlLocation(object control)
        {
            return ((Control)control).Location;
        }

        internal static void SetControlLocation(object control, Point location)
        {
            ((Control)control).Location = location;
        }

        internal static object GetWaitCursor()
        {
            return Cursors.WaitCursor;
        }

        /// <summary>
        /// Cursor.Current changes the application cursor only until it is set again, for example to
        /// GetDefaultCursor's result, or until the form handles mouse messages again.
        /// </summary>
        internal static void SetCurrentCursor(object cursor)
        {
            Cursor.Current = (Cursor)cursor;
        }

        internal static object GetDefaultCursor()
        {
            return Cursors.Default;
        }

        internal static Point GetMouseLocation(object args)
        {
            return ((MouseEventArgs)args).Location;
        }

        /// <summary>
        /// HitTest takes client coordinates, such as the Location from GetMouseLocation; the
        /// result's Item and SubItem are null when the point is on no row, and GetSubItemText would
        /// then throw on .Text.
        /// </summary>
        internal static object HitTestListView(object listView, Point point)
        {
            return ((ListView)listView).HitTest(point);
        }

        internal static object GetHitTestSubItem(object hitTestInfo)
        {
            return ((ListViewHitTestInfo)hitTestInfo).SubItem;
        }

        internal static object GetHitTestItem(object hitTestInfo)
        {
            return ((ListViewHitTestInfo)hitTestInfo).Item;
        }

        /// <summary>
        /// Sets the cursor shown over this one control only, unlike SetCurrentCursor, which changes
        /// the application cursor.
        /// </summary>
        internal static void SetControlCursor(object control, object cursor)
        {
            ((Control)control).Cursor = (Cursor)cursor;
        }

        internal static object GetHandCursor()
        {
            return Cursors.Hand;
        }

        internal static int GetSelectedTabIndex(object tabControl)
        {
            return ((TabControl)tabControl).SelectedIndex;
        }

        /// <summary>
        /// DateTimePicker.Value is a non-nullable DateTime, so this never yields null.
        /// </summary>
        internal static DateTime GetPickerValue(object picker)
        {
            return ((DateTimePicker)picker).Value;
        }

        /// <summary>
        /// Must be false for a sub-item's own ForeColor, BackColor or Font to show; while true, the
        /// item's style is used for every column.
        /// </summary>
        internal static void SetUseItemStyleForSubItems(object item, bool useItemStyle)
        {
            ((ListViewItem)item).UseItemStyleForSubItems = useItemStyle;
        }

        /// <summary>
        /// Enumerate by calling AdvanceEnumerator and reading GetEnumeratorCurrent only while it
        /// returned true; Current is not valid before the first MoveNext or after MoveNext returns
        /// false.
        /// </summary>
        internal static object GetComboItemEnumerator(object items)
        {
            return ((ComboBox.ObjectCollection)items).GetEnumerator();
        }

        internal static object GetEnumeratorCurrent(object enumerator)
        {
            return ((IEnumerator)enumerator).Current;
        }

        /// <summary>
        /// item must be a ComboBoxItem; an item of any other type in the same ComboBox fails this
        /// cast.
        /// </summary>
        internal static object GetComboItemValue(object item)
        {
            return ((ComboBoxItem)item).Value;
        }

        internal static bool AdvanceEnumerator(object enumerator)
        {
            return ((IEnumerator)enumerator).MoveNext();
        }

        /// <summary>
        /// Casts to IDisposable, so an object that does not implement it throws
        /// InvalidCastException instead of being skipped.
        /// </summary>
        internal static void DisposeResource(object resource)
        {
            ((IDisposable)resource).Dispose();
        }

        /// <summary>
        /// TextBoxBase covers both TextBox and RichTextBox; read-only text can still be selected
        /// and copied.
        /// </summary>
        internal static void SetTextReadOnly(object textBox, bool readOnly)
        {
            ((TextBoxBase)textBox).ReadOnly = readOnly;
        }

        /// <summary>
        /// Resource images come back typed object; SetButtonImage casts them back to Image.
        /// </summary>
        internal static object GetActivateImage()
        {
            return GalmeTec.Properties.Resources.Activate;
        }

        internal static void SetButtonImage(object button, object image)
        {
            ((ButtonBase)button).Image = (Image)image;
        }

        internal static object GetRefreshImage()
        {
            return GalmeTec.Properties.Resources.Refresh;
        }

        #endregion Controls

        #region Directory and service

        internal static object CheckWebServiceStatus(object client)
        {
            return ((ServiceClient)client).CheckWebServiceConnectivity();
        }

        /// <summary>
        /// status must be a StatusModel; any other result type fails the cast.
        /// </summary>
        internal static bool IsStatusSuccessful(object status)
        {
            return ((StatusModel)status).IsSuccess;
        }

        /// <summary>
        /// Two overloads of CheckADRootExistence are used, this one with a root and the next
        /// without; ssl takes the same int form that GetLocalSsl and GetCloudSsl return.
        /// </summary>
        internal static bool CheckAdRootExists(object operations, object admin, object password, object domain, object root, int ssl)
        {
            return ((ObviNex.ADOperations)operations).CheckADRootExistence((string)admin, (string)password, (string)domain, (string)root, ssl);
        }

        internal static bool CheckAdRootExistsBasic(object operations, object admin, object password, object domain, int ssl)
        {
            return ((ObviNex.ADOperations)operations).CheckADRootExistence((string)admin, (string)password, (string)domain, ssl);
        }

        internal static int GetTotalSyncObjectsInAd(object operations)
        {
            return ((ObviNex.ADOperations)operations).TotalSyncObjectsInAD();
        }

        internal static void SetOuName(object ou, object name)
        {
            ((ObviNex.OUDto)ou).OUName = (string)name;
        }

        internal static void SetOuUserCount(object ou, int users)
        {
            ((ObviNex.OUDto)ou).Users = users;
        }

        internal static bool CreateAdGroup(object operations, object groupName, object path)
        {
            return ((ObviNex.ADOperations)operations).CreateGroup((string)groupName, (string)path);
        }

        internal static int GetTotalObjectsInAd(object operations)
        {
            return ((ObviNex.ADOperations)operations).TotalObjectsInAD();
        }

        /// <summary>
        /// sessionId is an int, the same type StartSession returns.
        /// </summary>
        internal static bool LogSqliteAction(object sqlite, int sessionId, object sessionName, object message, bool push)
        {
            return ((ObviNex.SQLite)sqlite).LogAction(sessionId, (string)sessionName, (string)message, push);
        }

        /// <summary>
        /// ServiceController.Start returns once the request is sent, not when the service is
        /// running, and throws InvalidOperationException if the service cannot be started;
        /// WaitForServiceStatus waits for the state.
        /// </summary>
        internal static void StartService(object service)
        {
            ((ServiceController)service).Start();
        }

        /// <summary>
        /// TimeSpan.FromMilliseconds(30000) gives 30 seconds; NaN throws ArgumentException and
        /// values beyond the TimeSpan range throw OverflowException.
        /// </summary>
        internal static TimeSpan GetTimeSpanFromMilliseconds(double milliseconds)
        {
            return TimeSpan.FromMilliseconds(milliseconds);
        }

        /// <summary>
        /// WaitForStatus polls until the service reaches the status and throws
        /// System.ServiceProcess.TimeoutException if the timeout passes first; for example,
        /// StartService, then wait for Running with 30000 milliseconds.
        /// </summary>
        internal static void WaitForServiceStatus(object service, ServiceControllerStatus status, TimeSpan timeout)
        {
            ((ServiceController)service).WaitForStatus(status, timeout);
        }

        /// <summary>
        /// Close releases this controller's handles only; it does not stop the service.
        /// </summary>
        internal static void CloseServiceController(object service)
        {
            ((ServiceController)service).Close();
        }

        /// <summary>
        /// ServiceController.Stop throws InvalidOperationException when the service cannot be
        /// stopped, for instance when it is not running.
        /// </summary>
        internal static void StopService(object service)
        {
            ((ServiceController)service).Stop();
        }

        /// <summary>
        /// WaitOne with no timeout blocks the calling thread until the handle is signaled; on a
        /// Mutex it takes ownership, and an abandoned mutex raises AbandonedMutexException.
        /// </summary>
        internal static bool WaitForSignal(object handle)
        {
            return ((WaitHandle)handle).WaitOne();
        }

        /// <summary>
        /// ReleaseMutex throws ApplicationException when the calling thread does not own the mutex,
        /// so it must run on the thread that acquired it through WaitForSignal, once per
        /// acquisition.
        /// </summary>
        internal static void ReleaseMutexHandle(object mutex)
        {
            ((Mutex)mutex).ReleaseMutex();
        }

        #endregion Directory and service

        #region Audit log

        /// <summary>
        /// The audit getters cast item to AuditLogItem and return each property typed object, so
        /// callers cast again.
        /// </summary>
        internal static object GetAuditDetails(object item)
        {
            return ((ObviNex.AuditLogItem)item).Details;
        }

        internal static object GetAuditActionTime(object item)
        {
            return ((ObviNex.AuditLogItem)item).ActionTime;
        }

        internal static object GetAuditLoginTime(object item)
        {
            return ((ObviNex.AuditLogItem)item).LoginTime;
        }

        internal static object GetAuditUsername(object item)
        {
            return ((ObviNex.AuditLogItem)item).Username;
        }

        #endregion Audit log

        #region Text

        /// <summary>
        /// FormatMessage("{0} of {1} in {2}", 3, 10, "OU") gives "3 of 10 in OU"; a placeholder
        /// index of 3 or higher throws FormatException, because only three values are passed.
        /// </summary>
        internal static object FormatMessage(object format, object first, object second, object third)
        {
            return string.Format((string)format, first, second, third);
        }

        /// <summary>
        /// IndexOf(string) compares by the current culture and returns -1 when the value is absent
        /// and 0 for an empty value; ("abc", "c") gives 2.
        /// </summary>
        internal static int FindTextIndex(object text, object value)
        {
            return ((string)text).IndexOf((string)value);
        }

        /// <summary>
        /// args must be an object[]; each element fills one placeholder, so "{1}{0}" with {"a",
        /// "b"} gives "ba".
        /// </summary>
        internal static object FormatMessageWithArgs(object format, object args)
        {
            return string.Format((string)format, (object[])args);
        }

        internal static object FormatWithValue(object format, object value)
        {
            return string.Format((string)format, value);
        }

        /// <summary>
        /// string.Concat treats null as empty, so ("a", null, "c") gives "ac".
        /// </summary>
        internal static object ConcatText(object first, object second, object third)
        {
            return string.Concat((string)first, (string)second, (string)third);
        }

        internal static object EncryptValue(object value)
        {
            return EncStr((string)value);
        }

        /// <summary>
        /// Convert.ToInt32 maps true to 1 and false to 0, a form SetRegistryValue stores as a
        /// DWORD.
        /// </summary>
        internal static int BoolToInt(bool value)
        {
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// A null oldValue throws ArgumentNullException and "" throws ArgumentException; a null
        /// newValue removes every match, so "a-b-c" with "-" gives "abc".
        /// </summary>
        internal static object ReplaceText(object text, object oldValue, object newValue)
        {
            return ((string)text).Replace((string)oldValue, (string)newValue);
        }

        /// <summary>
        /// Convert.ToDateTime(string) parses with the current culture; null gives DateTime.MinValue
        /// and unparseable text throws FormatException.
        /// </summary>
        internal static DateTime ConvertToDateTime(object value)
        {
            return Convert.ToDateTime((string)value);
        }

        #endregion Text


        #region Database, text and control helpers

        internal static void CloseDatabase(object database)
        {
            ((ObviNex.SQLite)database).Close();
        }

        internal static int StartSession(object database, object userName)
        {
            return ((ObviNex.SQLite)database).SessionStart((string)userName);
        }

        internal static bool CreateDatabaseInstance(object database)
        {
            return ((ObviNex.SQLite)database).CreateInstance();
        }

        internal static object GetControlText(object control)
        {
            return ((Control)control).Text;
        }

        internal static void SetControlEnabled(object control, bool enabled)
        {
            ((Control)control).Enabled = enabled;
        }

        internal static void SetControlVisible(object control, bool visible)
        {
            ((Control)control).Visible = visible;
        }

        /// <summary>
        /// ToLower follows the current culture, so some letters, such as the Turkish dotted I, can
        /// map differently on different machines.
        /// </summary>
        internal static object ToLowerString(object text)
        {
            return ((string)text).ToLower();
        }

        /// <summary>
        /// String == compares characters ordinally and case-sensitively; two nulls are equal, while
        /// "A" and "a" are not.
        /// </summary>
        internal static bool AreStringsEqual(object first, object second)
        {
            return (string)first == (string)second;
        }

        internal static bool AreStringsDifferent(object first, object second)
        {
            return (string)first != (string)second;
        }

        internal static object FormatString(object format, object first, object second)
        {
            return string.Format((string)format, first, second);
        }

        /// <summary>
        /// int.Parse throws FormatException for "12a", OverflowException beyond the Int32 range and
        /// ArgumentNullException for null.
        /// </summary>
        internal static int ParseInt(object text)
        {
            return int.Parse((string)text);
        }

        /// <summary>
        /// OpenSubKey returns null when the subkey does not exist; with writable false, SetValue on
        /// the returned key throws UnauthorizedAccessException. Close the key with CloseRegistryKey
        /// when done.
        /// </summary>
        internal static object OpenRegistrySubKeyWritable(object key, object name, bool writable)
        {
            return ((RegistryKey)key).OpenSubKey((string)name, writable);
        }

        /// <summary>
        /// SetValue infers the registry kind from the value: int becomes DWORD, string becomes
        /// String and string[] becomes MultiString, so BoolToInt(true) is stored as DWORD 1.
        /// </summary>
        internal static void SetRegistryValue(object key, object name, object value)
        {
            ((RegistryKey)key).SetValue((string)name, value);
        }

        internal static void CloseRegistryKey(object key)
        {
            ((RegistryKey)key).Close();
        }

        #endregion Database, text and control helpers

        #region Registry and files

        /// <summary>
        /// CreateSubKey opens the subkey if it already exists and otherwise creates it, returning a
        /// writable key.
        /// </summary>
        internal static object CreateRegistrySubKey(object key, object subKey)
        {
            return ((RegistryKey)key).CreateSubKey((string)subKey);
        }

        /// <summary>
        /// DeleteSubKey throws ArgumentException when the subkey is missing and
        /// InvalidOperationException when it still has child keys.
        /// </summary>
        internal static void DeleteRegistrySubKey(object key, object subKey)
        {
            ((RegistryKey)key).DeleteSubKey((string)subKey);
        }

        /// <summary>
        /// Directory.CreateDirectory creates every missing folder along the path, succeeds when the
        /// folder already exists and returns its DirectoryInfo.
        /// </summary>
        internal static object CreateDirectoryPath(object path)
        {
            return Directory.CreateDirectory((string)path);
        }

        /// <summary>
        /// File.Delete does not throw when the file is absent, but throws
        /// DirectoryNotFoundException when its folder is missing.
        /// </summary>
        internal static void DeleteFile(object path)
        {
            File.Delete((string)path);
        }

        /// <summary>
        /// With overwrite false, an existing destination makes File.Copy throw IOException.
        /// </summary>
        internal static void CopyFileTo(object source, object destination, bool overwrite)
        {
            File.Copy((string)source, (string)destination, overwrite);
        }

        /// <summary>
        /// SearchOption.AllDirectories also searches every subfolder, while TopDirectoryOnly
        /// searches only the given one; a pattern such as "*.log" matches by extension.
        /// </summary>
        internal static object GetDirectoryFiles(object directory, object pattern, SearchOption option)
        {
            return ((DirectoryInfo)directory).GetFiles((string)pattern, option);
        }

        /// <summary>
        /// Length is in bytes and throws FileNotFoundException if the file no longer exists.
        /// </summary>
        internal static long GetFileLength(object file)
        {
            return ((FileInfo)file).Length;
        }

        /// <summary>
        /// These helpers chain into a rounded-up ratio: 1536 bytes becomes 1536m, DivideDecimal by
        /// 1024 gives 1.5, CeilingDecimal gives 2, and IsDecimalGreater(2, 1) is true.
        /// </summary>
        internal static decimal ConvertLongToDecimal(long value)
        {
            return Convert.ToDecimal(value);
        }

        /// <summary>
        /// Decimal division by zero throws DivideByZeroException.
        /// </summary>
        internal static decimal DivideDecimal(decimal dividend, decimal divisor)
        {
            return dividend / divisor;
        }

        /// <summary>
        /// Math.Ceiling rounds toward positive infinity: 1.01 becomes 2 and -1.5 becomes -1.
        /// </summary>
        internal static decimal CeilingDecimal(decimal value)
        {
            return Math.Ceiling(value);
        }

        internal static bool IsDecimalGreater(decimal left, decimal right)
        {
            return left > right;
        }

        /// <summary>
        /// Name holds no folder path; for a file it includes the extension.
        /// </summary>
        internal static object GetFileSystemName(object info)
        {
            return ((FileSystemInfo)info).Name;
        }

        /// <summary>
        /// LastWriteTime is in local time, so it can shift with the machine's time zone.
        /// </summary>
        internal static DateTime GetLastWriteTime(object info)
        {
            return ((FileSystemInfo)info).LastWriteTime;
        }

        #endregion Registry and files
    }
}
