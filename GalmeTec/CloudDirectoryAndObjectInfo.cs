/*
 * Two plain data classes with public settable properties: a root directory with a list of
 * suffixes, and an object's numeric id plus two identifier strings.
 */
namespace GalmeTec
{
    public class CloudDirectory
    {
        public string RootDir { get; set; }
        /// <summary>
        /// This array has no initializer, so it is null until set.
        /// </summary>
        public string[] DefaultSuffix { get; set; }
    }
    public class ObjectInfo
    {
        public int id { get; set; }
        public string uniqueIdentifier { get; set; }
        public string guid { get; set; }
    }
}
