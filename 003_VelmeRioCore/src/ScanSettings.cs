namespace VelmeRio.Core
{
    /// <summary>What one scan asks the device for.</summary>
    public class ScanSettings
    {
        public PaperSource Source { get; set; } = PaperSource.Glass;
        public ColorMode Color { get; set; } = ColorMode.Color;
        public int Dpi { get; set; } = 200;
        public PaperSize Paper { get; set; } = PaperSize.A4;
        public bool ShowDriverUi { get; set; }
        public bool AllowProgressUi { get; set; }
        /// <summary>How long a busy eSCL scanner is waited for before the scan fails with Busy.</summary>
        public int BusyTimeoutSec { get; set; } = 150;
        /// <summary>Also release finished jobs of other clients while the scanner is busy.</summary>
        public bool ReleaseForeignCompletedJobs { get; set; }

        /// <summary>Paper size in inches; Max gives 0 x 0, the device's largest area.</summary>
        public void PaperInches(out double w, out double h)
        {
            switch (Paper)
            {
                case PaperSize.Letter: w = 8.5; h = 11; break;
                case PaperSize.Legal: w = 8.5; h = 14; break;
                case PaperSize.Max: w = 0; h = 0; break;
                default: w = 210 / 25.4; h = 297 / 25.4; break;
            }
        }

        public override string ToString()
        {
            return Source + ", " + Color + ", " + Dpi + " dpi, " + Paper + (ShowDriverUi ? ", driver UI" : "");
        }
    }
}
