/*
 * Simple jobs whose Execute blocks the calling thread for up to 50 ticks of 100 ms, about five
 * seconds, logging every tenth tick, and then returns an already completed task. The three
 * subclasses differ only in the Priority they report.
 */
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Nordetia.Core.Services.Jobs.Test
{
    public abstract class TestJob : IJob
    {
        private ILogger logger = LogManager.GetCurrentClassLogger();

        public abstract JobPriority Priority { get; }

        public Task Execute(CancellationToken token)
        {
            logger.Info("Execute(Priority={0})", Priority);
            
            for (int i = 0; i < 50; i++)
            {
                System.Threading.Thread.Sleep(100);
                if (i % 10 == 0) logger.Debug($"{i} => Tick..");
                // The token is checked only after each sleep, so cancellation takes effect within
                // about 100 ms and still logs completion.
                if (token.IsCancellationRequested)
                {
                    logger.Info("Cancellation requested. Exiting..");
                    break;
                }
            }
            
            logger.Info("Job Completed. Exiting..");
            return Task.CompletedTask;
        }
    }

    public class HighPriorityTestJob : TestJob
    {
        public override JobPriority Priority => JobPriority.High;
    }

    public class NormalPriorityTestJob : TestJob
    {
        public override JobPriority Priority => JobPriority.Normal;
    }

    public class LowPriorityTestJob : TestJob
    {
        public override JobPriority Priority => JobPriority.Low;
    }
}
