/*
 * On platforms other than Windows, registers ASP.NET Core data protection so that keys are stored
 * as plain XML in a repository taken from the Autofac container. On Windows it registers nothing.
 */
using System;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

internal static class DataProtectionExtensions {
    public static void AddManicTimeDataProtection(this IServiceCollection services, IContainer container) {
        if (OperatingSystem.IsWindows()) {
            return;
        }

        services.AddDataProtection().AddKeyManagementOptions(options => {
            options.XmlEncryptor = new NullXmlEncryptor();
            // The repository is resolved when the options callback runs, so the container passed
            // in must still be able to build it then.
            options.XmlRepository = container.Resolve<DataProtectionKeyRepository>();
        });
    }
}
