/*
 * Dispatches posted UI requests by name. The types in this assembly marked [UiRequest] are found
 * once and keyed by class name, ignoring case, and the route name picks one. Write-access requests
 * need EditTimelines, which AuthorizationToken grants only to administrators. The body is bound to
 * the request type and passed to its IRequestHandler, resolved from the request's services.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers
{
    /// <summary>Runs the UI request named in the route (the JSON body is the request record) after its [UiRequest] access check.</summary>
    [Route("ui-api/request")]
    [Authorize]
    public class UiRequestController(IAuthorizationTokenAccessor authorizationTokenAccessor) : Controller
    {
        /// <summary>
        /// Built once per process; two marked types whose names differ only in case make
        /// ToDictionary throw when the class is first used.
        /// </summary>
        private static readonly Dictionary<string, Type> RequestTypes = typeof(UiRequestController).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(UiRequestAttribute), false).Length > 0)
            .ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        [HttpPost]
        [Route("{requestName}")]
        public async Task<IActionResult> Post(string requestName, [FromBody] JToken? body, CancellationToken cancellationToken)
        {
            if (!RequestTypes.TryGetValue(requestName, out var requestType))
                return NotFound();

            var access = ((UiRequestAttribute)requestType.GetCustomAttributes(typeof(UiRequestAttribute), false)[0]).Access;
            if (access == UiRequestAccess.Write)
                authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

            // Single throws unless the type implements IRequest<T> exactly once; T is the response
            // type.
            var responseType = requestType.GetInterfaces().Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>)).GetGenericArguments()[0];
            var handler = HttpContext.RequestServices.GetRequiredService(typeof(IRequestHandler<,>).MakeGenericType(requestType, responseType));
            // An absent body binds as an empty object, so every property keeps its default.
            var request = (body ?? new JObject()).ToObject(requestType);
            var task = (Task)handler.GetType().GetMethod("Handle")!.Invoke(handler, [request, cancellationToken])!;
            await task.ConfigureAwait(false);
            // Result is read by reflection because the handler's Task<T> has a T known only at run
            // time.
            return Json(task.GetType().GetProperty("Result")!.GetValue(task));
        }
    }
}
