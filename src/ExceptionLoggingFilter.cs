/*
 * Global Web API action filter that writes an error log entry whenever an action throws or returns
 * a 5xx response. The message combines the controller type, the action name, the arguments as JSON
 * and the response body. Each helper catches its own failures and falls back to an empty or null
 * part, so one broken piece never stops the entry from being written. If the action context itself
 * is missing, only a generic sentence is logged.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Alvedor.InfoCenter.OnPremisesBackend
{
    public class ExceptionLoggingFilter : ActionFilterAttribute
    {
        private readonly ILogger _logger;

        public ExceptionLoggingFilter()
        {
            _logger = Log.Logger;
        }

        /// <summary>
        /// Runs after every action. An exception is logged together with its stack. Without an
        /// exception, any status from 500 upward is logged too: a 503 whose body is "busy" yields a
        /// message ending in "Response: busy". Statuses below 500 are never logged.
        /// </summary>
        public override async Task OnActionExecutedAsync(HttpActionExecutedContext ctx, CancellationToken cancellationToken)
        {
            await base.OnActionExecutedAsync(ctx, cancellationToken);

            if (ctx.Exception != null)
            {
                var message = await BuildMessage(ctx);
                _logger.Error(ctx.Exception, message);
            }
            else if (ctx.Response != null && ctx.Response.StatusCode >= System.Net.HttpStatusCode.InternalServerError)
            {
                var message = await BuildMessage(ctx);
                _logger.Error(message);
            }
        }

        /// <summary>
        /// If anything fails while the parts are assembled, the generic message below is used and
        /// nothing propagates out of the filter.
        /// </summary>
        private async Task<string> BuildMessage(HttpActionExecutedContext ctx)
        {
            if (ctx.ActionContext != null)
            {
                try
                {
                    var controllerName = GetControllerName(ctx.ActionContext);
                    var actionName = GetActionName(ctx.ActionContext);
                    var arguments = FormatArguments(ctx.ActionContext.ActionArguments);
                    var response = await GetResponseContent(ctx.Response);

                    return $"Error during handling API request. Controller: {controllerName}, Action: {actionName}, Arguments: {arguments}. Response: {response}";
                }
                catch
                {
                    // Ignore errors during logging
                }
            }

            return "Error during handling API request.";
        }

        private async Task<string> GetResponseContent(HttpResponseMessage response)
        {
            try
            {
                if (response != null && response.Content != null)
                {
                    return await response.Content.ReadAsStringAsync();
                }

                return null;
            }
            catch (Exception)
            {
                // Ignore errors during fetching or formatting
                return null;
            }
        }

        /// <summary>
        /// Null arguments give an empty string; otherwise the map of parameter names to values is
        /// rendered as indented JSON.
        /// </summary>
        private string FormatArguments(Dictionary<string, object> actionArguments)
        {
            try
            {
                if(actionArguments != null)
                {
                    return actionArguments.ToJson();
                }

                return string.Empty;
            }
            catch (Exception)
            {
                // Ignore errors during formatting
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses the full type name of the controller instance, including its namespace.
        /// </summary>
        private static string GetControllerName(HttpActionContext ctx)
        {
            try
            {
                return ctx.ControllerContext.Controller.GetType().FullName;
            }
            catch (Exception)
            {
                // Ignore errors during fetching or formatting
                return string.Empty;
            }
        }

        private static string GetActionName(HttpActionContext ctx)
        {
            try
            {
                return ctx.ActionDescriptor.ActionName;
            }
            catch (Exception)
            {
                // Ignore errors during fetching or formatting
                return string.Empty;
            }
        }
    }
}
