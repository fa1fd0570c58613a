/*
 * Settings tags read by the configuration manager and by Jötunn: an entry tagged IsAdminOnly can only
 * be changed by a server admin, and the server's value is synced to every client.
 */
namespace SolteDor;

internal sealed class ConfigurationManagerAttributes
{
    /// <summary>When true, only an admin may change the entry and the server's value applies.</summary>
    public bool? IsAdminOnly;
}
