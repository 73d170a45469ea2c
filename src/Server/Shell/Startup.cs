/*
 * Builds the ASP.NET Core services and request pipeline. API calls get status codes instead of
 * redirects, and known exceptions become short text responses. The pipeline order matters:
 * exception mapping is outermost, and authentication sits between routing and endpoints.
 */
using Autofac;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Shared;

namespace Server.Shell
{
    /// <summary>The web application: MVC with Newtonsoft JSON, cookie sign-in, data protection and Application Insights.</summary>
    public class Startup(IConfiguration configuration, IContainer container)
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers().AddNewtonsoftJson();
            // An unauthenticated or forbidden call gets status 401 or 403 instead of a redirect to
            // a sign-in or access-denied page.
            services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(options =>
            {
                options.Events.OnRedirectToLogin = context => SetStatusCode(context.Response, StatusCodes.Status401Unauthorized);
                options.Events.OnRedirectToAccessDenied = context => SetStatusCode(context.Response, StatusCodes.Status403Forbidden);
            });
            services.AddManicTimeDataProtection(container);
            services.AddApplicationInsightsTelemetry();
            services.Configure<AppInsightsSamplingSettings>(configuration.GetSection("AppInsights:Sampling"));
        }

        public void Configure(IApplicationBuilder app)
        {
            app.ConfigureAppInsights();
            // Wraps everything after it, so these exceptions from controllers become plain-text
            // responses. For example, a UserNotFoundException gives 404 with "User could not be
            // found."; any other exception passes on.
            app.Use(async (context, next) =>
            {
                try
                {
                    await next(context).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is NotFoundException or OperationValidationException or UnauthorizedAccessException)
                {
                    context.Response.StatusCode = ex switch
                    {
                        NotFoundException => StatusCodes.Status404NotFound,
                        OperationValidationException => StatusCodes.Status400BadRequest,
                        _ => StatusCodes.Status403Forbidden
                    };
                    await context.Response.WriteAsync(ex.Message).ConfigureAwait(false);
                }
            });
            // Static files are served before routing, so a request that matches a file is answered
            // without reaching a controller.
            app.UseFileServer();
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }

        private static Task SetStatusCode(HttpResponse response, int statusCode)
        {
            response.StatusCode = statusCode;
            return Task.CompletedTask;
        }
    }
}
