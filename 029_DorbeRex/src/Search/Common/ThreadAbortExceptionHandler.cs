using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// Called first in a catch block that handles item failures: a job being stopped aborts its
    /// thread, and that abort goes on up instead of being handled as a failure of the item.
    /// </summary>
    public static class ThreadAbortExceptionHandler
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ThreadAbortExceptionHandler));

        public static void HandleException(Exception exception)
        {
            if (exception is ThreadAbortException)
            {
                _logger.Debug("[HandleException] The thread is being aborted; the operation stops.");
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
        }
    }
}
