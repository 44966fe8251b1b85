/*
 * Guards every derived Web API controller with a shared-secret header check and wraps each allowed
 * request in begin and end log entries. The constructor reads the secret from the "security"
 * configuration section. ExecuteAsync compares that secret with the request header and, on a
 * match, hands off to ExecuteLogged, which runs the normal ApiController pipeline.
 */
namespace Alvedor.InfoCenter.OnPremisesBackend.Controllers
{
    using System;
    using System.Configuration;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Web.Http.Controllers;
    using Configuration;
    using Serilog;

    public abstract class BaseController : ApiController
    {
        private readonly string _sharedSecret;
        private readonly ILogger _logger = Log.Logger;

        protected BaseController() 
        {
            // GetSection returns null when no "security" section is configured, so a controller
            // can only be constructed when that section exists.
            var section = (SecuritySection)ConfigurationManager.GetSection("security");
            _sharedSecret = section.SharedSecret;
        }

        public override Task<HttpResponseMessage> ExecuteAsync(HttpControllerContext controllerContext, CancellationToken cancellationToken)
        {
            // A header may carry several values, and one exact, case-sensitive match is enough.
            // Without the header or a match, the action never runs and an empty 403 response is
            // returned.
            if (controllerContext.Request.Headers.TryGetValues("X-SHARED-SECRET", out var headerValues) &&
                headerValues.Any(v => v == _sharedSecret)
            )
            {
                return ExecuteLogged(controllerContext, cancellationToken);
            }
            else
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden));
            }
        }

        public async Task<HttpResponseMessage> ExecuteLogged(HttpControllerContext controllerContext, CancellationToken cancellationToken)
        {
            // The same GUID appears in both log lines so that overlapping requests can be paired,
            // and the finally block writes the End entry even when the action throws.
            var guid = Guid.NewGuid();
            try
            {
                _logger.Information($"Execute Begin - {guid}");
                return await base.ExecuteAsync(controllerContext, cancellationToken);
            }
            finally
            {
                _logger.Information($"Execute End -  {guid}");
            }
        }
    }
}
