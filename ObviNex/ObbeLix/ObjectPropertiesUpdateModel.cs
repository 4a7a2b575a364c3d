using System.Collections.Generic;

namespace ObbeLix
{
    public class ObjectPropertiesUpdateModel : ObjectTemplateModel
    {
        public byte[] ThumbnailPhotoBytes { get; set; }                 // (OPTIONAL) ro.user and lo.contact
        public List<string> GroupMembersCloudGUIDs { get; set; }        // (OPTIONAL) ro.subgroup, ro.guestuser, lo.group
        /// <summary>
        /// Dictionary keys are unique, so one source property maps to exactly one target; an entry
        /// {A: B} writes source A into target B.
        /// </summary>
        public Dictionary<string, string> PropertiesToUpdate { get; set; } //  (source:target) => key: property name in source object, value: property name in target object
        public List<string> PropertiesList { get; set; }                // List of attributes to update from source. Pass "ALL" to update all attributes
    }
}
