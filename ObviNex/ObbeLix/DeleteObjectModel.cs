/*
 * Carries the object type and its local, cloud and unique identifiers, all of which are marked
 * required, to pick out a single object.
 */
namespace ObbeLix
{
    public class DeleteObjectModel
    {
        public string LocalGUID { get; set; } // (REQUIRED)
        public string ObjectType { get; set; } // (REQUIRED)
        public string CloudGUID { get; set; } // (REQUIRED)
        public string UniqueIdentifier { get; set; } // (REQUIRED)
    }
}
