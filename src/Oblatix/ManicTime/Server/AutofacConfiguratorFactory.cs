/*
 * Makes a new configurator from the settings and startup arguments on each call.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server
{
    public static class AutofacConfiguratorFactory
    {
        public static AutofacConfigurator Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments) =>
            new(appSettings, startupArguments);
    }
}
