using Autofac;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime
{
    /// <summary>The ManicTime sign-in: the signed-in user's token and the data protection keys of the sign-in cookie.</summary>
    public class ManicTimeAuthenticationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<HttpAuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();
            builder.RegisterType<DataProtectionKeyRepository>().SingleInstance();
        }
    }
}
