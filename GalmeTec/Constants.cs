// Names of the one configuration that the main window uses by name: the product key (the one ADOperations reads), the default
// instance, the value names of a per-root subkey (HKLM\<REG_KEY_BASE>\<instance>\<local root DN>), the push types and the
// audit texts of the root lists.
namespace GalmeTec
{
    public static class Constants
    {
        #region Registry
        public const string REG_KEY_BASE = "SOFTWARE\\dalmeTia.NET\\obbeLix";
        public const string DefaultInstanceName = "Default";

        // values of a per-root subkey
        public const string cadOU = "CloudADRoot";
        public const string cadOUc = "CloudOUContacts";
        public const string cadOUg = "CloudOUGroups";
        public const string cadOUu = "CloudOUUsers";
        public const string defaultsuffix = "DefaultSuffix";

        // the push types that send log records: the code gives them no plain value, so they hold the hidden-string placeholder
        public const string pushTypeFirst = "hidden string";
        public const string pushTypeSecond = "hidden string";

        // the log level stored as the instance's LogType: 0 = errors only, 1 = successes only, 2 = complete
        public static int GetLogType(int iLogType)
        {
            if (iLogType < 0 || iLogType > 2)
            {
                return 0;
            }
            return iLogType;
        }
        #endregion

        #region Audit texts of the root lists ({0} = the root)
        public const string dfTargetChange = "Cloud target changed to '{0}'.";
        public const string dfContextDelete = "Local root '{0}' removed.";
        public const string dfContextSkip = "Local root '{0}' not added: empty or already in the list.";
        public const string dfContextAdd = "Local root '{0}' added.";
        #endregion
    }
}
