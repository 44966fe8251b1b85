/*
 * Supplies Quartz with job instances: each firing gets a new UpdateJob built from the logger and
 * service name given at construction, whatever job type the bundle names. ReturnJob only writes a
 * log entry; it disposes and reuses nothing.
 */
namespace Alvedor.InfoCenter.OnPremisesBackend.Update
{
    using Quartz;
    using Quartz.Spi;
    using Serilog;

    public class AlvedorJobFactory : IJobFactory
    {
        private readonly ILogger _logger;
        private readonly string _serviceName;
        public AlvedorJobFactory(ILogger logger, string serviceName)
        {
            _logger = logger;
            _serviceName = serviceName;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            _logger.Debug("Job requested.");
            return new UpdateJob(_logger, _serviceName);
        }

        public void ReturnJob(IJob job)
        {
            _logger.Debug("Job returned.");
        }
    }
}
