using System;
using System.Windows.Forms;
using VelmeRio.Core;
using VelmeRio.Ui;

namespace VelmeRio
{
    internal static class Program
    {
        /// <summary>Starts BELSAVEL Scan. <c>--demo</c> shows generated pages and a sample device without
        /// touching the network; <c>--demo-scanning</c> adds the scanning tile to that.</summary>
        [STAThread]
        static void Main(string[] args)
        {
            Log.Init(null);
            // The scale must be known before the first control is created, because sizes are
            // computed with Theme.S when controls are built.
            Theme.InitScale();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm();
            foreach (string a in args)
            {
                if (a == "--demo") form.Demo = true;
                else if (a == "--demo-scanning") { form.Demo = true; form.DemoScanning = true; }
            }
            Application.Run(form);
        }
    }
}
