/*
 * Shared enumerations for scanning: backend kinds, paper sizes and sources, color modes, page and
 * PDF output choices, the phases reported while a scan runs, and the kinds of failure a scan can
 * end with.
 */
using System.Drawing;

namespace VelmeRio.Core {
    public enum BackendKind { Escl, Wia, Twain }
    public enum PaperSize { A4, Letter, Legal, Max }
    public enum PaperSource { Glass, Feeder, Duplex }
    public enum ColorMode { Color, Gray, BlackWhite }
    public enum PageFormat { Jpeg, Png }
    public enum PdfQuality { Original, Balanced, Small }
    public enum ScanPhase { Connecting, ScannerBusy, Scanning, WaitingForNextPage, Finishing, Done }

    /// <summary>
    /// Why a scan did not (or did not fully) succeed.
    /// </summary>
    public enum ScanErrorKind {
        FeederEmpty,
        PaperJam,
        Busy,
        Offline,
        Canceled,
        DriverHang,
        NotSupported,
        NoPages,
        Failed
    }
}
