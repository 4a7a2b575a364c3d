/*
 * Pairs a user password with the cloud and unique identifiers that pick out the user it belongs
 * to.
 */
namespace ObbeLix
{
    public class UpdateUserPasswordModel
    {
        public string CloudGUID { get; set; } // (REQUIRED)
        public string UserPassword { get; set; } // (REQUIRED)
        public string UniqueIdentifier { get; set; } // (REQUIRED)
    }
}
