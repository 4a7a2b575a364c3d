using System;

namespace ObbeLix
{
    /// <summary>
    /// Unlike DeleteObjectModel, this carries no CloudGUID, only local and directory identifiers.
    /// </summary>
    public class MapObjectModel
    {
        public string ObjectType { get; set; } // (REQUIRED)
        public string UniqueIdentifier { get; set; } /* AD Object GUID */ // (REQUIRED)
        public string LocalGUID { get; set; } // (REQUIRED)
    }
}
