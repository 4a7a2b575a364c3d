/*
 * Holds a cloud directory's root path and its default suffixes, plus the status fields it
 * inherits.
 */
namespace ObbeLix
{
    public class CloudDirectory : StatusModel
    {
        public string RootDir { get; set; }
        public string[] DefaultSuffix { get; set; }
    }
}
