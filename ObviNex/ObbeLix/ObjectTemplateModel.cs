/*
 * Identifies one synchronized object by its local and cloud GUIDs, a unique identifier and an
 * object type, all held as strings. It inherits a success flag and an error message from
 * StatusModel, so the same instance can also report the outcome for that object.
 * ADOperations.InvokeGetObjectsList passes an instance of it to ServiceClient.GetObjectsList.
 */
namespace ObbeLix
{
    /// <summary>
    /// Status Notification of each synchronized object
    /// </summary>
    public class ObjectTemplateModel : StatusModel
    {
        /// <summary>
        /// GUIDs are stored as text rather than Guid values, so no format is checked and any string
        /// is accepted.
        /// </summary>
        private string szLocalGUID;
        private string szCloudGUID;
        private string szUniqueIdentifier;
        private string szObjectType;

        public string LocalGUID
        {
            get
            {
                return szLocalGUID;
            }

            set
            {
                szLocalGUID = value;
            }
        }

        public string CloudGUID
        {
            get
            {
                return szCloudGUID;
            }

            set
            {
                szCloudGUID = value;
            }
        }

        public string UniqueIdentifier
        {
            get
            {
                return szUniqueIdentifier;
            }

            set
            {
                szUniqueIdentifier = value;
            }
        }

        public string ObjectType
        {
            get
            {
                return szObjectType;
            }

            set
            {
                szObjectType = value;
            }
        }

        #region Constructor
        /// <summary>
        /// Constructor to instantiate the class properties and set the default values
        /// </summary>
        public ObjectTemplateModel()
        {
            // The base StatusModel constructor runs first, so a new instance also starts with
            // IsSuccess false and an empty error message.
            szLocalGUID = "";
            szCloudGUID = "";
            szUniqueIdentifier = "";
            szObjectType = "";
        }
        #endregion
    }
}
