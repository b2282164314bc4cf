using System;
using System.Threading;

namespace VelmeRio.Core
{
    /// <summary>Runs a function on a dedicated STA thread beneath a watchdog.</summary>
    public static class StaRunner
    {
        /// <summary>Runs <paramref name="work"/> on its own background STA
        ///  thread under a watchdog: a hung COM driver can block inside the
        ///  call, and the caller would otherwise freeze with it. With
        ///  timeoutSec &gt; 0 a call that does not return in time throws a
        ///  DriverHang ScanException and the stray thread is abandoned;
        ///  timeoutSec 0 waits without limit.</summary>
        public static T Run<T>(Func<T> work, int timeoutSec, string what, CancellationToken ct = default(CancellationToken))
        {
            T result = default(T);
            Exception error = null;
            var done = new System.Threading.ManualResetEventSlim(false);
            // Errors are caught on the worker thread and rethrown on the caller's, because an
            // exception escaping a thread would end the process.
            var th = new Thread(() => { try { result = work(); } catch (Exception e) { error = e; } finally { done.Set(); } })
            { IsBackground = true, Name = what };
            // COM drivers expect a single-threaded apartment, so the apartment must be set before
            // Start.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            var t0 = DateTime.UtcNow;
            // Poll every 500 ms for completion or timeout; a cancelled token throws
            // OperationCanceledException at once and the stray thread is abandoned.
            while (!done.Wait(500, ct))
                if (timeoutSec > 0 && (DateTime.UtcNow - t0).TotalSeconds > timeoutSec)
                {
                    Log.E("sta", what + " did not return within " + timeoutSec + " s - the driver appears to be hung. Restart the app before using this scanner again.");
                    throw new ScanException(ScanErrorKind.DriverHang, what + " did not return within " + timeoutSec + " s", null);
                }
            if (error != null)
            {
                // Scan and cancellation errors pass through unchanged; anything else is wrapped as
                // Failed, with the original kept as the inner exception.
                if (error is ScanException || error is OperationCanceledException) throw error;
                throw new ScanException(ScanErrorKind.Failed, what + ": " + error.Message, error);
            }
            return result;
        }
    }
}
