// Texts of the diagnose tab (btnDiagnose_Click): the checks, their results and the actions offered in columns 4 and 5.
namespace GalmeTec
{
    public static class Strings
    {
        public const string CheckLocalAccountExistence = "Object exists in the local directory";
        public const string CheckLocalAccountNotFoundError = "The object was not found under any local root.";
        public const string CheckLocalObjectReadinessConfirmation = "Object is enabled for synchronisation";
        public const string confCompliant = "The object is enabled for synchronisation.";
        public const string confNotCompliant = "The object is disabled for synchronisation.";
        public const string setObjectBasicallyReady = "Enable sync";
        public const string CheckLocalObjectCloudTemplate = "Object is linked to a cloud object";
        public const string ObjectTemplateValidated = "The linked cloud object exists.";
        public const string ConfBadCategory = "The linked cloud object does not exist.";
        public const string MustCreateCategory = "Map again";
        public const string SeeConfiguration = "Reset mapping";
        public const string okString = "OK";
        public const string ko = "KO";
    }
}
