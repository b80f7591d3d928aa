/*
 * Runs the Main form's message loop on a single-threaded apartment thread, as Windows Forms
 * requires.
 */
using System;
using System.Windows.Forms;

namespace USB_TOKEN_SIGNER_NET_CORE
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new Main());
        }
    }
}
