using Shared.Debug.Interfaces;

namespace Shared.Debug
{
    /// <summary>
    /// Adapter class to add multiple log targets
    /// </summary>
    public class CompositeLogger : ILogTarget, IDisposable
    {
        private readonly IList<ILogTarget> _loggers;

        /// <param name="logTargets">An array of loggers to use for logging.</param>
        public CompositeLogger(params ILogTarget[] logTargets)
        {
            // OfType drops null entries from the params array, so a null target passed in is
            // silently skipped.
            _loggers = logTargets.OfType<ILogTarget>().ToList();
        }

        /// <inheritdoc />
        public void Log(DateTime time, LogLevel level, string message)
        {
            foreach (var logger in _loggers)
            {
                // Targets are called in insertion order. An exception from one target stops the
                // targets after it from receiving this entry.
                logger.Log(time, level, message);
            }
        }

        /// <summary>
        /// Close all logs that are also disposable.
        /// </summary>
        public void Dispose()
        {
            // Targets that do not implement IDisposable are skipped; disposing twice calls Dispose
            // on each target twice.
            foreach (var logger in _loggers)
            {
                (logger as IDisposable)?.Dispose();
            }
        }

        public void Add(ILogTarget logger)
        {
            // Add is not synchronized with Log, so adding a target while another thread is logging
            // can break the enumeration.
            _loggers.Add(logger);
        }
    }
}
