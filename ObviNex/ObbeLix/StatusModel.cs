/*
 * Carries the outcome of an operation as a success flag plus error text, and ObjectTemplateModel
 * extends it.
 */
namespace ObbeLix
{
    public class StatusModel
    {
        private string szErrorMessage;
        private bool bIsSuccess;

        public string ErrorMessage
        {
            get
            {
                return szErrorMessage;
            }

            set
            {
                szErrorMessage = value;
            }
        }

        public bool IsSuccess
        {
            get
            {
                return bIsSuccess;
            }

            set
            {
                bIsSuccess = value;
            }
        }

        /// <summary>
        /// Constructor to instantiate the class properties and set the default values
        /// </summary>
        public StatusModel()
        {
            // A new model reports failure until a caller sets IsSuccess to true, and its message
            // starts empty rather than null.
            szErrorMessage = "";
            bIsSuccess = false;
        }
    }
}
