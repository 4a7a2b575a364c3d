namespace ObbeLix
{
    /// <summary>
    /// Only GroupType is declared in this class; the fields listed below are documented here, not
    /// declared.
    /// </summary>
    public class ObjectResponseModel : ObjectTemplateModel
    {
        /* ObjectType */ // (REQUIRED)
        /* UniqueIdentifier */ // (REQUIRED)
        /* ParentUniqueIdentifier */ // (REQUIRED)
        /* LocalGUID */ // (REQUIRED)
        /* CloudGUID */ // (REQUIRED)
        /* SourceName */ // (REQUIRED)
        /* LastSyncTimeUTC */ // (REQUIRED)
        /* LastPropertiesSet */ // (OPTIONAL)
        /* ParentLocalGUID */ // (REQUIRED)
        /* OutboundTriggered */ // (REQUIRED)
        public string GroupType { get; set; } // (OPTIONAL) ro.subgroup
    }
}
