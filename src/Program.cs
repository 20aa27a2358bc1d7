/*
 * Entry point that passes a factory for the scanner window to Ky.Run.
 */
using System;
using System.Windows.Forms;

namespace ObleRio.SirrSkaneri
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Ky.Run(() => new MainForm());
        }
    }
}
