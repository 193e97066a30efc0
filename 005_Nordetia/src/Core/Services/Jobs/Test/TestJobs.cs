/*
 * Simulates a job for testing by blocking the calling thread for about five seconds, in 50 sleeps
 * of 100 ms. It logs every tenth step and stops early once cancellation is seen. It then returns
 * an already completed task. The three subclasses differ only in the priority they report.
 */
using NLog;
using System.Threading;
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Jobs.Test
{
    public abstract class TestJob : IJob
    {
        public abstract JobPriority Priority { get; }

        public Task Execute(CancellationToken token)
        {
            logger.Info("Beginning job execution: {0}", Priority);
            var milliseconds = 100;
            var nOfTimes = 50;
            // Steps 0, 10, 20, 30 and 40 are logged. Cancellation is checked only after each
            // sleep, so stopping can lag a request by up to 100 ms.
            for (var i = 0; i < nOfTimes; i++)
            {
                Thread.Sleep(milliseconds);
                if (i % 10 == 0)
                {
                    logger.Debug($"Executed step: {i}");
                }
                if (token.IsCancellationRequested)
                {
                    logger.Info($"Cancellation requested");
                    break;
                }
            }

            logger.Info($"Finished job execution");
            // All the work above runs synchronously, so callers get the task only after the loop
            // ends.
            return Task.CompletedTask;
        }

        NLog.ILogger logger = LogManager.GetCurrentClassLogger();
    }

    public class HighPriorityTestJob : TestJob
    {
        public override JobPriority Priority
        {
            get { return JobPriority.High; }
        }
    }

    public class NormalPriorityTestJob : TestJob
    {
        public override JobPriority Priority
        {
            get { return JobPriority.Normal; }
        }
    }

    public class LowPriorityTestJob : TestJob
    {
        public override JobPriority Priority
        {
            get { return JobPriority.Low; }
        }
    }
}
