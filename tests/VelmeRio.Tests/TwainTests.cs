using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using VelmeRio.Core.Twain;
using Xunit;

// velmerio-cli's TWAIN jobs against the stand-in TWAINDSM.dll next to the tests (stubs/twain): it
// reads TWAIN_STUB_SHEETS / TWAIN_STUB_JAM at each MSG_OPENDSM. The session opens a hidden window:
// run under xvfb-run inside stubs/netns-run, like every test here.
namespace VelmeRio.Tests
{
    public class TwainTests
    {
        readonly string dir = Cli.TempDir();

        int Scan(out string output, int sheets, string source, string color, string device = "stand-in", int jam = 0)
        {
            Environment.SetEnvironmentVariable("TWAIN_STUB_SHEETS", sheets.ToString());
            Environment.SetEnvironmentVariable("TWAIN_STUB_JAM", jam == 0 ? null : jam.ToString());
            try
            {
                return Cli.Run(out output, "scan", "--backend", "twain", "--device", device, "--source", source, "--color", color,
                    "--dpi", "150", "--out", Path.Combine(dir, "t.pdf"), "--log", dir);
            }
            finally { Environment.SetEnvironmentVariable("TWAIN_STUB_JAM", null); }
        }

        /// <summary>Each page image of the PDF as a colour sampler at a point given in fractions of its width and height.</summary>
        static List<Func<double, double, Color>> Images(string pdf, out List<Size> sizes)
        {
            var bytes = File.ReadAllBytes(pdf);
            var text = Encoding.GetEncoding(28591).GetString(bytes);
            var list = new List<Func<double, double, Color>>();
            sizes = new List<Size>();
            foreach (Match m in Regex.Matches(text, @"/Subtype /Image /Width (\d+) /Height (\d+) /ColorSpace /\w+ /BitsPerComponent (\d) /Filter /(\w+) /Length (\d+) >>\nstream\n"))
            {
                int w = int.Parse(m.Groups[1].Value), h = int.Parse(m.Groups[2].Value);
                var data = new byte[int.Parse(m.Groups[5].Value)];
                Array.Copy(bytes, m.Index + m.Length, data, 0, data.Length);
                sizes.Add(new Size(w, h));
                if (m.Groups[4].Value == "DCTDecode")
                {
                    var bmp = new Bitmap(new MemoryStream(data));
                    list.Add((x, y) => bmp.GetPixel((int)(x * w), (int)(y * h)));
                }
                else
                {
                    Assert.Equal("1", m.Groups[3].Value);           // black-and-white: 1-bit samples, 0 = black
                    var bits = new MemoryStream();
                    using (var z = new DeflateStream(new MemoryStream(data, 2, data.Length - 2), CompressionMode.Decompress)) z.CopyTo(bits);
                    var b = bits.ToArray();
                    list.Add((x, y) =>
                    {
                        int px = (int)(x * w), row = (int)(y * h) * ((w + 7) / 8);
                        return (b[row + px / 8] >> (7 - px % 8) & 1) == 1 ? Color.White : Color.Black;
                    });
                }
            }
            return list;
        }

        static int Lum(Color c) => (299 * c.R + 587 * c.G + 114 * c.B) / 1000;

        // ---------------------------------------------------------------- the CLI's jobs

        [Fact]
        public void List_twain_shows_the_stand_in_source_and_its_maker()
        {
            Assert.Equal(0, Cli.Run(out var o, "list", "twain", "--log", dir));
            Assert.Contains("TWAIN     Stand-in TWAIN Scanner  |  id: Stand-in TWAIN Scanner  |  Stand-in Devices", o);
            Assert.Contains("1 device(s)", o);
        }

        /// <summary>Two sheets: the feeder gives 2 pages, duplex 4, the glass 1, each A4 at 150 dpi, in
        ///  order (the page number drawn on each: "2" and "3" have a top bar, "1" and "4" none), in the
        ///  colour mode asked for (the red band at the top).</summary>
        [Theory]
        [InlineData("feeder", "gray", 2)]
        [InlineData("duplex", "gray", 4)]
        [InlineData("glass", "gray", 1)]
        [InlineData("feeder", "color", 2)]
        [InlineData("feeder", "bw", 2)]
        public void Scan_takes_each_page_through_the_message_pump(string source, string color, int pages)
        {
            Assert.Equal(0, Scan(out var o, 2, source, color));
            Assert.Contains("event MSG_XFERREADY", o);
            var img = Images(Path.Combine(dir, "t.pdf"), out var sizes);
            Assert.Equal(pages, Cli.PdfPages(Path.Combine(dir, "t.pdf")));
            Assert.Equal(pages, img.Count);
            for (int i = 0; i < pages; i++)
            {
                Assert.Equal(new Size(1240, 1754), sizes[i]);                  // A4 at 150 dpi
                Assert.Equal(i == 1 || i == 2, Lum(img[i](0.5, 0.272)) < 128);  // top bar of the number
                var band = img[i](0.5, 0.072);
                if (color == "color") Assert.True(band.R > band.B + 80, "red band: " + band);
                if (color == "gray") Assert.True(Math.Abs(band.R - band.B) < 20 && Lum(band) > 50 && Lum(band) < 160, "grey band: " + band);
                if (color == "bw") Assert.True(Lum(band) < 30, "black band: " + band);
            }
        }

        /// <summary>An empty feeder fails MSG_ENABLEDS with TWCC_NOMEDIA (FeederEmpty); a jam on the first
        ///  sheet fails the transfer (PaperJam), on a later sheet the pages before it are kept; a
        ///  --device that names no source is exit 2 before any session.</summary>
        [Theory]
        [InlineData(0, 0, "stand-in", 2, "FeederEmpty: MSG_ENABLEDS failed: TWRC_FAILURE TWCC_NOMEDIA")]
        [InlineData(2, 1, "stand-in", 2, "PaperJam: native transfer failed: TWCC_PAPERJAM")]
        [InlineData(2, 2, "stand-in", 0, "1 page(s) -> ")]
        [InlineData(2, 0, "no-such-scanner", 2, "Offline: no twain device matching 'no-such-scanner'")]
        public void Scan_errors_map_to_their_kind(int sheets, int jam, string device, int rc, string line)
        {
            Assert.Equal(rc, Scan(out var o, sheets, "feeder", "gray", device, jam));
            Assert.Contains(line, o);
        }

        // ---------------------------------------------------------------- TWAIN's rules

        /// <summary>TW_FIX32: whole part in the low 16 bits, fraction (1/65536) in the high 16 bits.</summary>
        [Theory]
        [InlineData(150f, 0x00000096u)]
        [InlineData(300.5f, 0x8000012Cu)]
        [InlineData(72.25f, 0x40000048u)]
        public void Fix32_round_trips(float value, uint bits)
        {
            Assert.Equal(bits, Tw.ToFix32(value));
            Assert.Equal(value, Tw.Fix32((int)bits));
        }

        [Theory]
        [InlineData(true, 0, "TWRC_SUCCESS")]
        [InlineData(true, 4, "TWRC_DSEVENT")]
        [InlineData(true, 7, "TWRC_ENDOFLIST")]
        [InlineData(true, 42, "TWRC_42")]
        [InlineData(false, 9, "TWCC_BADPROTOCOL")]
        [InlineData(false, 20, "TWCC_PAPERJAM")]
        [InlineData(false, 23, "TWCC_CHECKDEVICEONLINE")]
        [InlineData(false, 29, "TWCC_NOMEDIA")]
        [InlineData(false, 30, "TWCC_30")]
        public void Return_and_condition_codes_are_named_by_their_number(bool rc, ushort code, string name)
        {
            Assert.Equal(name, rc ? Tw.Rc(code) : Tw.Cc(code));
        }
    }
}
