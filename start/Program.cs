// The start: the host terminal's part, opening its main window with one spreadsheet control in it.
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Lanralin;
using Solvelin.Ace.UI;

namespace Solvelin.Ace.Start
{
    static class Program
    {
        /// <summary>Start.exe [sheet file]: the sheet given is opened in the control.</summary>
        [STAThread]
        static void Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            Application.EnableVisualStyles();
            XMziBar bar = new XMziBar();
            bar.AddControl(args.Length > 0 ? new FRSpread(args[0]) : new FRSpread());
            Application.Run(bar);
        }
    }
}
