/*
 * Builds the OWIN pipeline. An Autofac container resolves every API controller in this assembly.
 * Web API is configured with two routes, JSON-only formatting and the global exception logging
 * filter. The Autofac middleware is added before Web API so it sits earlier in the pipeline.
 */
using Autofac;
using Autofac.Integration.WebApi;
using Owin;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Dispatcher;

namespace Alvedor.InfoCenter.OnPremisesBackend
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            var container = RegisterServices();
            app.UseAutofacMiddleware(container);

            // Full exception details go to local callers only (the relay connector calls from this
            // machine); remote callers get a generic error.
            var config = new HttpConfiguration()
            {
                IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.LocalOnly,
                DependencyResolver = new AutofacWebApiDependencyResolver(container)
            };

            config.Routes.MapHttpRoute(
                "Default",
                "api/{controller}/{action}");

            // Lets a bare "status" path reach Status.GetStatus without the api prefix.
            config.Routes.MapHttpRoute(
                "Status",
                "status",
                new { controller = "Status", action = "GetStatus" });

            ConfigureJson(config);

            ConfigureFilter(config);

            app.UseWebApi(config);
        }

        private static IContainer RegisterServices()
        {
            var builder = new ContainerBuilder();
            builder.RegisterApiControllers(Assembly.GetExecutingAssembly());
            return builder.Build();
        }

        private static void ConfigureFilter(HttpConfiguration config)
        {
            config.Filters.Add(new ExceptionLoggingFilter());
        }

        private static void ConfigureJson(HttpConfiguration config)
        {
            // Clearing first removes the XML formatter, so responses are JSON whatever the Accept
            // header asks for.
            config.Formatters.Clear();
            config.Formatters.Add(new JsonMediaTypeFormatter());
        }
    }
}
