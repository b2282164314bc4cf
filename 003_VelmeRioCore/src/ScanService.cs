/*
 * Holds one long-lived instance of each scanner backend and merges their device lists. For returns
 * the backend for a kind and treats any kind other than Wia or Escl as Twain. ListAll queries each
 * enabled backend on the thread pool, waits for all of them, and concatenates results in eSCL,
 * WIA, TWAIN order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelmeRio.Core.Escl;
using VelmeRio.Core.Twain;
using VelmeRio.Core.Wia;

namespace VelmeRio.Core
{
    public class ScanService
    {
        public EsclBackend Escl { get; } = new EsclBackend();
        public WiaBackend Wia { get; } = new WiaBackend();
        public TwainBackend Twain { get; } = new TwainBackend();

        public IScanBackend For(BackendKind k) { return k == BackendKind.Wia ? (IScanBackend)Wia : k == BackendKind.Escl ? (IScanBackend)Escl : (IScanBackend)Twain; }

        /// <summary>Enumerates every available backend in parallel and merges the
        ///  results. A backend that throws contributes nothing rather than failing the list.</summary>
        public List<ScanDevice> ListAll(bool escl = true, bool wia = true, bool twain = true)
        {
            var tasks = new List<Task<List<ScanDevice>>>();
            if (escl) tasks.Add(Task.Run(() => Safe(Escl)));
            if (wia) tasks.Add(Task.Run(() => Safe(Wia)));
            if (twain) tasks.Add(Task.Run(() => Safe(Twain)));
            // Safe catches every backend exception, so WaitAll and Result do not throw because of
            // a ListDevices failure.
            Task.WaitAll(tasks.ToArray());
            return tasks.SelectMany(t => t.Result).ToList();
        }

        private static List<ScanDevice> Safe(IScanBackend b)
        {
            try { return b.ListDevices(); }
            catch (Exception e) { Log.W(b.Kind.ToString().ToLowerInvariant(), "device list failed: " + e.Message); return new List<ScanDevice>(); }
        }
    }
}
