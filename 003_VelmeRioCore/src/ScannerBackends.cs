/*
 * Contracts between scanner backends and callers: a backend lists devices and runs a scan, pushing
 * pages and phase changes into a sink.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Threading;

namespace VelmeRio.Core {
    public interface IScanSink {
        void OnPage(ScannedPage page);
        void OnPhase(ScanPhase phase, int page, int seconds);
    }

    public interface IScanBackend {
        BackendKind Kind { get; }
        List<ScanDevice> ListDevices();
        int Scan(ScanDevice device, ScanSettings settings, IScanSink sink, CancellationToken ct);
    }
}
