using System;
using System.Threading;
using System.Threading.Tasks;

namespace Nordetia.Core
{
    /// <summary>
    /// Retries an action when SQLite is busy/locked (e.g. DB on network share, multiple processes).
    /// </summary>
    public static class SqliteBusyRetry
    {
        /// <summary>Default max attempts, including the first try.</summary>
        public const int DefaultMaxAttempts = 5;

        /// <summary>Synchronous retry. Runs <paramref name="action"/>; on SQLite busy/locked, logs and retries up to <paramref name="maxAttempts"/> attempts in total with increasing delay.</summary>
        /// <param name="action">Action to execute.</param>
        /// <param name="logger">NLog logger for busy/locked warnings and retry delay.</param>
        /// <param name="operationName">Description for log messages (e.g. &quot;SaveChanges&quot;, &quot;DeleteLibrary&quot;).</param>
        /// <param name="maxAttempts">Max attempts. Default 5.</param>
        public static void Run(Action action, NLog.ILogger logger, string operationName, int maxAttempts = DefaultMaxAttempts)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            // Delays run 100, 200, 400 and 800 ms for the default five attempts, and are capped at
            // 2000 ms for larger maxAttempts.
            int delayMs = 100;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex) when (ex.IsSqliteBusyOrLockedException() && attempt < maxAttempts)
                {
                    logger?.Warn(ex, "SQLite busy/locked during {0} (attempt {1}/{2}). Retrying in {3}ms...", operationName, attempt, maxAttempts, delayMs);
                    Thread.Sleep(delayMs);
                    delayMs = Math.Min(delayMs * 2, 2000);
                }
            }
        }

        /// <summary>Async retry. Awaits <paramref name="action"/>; on SQLite busy/locked, logs and retries up to <paramref name="maxAttempts"/> attempts in total with increasing delay.</summary>
        /// <param name="action">Async action to execute.</param>
        /// <param name="logger">NLog logger for busy/locked warnings and retry delay.</param>
        /// <param name="operationName">Description for log messages.</param>
        /// <param name="maxAttempts">Max attempts. Default 5.</param>
        public static async Task RunAsync(Func<Task> action, NLog.ILogger logger, string operationName, int maxAttempts = DefaultMaxAttempts)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            // Same schedule as Run, but waits without blocking a thread.
            int delayMs = 100;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    await action().ConfigureAwait(false);
                    return;
                }
                catch (Exception ex) when (ex.IsSqliteBusyOrLockedException() && attempt < maxAttempts)
                {
                    logger?.Warn(ex, "SQLite busy/locked during {0} (attempt {1}/{2}). Retrying in {3}ms...", operationName, attempt, maxAttempts, delayMs);
                    await Task.Delay(delayMs).ConfigureAwait(false);
                    delayMs = Math.Min(delayMs * 2, 2000);
                }
            }
        }
    }
}
