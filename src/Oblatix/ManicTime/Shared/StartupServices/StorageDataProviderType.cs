/*
 * Storage provider kinds, matched by name against the configured default.
 */
namespace Oblatix.ManicTime.Shared.StartupServices
{
    public enum StorageDataProviderType
    {
        SQLite
    }
}
