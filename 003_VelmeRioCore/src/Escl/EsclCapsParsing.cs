/*
 * Parses eSCL XML replies into plain objects: the capabilities document becomes an EsclCaps with
 * one EsclInputCaps per input source present, and the status document becomes an EsclStatus with
 * its job list. Every lookup matches elements by local name over all descendants, so namespace
 * prefixes are ignored and the first match in document order wins. Missing text comes back as null
 * and missing or unparseable numbers as 0. The exceptions are job Age and ImagesCompleted, which
 * stay -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace VelmeRio.Core.Escl {
    public class EsclInputCaps {
        public List<string> ColorModes = new List<string>();
        public List<int> Resolutions = new List<int>();
        public List<string> Formats = new List<string>();
        /// <summary>
        /// Widths and heights are in 1/300 inch, so a MaxWidth of 2550 means 8.5 inches; each stays
        /// 0 when its element is absent or not an integer.
        /// </summary>
        public int MinWidth, MaxWidth;   // 1/300 inch
        public int MinHeight, MaxHeight;
        public override string ToString() {
            return string.Format("max {0}x{1} (1/300in) colors[{2}] dpi[{3}] formats[{4}]",
                MaxWidth, MaxHeight, string.Join(",", ColorModes), string.Join(",", Resolutions), string.Join(",", Formats));
        }
    }

    public class EsclCaps {
        public string Version;           // ScannerCapabilities/Version
        public string MakeAndModel;
        public string SerialNumber;
        public string Uuid;
        public string AdminUri;
        public EsclInputCaps Platen;
        public EsclInputCaps AdfSimplex;
        /// <summary>
        /// Each of these stays null when the document has no matching input caps element, so null
        /// means the scanner does not offer that source.
        /// </summary>
        public EsclInputCaps AdfDuplex;

        // Namespace-agnostic element search: printers use pwg:, scan: (eSCL 2.x) or no prefix at all.
        static IEnumerable<XElement> All(XContainer x, string local) {
            return x.Descendants().Where(e => e.Name.LocalName == local);
        }
        static XElement First(XContainer x, string local) { return All(x, local).FirstOrDefault(); }
        static string Val(XContainer x, string local) { var e = First(x, local); return e == null ? null : e.Value.Trim(); }
        /// <summary>
        /// int.TryParse leaves v at 0 on failure, so both a missing element (Val returns null) and
        /// a non-numeric value give 0.
        /// </summary>
        static int Int(XContainer x, string local) { int v; int.TryParse(Val(x, local), out v); return v; }

        public static EsclCaps Parse(string xml) {
            var d = XDocument.Parse(xml);
            var caps = new EsclCaps {
                Version = Val(d, "Version"),
                MakeAndModel = Val(d, "MakeAndModel"),
                SerialNumber = Val(d, "SerialNumber"),
                Uuid = Val(d, "UUID"),
                AdminUri = Val(d, "AdminURI"),
            };
            var platen = First(d, "PlatenInputCaps");
            var simplex = First(d, "AdfSimplexInputCaps");
            var duplex = First(d, "AdfDuplexInputCaps");
            if (platen != null) caps.Platen = ParseInput(platen);
            if (simplex != null) caps.AdfSimplex = ParseInput(simplex);
            if (duplex != null) caps.AdfDuplex = ParseInput(duplex);
            return caps;
        }

        static EsclInputCaps ParseInput(XElement e) {
            return new EsclInputCaps {
                MinWidth = Int(e, "MinWidth"), MaxWidth = Int(e, "MaxWidth"),
                MinHeight = Int(e, "MinHeight"), MaxHeight = Int(e, "MaxHeight"),
                ColorModes = All(e, "ColorMode").Select(x => x.Value.Trim()).Distinct().ToList(),
                Formats = All(e, "DocumentFormat").Concat(All(e, "DocumentFormatExt")).Select(x => x.Value.Trim()).Distinct().ToList(),
                Resolutions = All(e, "XResolution").Select(x => { int v; int.TryParse(x.Value.Trim(), out v); return v; })
                                .Where(v => v > 0).Distinct().OrderBy(v => v).ToList()
            };
        }
    }

    public class EsclJobInfo {
        public string Uri;
        public string State;       // Processing | Completed | Canceled | Aborted | Pending
        public string Reasons;
        /// <summary>
        /// -1 marks a value the status document did not supply or that failed to parse.
        /// </summary>
        public int Age = -1;            // seconds since job creation (eSCL JobInfo/Age)
        public int ImagesCompleted = -1; // pages transferred in the current job (JobInfo/ImagesCompleted)
        public override string ToString() {
            return string.Format("{0} state={1} images={2} age={3}s reasons={4}", Uri, State, ImagesCompleted, Age, Reasons);
        }
    }

    public class EsclStatus {
        public string State;       // Idle | Processing | Stopped
        public string AdfState;    // ScannerAdfLoaded | ScannerAdfEmpty | ...
        public List<EsclJobInfo> Jobs = new List<EsclJobInfo>();

        public static EsclStatus Parse(string xml) {
            var d = XDocument.Parse(xml);
            Func<XContainer, string, string> get = (x, n) => {
                var e = x.Descendants().FirstOrDefault(el => el.Name.LocalName == n);
                return e == null ? null : e.Value.Trim();
            };
            // State is the first element named exactly State in document order; job entries use
            // JobState, so they cannot be picked up here.
            var s = new EsclStatus { State = get(d, "State"), AdfState = get(d, "AdfState") };
            foreach (var j in d.Descendants().Where(e => e.Name.LocalName == "JobInfo")) {
                var ji = new EsclJobInfo { Uri = get(j, "JobUri"), State = get(j, "JobState"),
                    Reasons = string.Join(",", j.Descendants().Where(e => e.Name.LocalName == "JobStateReason").Select(e => e.Value.Trim())) };
                int n;
                if (int.TryParse(get(j, "Age"), out n)) ji.Age = n;
                if (int.TryParse(get(j, "ImagesCompleted"), out n)) ji.ImagesCompleted = n;
                s.Jobs.Add(ji);
            }
            return s;
        }

        /// <summary>
        /// First listed job matching the given job path or absolute URL.
        /// </summary>
        public EsclJobInfo Job(string jobPathOrUrl) {
            if (string.IsNullOrEmpty(jobPathOrUrl)) return null;
            var key = jobPathOrUrl;
            System.Uri u;
            // An absolute URL is reduced to its path, so a full job URL and a JobUri path such as
            // /eSCL/ScanJobs/7 compare alike.
            if (System.Uri.TryCreate(jobPathOrUrl, System.UriKind.Absolute, out u)) key = u.AbsolutePath;
            // Matches exactly, or when either string ends with the other ignoring case, so a
            // relative ScanJobs/7 also finds /eSCL/ScanJobs/7; jobs without a JobUri are skipped.
            return Jobs.FirstOrDefault(j => j.Uri != null && (j.Uri == key || j.Uri.EndsWith(key, System.StringComparison.OrdinalIgnoreCase)
                || key.EndsWith(j.Uri, System.StringComparison.OrdinalIgnoreCase)));
        }

        public override string ToString() {
            return "state=" + State + " adf=" + (AdfState ?? "-") + " jobs=" + Jobs.Count
                   + (Jobs.Count > 0 ? " [" + string.Join(" | ", Jobs.Take(4)) + "]" : "");
        }
    }
}
