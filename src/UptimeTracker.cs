/*
 * Counts service uptime in the database. Start ensures that row Id 1 exists in dbo.UptimeTracking,
 * then launches a background loop that adds one to its counter every 10 seconds. Stop cancels the
 * loop and waits up to one second for it to end. Each SQL statement opens its own connection.
 */
using Serilog;
using System;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace Alvedor.InfoCenter.OnPremisesBackend
{
    public class UptimeTracker
    {
        private const int _INCREMENT_INTERVAL = 10 * 1000;
        private const int _STOPPING_WAIT_TIME = 1 * 1000;
        private CancellationTokenSource _cancellationTokenSource;
        private Task _task;

        private readonly string _connectionString;
        private readonly ILogger _logger;

        public UptimeTracker(string connectionString, ILogger logger)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Start()
        {
            // Cancelling any previous loop first keeps a repeated Start from running two loops
            // against the same counter.
            CancelTask();
            // Runs synchronously, so a database error here propagates out of Start before any loop
            // is created.
            CreateCounterRecord();

            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;   
            _task = Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    // A failed increment is logged and the loop keeps going; only cancellation
                    // ends it.
                    try
                    {
                        IncrementCounter();
                    }
                    catch(Exception ex)
                    {
                        _logger.Error(ex, "Error while trying to increment uptime counter.");
                    }
                        
                    // Waiting with the token makes cancellation interrupt the 10-second pause at
                    // once by throwing, which ends the task as canceled.
                    Task.Delay(_INCREMENT_INTERVAL, token).Wait(token);
                }
            }, token);
        }

        public void Stop()
        {
            CancelTask();
        }

        private void CancelTask()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource = null;
            }

            if (_task != null)
            {
                var task = _task;
                _task = null;
                // Waits at most one second for the loop to end, canceled or not. If the loop is
                // inside a SQL call, it may finish that call after Stop returns.
                Task.WhenAny(task).Wait(_STOPPING_WAIT_TIME);
            }
        }

        private void CreateCounterRecord()
        {
            ExecuteSql(@"
IF NOT EXISTS(SELECT * FROM dbo.UptimeTracking WHERE Id = 1)
BEGIN
	INSERT INTO dbo.UptimeTracking (Id, UptimeCounter) VALUES(1, 0);
END
");
        }

        private void IncrementCounter()
        {
            ExecuteSql(@"
UPDATE dbo.UptimeTracking
SET
    UptimeCounter = UptimeCounter + 1
WHERE
    Id = 1;
");
        }

        private void ExecuteSql(string sql)
        {
            using (var sqlConnection = new SqlConnection(_connectionString))
            {
                sqlConnection.Open();
                using (var sqlCommand = sqlConnection.CreateCommand())
                {
                    sqlCommand.CommandText = sql;
                    sqlCommand.ExecuteNonQuery();
                }
            }
        }
    }
}
