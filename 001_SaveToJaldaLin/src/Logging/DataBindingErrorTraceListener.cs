/*
 * Forwards each Write and WriteLine message as a warning, prefixed as a data binding warning, to
 * an optional logger. Without a logger the messages are dropped.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SaveToJaldaLin.Logging
{
    public class DataBindingErrorTraceListener : TraceListener
    {
        private ILogger _optionalLog;

        public DataBindingErrorTraceListener()
        {
        }

        public DataBindingErrorTraceListener(ILogger log)
        {
            _optionalLog = log;
        }

        public override void Write(string message) => _optionalLog?.LogWarning("Data binding warning: " + message);

        public override void WriteLine(string message) => _optionalLog?.LogWarning("Data binding warning: " + message);
    }
}
