using VelmeRio.Ui;
using Xunit;

namespace VelmeRio.Tests
{
    public class ControlsTests
    {
        /// <summary>MainForm's toggle handlers (log, OCR, verbose, driver dialog) read Checked in
        /// Click, so a toggle must have flipped it before the handlers run; a plain button never flips.</summary>
        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void ToggleFlipsCheckedBeforeClickHandlers(bool toggle, bool seen)
        {
            using (var b = new IconButton("journal") { Toggle = toggle })
            {
                bool? inHandler = null;
                b.Click += delegate { inHandler = b.Checked; };
                b.PerformClick();
                Assert.Equal(seen, inHandler);
            }
        }
    }
}
