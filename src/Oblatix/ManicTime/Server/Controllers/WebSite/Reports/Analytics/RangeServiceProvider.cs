/*
 * Hands out a new RangeService on every Create call.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics
{
    public class RangeServiceProvider
    {
        public RangeService Create() => new();
    }
}
