/*
 * Screenshot storage kinds, matched by name against the configured provider.
 */
namespace Oblatix.ManicTime.Shared.Screenshots
{
    public enum ScreenshotStorageDataProviderType
    {
        LocalDisk
    }
}
