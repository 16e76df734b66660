/*
 * Entry point: runs MainForm's message loop on an STA thread, as Windows Forms requires, with
 * visual styles on.
 */
using System;
using System.Windows.Forms;

namespace EvlaVex.OmniRigBridge
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
