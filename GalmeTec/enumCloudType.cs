// The PushType values (instance key) under which configuration changes are also pushed to the log endpoint.
namespace GalmeTec
{
    public enum enumCloudType
    {
        OriginalO365 = 2,
        DefaultO365 = 3
    }
}
