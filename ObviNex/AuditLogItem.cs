/*
 * Holds one audit log entry: a username, detail text and action, login and logout times, each kept
 * in a private field behind a get/set property that stores values without checks.
 */
namespace ObviNex
{
    public class AuditLogItem
    {
        private string szDetails;
        /// <summary>
        /// Times are plain strings, so no date type or format is enforced; parsing and ordering are
        /// left to the code that reads them.
        /// </summary>
        private string szActionTime;
        private string szLoginTime;
        private string szLogoutTime;
        private string szUsername;

        public string Details
        {
            get
            {
                return szDetails;
            }

            set
            {
                szDetails = value;
            }
        }

        public string ActionTime
        {
            get
            {
                return szActionTime;
            }

            set
            {
                szActionTime = value;
            }
        }

        public string LoginTime
        {
            get
            {
                return szLoginTime;
            }

            set
            {
                szLoginTime = value;
            }
        }

        public string LogoutTime
        {
            get
            {
                return szLogoutTime;
            }

            set
            {
                szLogoutTime = value;
            }
        }

        public string Username
        {
            get
            {
                return szUsername;
            }

            set
            {
                szUsername = value;
            }
        }

        /// <summary>
        /// Constructor to instantiate the class properties and set the default values
        /// </summary>
        public AuditLogItem()
        {
            // Each field starts as an empty string rather than null, so a new item can be shown or
            // concatenated without null checks, though the setters still accept null.
            szDetails = "";
            szActionTime = "";
            szLoginTime = "";
            szLogoutTime = "";
            szUsername = "";
        }
    }
}
