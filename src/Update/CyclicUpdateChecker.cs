/*
 * Starts a Quartz scheduler that runs UpdateJob once shortly after startup and again every night
 * at a randomly chosen time. Start installs AlvedorJobFactory as the scheduler's job factory
 * before scheduling anything, because UpdateJob needs constructor arguments that Quartz's default
 * factory cannot supply.
 */
namespace Alvedor.InfoCenter.OnPremisesBackend.Update
{
    using System;
    using System.Threading.Tasks;
    using Quartz;
    using Quartz.Impl;
    using Serilog;

    public class CyclicUpdateChecker
    {
        private readonly ILogger _logger;
        private IScheduler _sched;
        private readonly AlvedorJobFactory _factory;
        private const int Waitingminutes = 1;

        public CyclicUpdateChecker(ILogger logger, string serviceName)
        {
            _logger = logger;
            _factory = new AlvedorJobFactory(_logger, serviceName);
        }

        // https://stackoverflow.com/questions/22587185/simple-quartz-and-topshelf-project
        public async Task Start()
        {
            _logger.Information("CyclicUpdateChecker started.");
            var sf = new StdSchedulerFactory();
            _sched = await sf.GetScheduler();
            _sched.JobFactory = _factory;
            var job = JobBuilder.Create<UpdateJob>()
                .Build();
            var triggerStart = TriggerBuilder.Create()
                .StartAt(DateTimeOffset.Now.AddMinutes(Waitingminutes))
                .ForJob(job)
                .Build();
            _logger.Information($"*** Update job starts in {Waitingminutes} minutes. ***");

            var random = new Random();
            // Random.Next excludes its upper bound, so the hour is 1 to 4 and the minute is 0 to
            // 59. The log prints the minute without padding, so 3:5 means 03:05.
            var hour = random.Next(1, 5);
            var minute = random.Next(0, 60);
            _logger.Information($"*** Nightly-Update job starts at {hour}:{minute}. ***");

            var triggerDaily = TriggerBuilder.Create()
                .WithSchedule(CronScheduleBuilder.DailyAtHourAndMinute(hour, minute))
                .StartNow()
                .ForJob(job)
                .Build();
            // Both triggers drive the same job. Passing replace=true overwrites any stored job or
            // triggers that have the same keys instead of failing.
            await _sched.ScheduleJob(job, new[] { triggerStart, triggerDaily }, true);
            await _sched.Start();
        }
    }
}
