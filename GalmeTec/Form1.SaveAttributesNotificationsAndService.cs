/*
 * Saves the settings from two tabs of the form and controls the service. One tab holds the
 * directory linking attributes and the other the notification type, URL and security key. Each
 * save method compares the values held in the shared oRegVal with the control contents and updates
 * oRegVal for any that differ. It logs each change through a SQLite log object, closes that log,
 * and then writes the values under LocalMachine registry keys. The start and stop handlers wait up
 * to ten seconds for the service status, log the action, and call LoadService to refresh the
 * display.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ServiceProcess;

using ObviNex;
using Microsoft.Win32;
using System.DirectoryServices;

namespace GalmeTec
{
    public partial class Form1 : Form
    {
        // This function reads the settings entered in the form and saves them to the Registry and saves any
        // changes needed to the database.
        // Returns true on Success
        // Returns false on any failure
        private bool SaveRegistry2()
        {
            ObviNex.SQLite oLogFile = null;
            Microsoft.Win32.RegistryKey oHive = null, oSubkey = null;
            bool bRetVal = false;

            try
            {
                // oRegVal is a shared field, created here only when absent; every comparison and
                // registry write below reads and updates this same object.
                if (oRegVal == null)
                    oRegVal = new ObviNex.RegistryValues();

                // The log object is built from the path, push URL and security key held before
                // this save, because oRegVal has not been changed yet at this point.
                oLogFile = new ObviNex.SQLite(
                    (string)GetInstallationPath(oRegVal),
                    (string)GetPushUrl(oRegVal),
                    (string)GetSecurityKey(oRegVal),
                    currentInstance,
                    true);

                // Both sides are lowercased before comparing, so a change only in letter case
                // counts as no change: stored "mail" and typed "Mail" leave oRegVal untouched and
                // log nothing.
                if (AreStringsDifferent(ToLowerString(GetPwdStoringAttribute(oRegVal)),
                    ToLowerString(GetControlText(PwdStoringAttribute))))
                {
                    SetPwdStoringAttribute(oRegVal, GetControlText(PwdStoringAttribute).ToString());
                    // The last argument is true when the stored push type equals either of two
                    // resolved values; the same expression is passed for all four attribute
                    // changes.
                    LogSqliteAction(oLogFile, sessionId, sessionName,
                        FormatWithValue("Registry change: " +
                            @"Linking Attribute for Password Storage: {0}", GetControlText(PwdStoringAttribute)),
                        (AreStringsEqual(GetPushType(oRegVal), ResolveObject(310)) ||
                         AreStringsEqual(GetPushType(oRegVal), ResolveObject(316))));
                }

                if (AreStringsDifferent(ToLowerString(GetUserLinkingAttribute(oRegVal)),
                    ToLowerString(GetControlText(UserLinkingAttribute))))
                {
                    SetUserLinkingAttribute(oRegVal, GetControlText(UserLinkingAttribute).ToString());
                    LogSqliteAction(oLogFile, sessionId, sessionName,
                        FormatWithValue("Registry change: " +
                            @"Linking Attribute for User DB: {0}", GetControlText(UserLinkingAttribute)),
                        (AreStringsEqual(GetPushType(oRegVal), ResolveObject(310)) ||
                         AreStringsEqual(GetPushType(oRegVal), ResolveObject(316))));
                }

                if (AreStringsDifferent(ToLowerString(GetGroupLinkingAttribute(oRegVal)),
                    ToLowerString(GetControlText(GroupLinkingAttribute))))
                {
                    SetGroupLinkingAttribute(oRegVal, GetControlText(GroupLinkingAttribute).ToString());
                    LogSqliteAction(oLogFile, sessionId, sessionName,
                        FormatWithValue("Registry change: " +
                            @"Linking Attribute for Group DB: {0}", GetControlText(GroupLinkingAttribute)),
                        (AreStringsEqual(GetPushType(oRegVal), ResolveObject(310)) ||
                         AreStringsEqual(GetPushType(oRegVal), ResolveObject(316))));
                }

                if (AreStringsDifferent(ToLowerString(GetContactLinkingAttribute(oRegVal)),
                    ToLowerString(GetControlText(ContactLinkingAttribute))))
                {
                    SetContactLinkingAttribute(oRegVal, GetControlText(ContactLinkingAttribute).ToString());
                    LogSqliteAction(oLogFile, sessionId, sessionName,
                        FormatWithValue("Registry change: " +
                            @"Linking Attribute for Contact DB: {0}", GetControlText(ContactLinkingAttribute)),
                        (AreStringsEqual(GetPushType(oRegVal), ResolveObject(310)) ||
                         AreStringsEqual(GetPushType(oRegVal), ResolveObject(316))));
                }

                // The log is closed before any registry key is opened. From here on the registry
                // writes read the already updated values from oRegVal.
                CloseDatabase(oLogFile);

                // Save the registry values
                oHive = Microsoft.Win32.Registry.LocalMachine;
                // The key is opened for writing and created only if opening returns null.
                oSubkey = (Microsoft.Win32.RegistryKey)OpenRegistrySubKeyWritable(oHive, ResolveObject(644), true);
                if (oSubkey == null)
                    oSubkey = (Microsoft.Win32.RegistryKey)CreateRegistrySubKey(oHive, ResolveObject(644));

                // The password storing attribute is written every time, whether or not it changed,
                // and goes into the base key rather than the per instance key.
                SetRegistryValue(oSubkey, ResolveObject(794), GetPwdStoringAttribute(oRegVal).ToString());
                CloseRegistryKey(oSubkey);

                // The per instance key path is formatted from a resolved pattern, the base path
                // and currentInstance, so each instance keeps its own three linking attributes.
                oSubkey = (Microsoft.Win32.RegistryKey)OpenRegistrySubKeyWritable(oHive,
                    FormatString(ResolveObject(900), ResolveObject(644), currentInstance), true);
                if (oSubkey == null)
                    oSubkey = (Microsoft.Win32.RegistryKey)CreateRegistrySubKey(oHive,
                        FormatString(ResolveObject(900), ResolveObject(644), currentInstance));

                SetRegistryValue(oSubkey, ResolveObject(1190), GetUserLinkingAttribute(oRegVal).ToString());
                SetRegistryValue(oSubkey, ResolveObject(1234), GetGroupLinkingAttribute(oRegVal).ToString());
                SetRegistryValue(oSubkey, ResolveObject(1280), GetContactLinkingAttribute(oRegVal).ToString());
                CloseRegistryKey(oSubkey);
                CloseRegistryKey(oHive);

                // This point is reached only when every write succeeded. Any exception goes to the
                // catch, shows a resolved error text and returns false, even though oRegVal may
                // already hold the new values.
                bRetVal = true;
                DisplaySuccess(@"The settings have been successfully saved. ");
            }
            catch (Exception)
            {
                bRetVal = false;
                DisplayError((string)ResolveObject(6292));
            }

            return bRetVal;
        }

        private void UpdateAttributeTabFieldPositions()
        {
            // Rows are stacked 26 pixels apart below the password label. If that label sits at Y
            // 100, the message goes to 126, the user row to 152, the group row to 178, the contact
            // row to 204 and the save button to 230.
            int YLocation = GetControlLocation(lblPasswordStoringAttribute).Y + 26;
            // Labels keep the password label's X and fields keep the password field's X, so the
            // columns stay aligned with the first row.
            int LabelX = GetControlLocation(lblPasswordStoringAttribute).X;
            int FieldX = GetControlLocation(PwdStoringAttribute).X;

            SetControlLocation(lblDivisionChangeMessage,
                new System.Drawing.Point(GetControlLocation(lblPasswordStoringAttribute).X, YLocation));

            YLocation = YLocation + 26;
            SetControlLocation(lblUserLinkingAttribute, new System.Drawing.Point(LabelX, YLocation));
            SetControlLocation(UserLinkingAttribute, new System.Drawing.Point(FieldX, YLocation));

            YLocation = YLocation + 26;
            SetControlLocation(lblGroupLinkingAttribute, new System.Drawing.Point(LabelX, YLocation));
            SetControlLocation(GroupLinkingAttribute, new System.Drawing.Point(FieldX, YLocation));

            YLocation = YLocation + 26;
            SetControlLocation(lblContactLinkingAttribute, new System.Drawing.Point(LabelX, YLocation));
            SetControlLocation(ContactLinkingAttribute, new System.Drawing.Point(FieldX, YLocation));

            YLocation = YLocation + 26;
            // The save button keeps its own X and only moves down.
            SetControlLocation(SaveSettings2,
                new System.Drawing.Point(GetControlLocation(SaveSettings2).X, YLocation));

            // The message is made visible after its row has been inserted, so it appears in the
            // gap it was given.
            SetControlVisible(lblDivisionChangeMessage, true);
        }

        // This function reads the settings entered in the Form and saves them to the Registry
        // and Database - if needed.
        // Returns true on Success.
        // Returns false on any failure.
        private bool SaveRegistry3()
        {
            ObviNex.SQLite oLogFile = null;
            Microsoft.Win32.RegistryKey oHive = null, oSubkey = null;
            bool bRetVal = false;

            try
            {
                if (oRegVal == null)
                    oRegVal = new ObviNex.RegistryValues();

                oLogFile = new ObviNex.SQLite(
                    (string)GetInstallationPath(oRegVal),
                    (string)GetPushUrl(oRegVal),
                    (string)GetSecurityKey(oRegVal),
                    currentInstance,
                    true);

                // The push type is stored as text holding the combo box index, so it is parsed to
                // an integer and compared with the selected index; the log shows the selected
                // item's text instead of the index.
                if (ParseInt(GetPushType(oRegVal)) != GetSelectedIndex(PushType))
                {
                    SetPushType(oRegVal, GetSelectedIndex(PushType).ToString());
                    LogSqliteAction(oLogFile, sessionId, sessionName,
                        FormatWithValue("Registry change: " +
                            @"Notification Type: {0}", GetSelectedComboItem(PushType).ToString()),
                        false);
                }

                // The URL is compared case-insensitively, like the attribute fields.
                if (AreStringsDifferent(ToLowerString(GetPushUrl(oRegVal)),
                    ToLowerString(GetControlText(PushURL))))
                {
                    SetPushUrl(oRegVal, GetControlText(PushURL).ToString());
                    LogSqliteAction(oLogFile, sessionId, sessionName,
                        FormatWithValue("Registry change: " +
                            @"URL: {0}", GetControlText(PushURL)),
                        false);
                }

                // The security key is compared case-sensitively, so any change in letter case
                // counts. Its log entry shows a fixed mask instead of the new value.
                if (AreStringsDifferent(GetSecurityKey(oRegVal), GetControlText(SecurityKey)))
                {
                    SetSecurityKey(oRegVal, GetControlText(SecurityKey).ToString());
                    LogSqliteAction(oLogFile, sessionId, sessionName,
                        FormatWithValue("Registry change: " +
                            @"Security Key: {0}", "**********"),
                        false);
                }

                // As in SaveRegistry2, the log is closed before the registry is touched.
                CloseDatabase(oLogFile);

                // Save the registry settings
                oHive = Microsoft.Win32.Registry.LocalMachine;
                oSubkey = (Microsoft.Win32.RegistryKey)OpenRegistrySubKeyWritable(oHive,
                    FormatString(ResolveObject(900), ResolveObject(644), currentInstance), true);
                if (oSubkey == null)
                    oSubkey = (Microsoft.Win32.RegistryKey)CreateRegistrySubKey(oHive,
                        FormatString(ResolveObject(900), ResolveObject(644), currentInstance));

                // The push type is written as an integer value, while the URL and key are written
                // as strings, all in the per instance key.
                SetRegistryValue(oSubkey, ResolveObject(958), ParseInt(GetPushType(oRegVal).ToString()));
                SetRegistryValue(oSubkey, ResolveObject(984), GetPushUrl(oRegVal).ToString());
                SetRegistryValue(oSubkey, ResolveObject(1002), GetSecurityKey(oRegVal).ToString());
                CloseRegistryKey(oSubkey);
                CloseRegistryKey(oHive);

                bRetVal = true;
                DisplaySuccess(@"The settings have been successfully saved. ");
            }
            catch (Exception)
            {
                bRetVal = false;
                DisplayError((string)ResolveObject(6292));
            }

            return bRetVal;
        }

        private void SaveSettings_Click(object sender, EventArgs e)
        {
            // The wait cursor covers both validation and saving. SaveRegistry0 runs only when
            // VerifyFormValues0 passes, and its result is not used here.
            SetCurrentCursor(GetWaitCursor());

            if (VerifyFormValues0())
                SaveRegistry0();

            SetCurrentCursor(GetDefaultCursor());
        }

        private void ServiceStart_Click(object sender, EventArgs e)
        {
            try
            {
                // The start request is followed by a wait of 10000 milliseconds, ten seconds, for
                // the Running status.
                ServiceController oServiceController = new ServiceController((string)ResolveObject(74));
                StartService(oServiceController);
                WaitForServiceStatus(oServiceController, ServiceControllerStatus.Running, GetTimeSpanFromMilliseconds(10000d));
                CloseServiceController(oServiceController);
            }
            catch (Exception ex)
            {
                // On any exception from creating, starting or waiting, the display is refreshed
                // and an error is shown. The method then returns, so nothing is logged for a
                // failed start.
                LoadService();
                DisplayError(@"The service could not be started: " + ex.Message);
                return;
            }

            // Success is reported only after the wait completed without an exception.
            DisplaySuccess(@"The service has been started.");

            // A new log object is opened from the current oRegVal values just for this one entry,
            // and it is closed right after.
            SQLite oLogFile = new SQLite(
                (string)GetInstallationPath(oRegVal),
                (string)GetPushUrl(oRegVal),
                (string)GetSecurityKey(oRegVal),
                currentInstance,
                true);
            LogSqliteAction(oLogFile, sessionId, sessionName,
                FormatMessageWithArgs(ResolveObject(7916), new object[0]),
                (AreStringsEqual(GetPushType(oRegVal), ResolveObject(310)) ||
                 AreStringsEqual(GetPushType(oRegVal), ResolveObject(316))));
            CloseDatabase(oLogFile);

            // The display is refreshed after a successful start too, so it reflects the new
            // service state.
            LoadService();
        }

        private void ServiceStop_Click(object sender, EventArgs e)
        {
            try
            {
                // Stopping mirrors starting: it waits up to ten seconds for the Stopped status and
                // uses the same service name.
                ServiceController oServiceController = new ServiceController((string)ResolveObject(74));
                StopService(oServiceController);
                WaitForServiceStatus(oServiceController, ServiceControllerStatus.Stopped, GetTimeSpanFromMilliseconds(10000d));
                CloseServiceController(oServiceController);
            }
            catch (Exception ex)
            {
                // A failed stop refreshes the display, shows the exception message and returns
                // before logging.
                LoadService();
                DisplayError(@"The service could not be stopped: " + ex.Message);
                return;
            }

            DisplaySuccess(@"The service has been stopped.");

            SQLite oLogFile = new SQLite(
                (string)GetInstallationPath(oRegVal),
                (string)GetPushUrl(oRegVal),
                (string)GetSecurityKey(oRegVal),
                currentInstance,
                true);
            // The stop entry uses its own resolved message but the same push type test as the
            // other log calls.
            LogSqliteAction(oLogFile, sessionId, sessionName,
                FormatMessageWithArgs(ResolveObject(8064), new object[0]),
                (AreStringsEqual(GetPushType(oRegVal), ResolveObject(310)) ||
                 AreStringsEqual(GetPushType(oRegVal), ResolveObject(316))));
            CloseDatabase(oLogFile);

            // The refresh comes after the log is closed, as in the start handler.
            LoadService();
        }
    }
}
