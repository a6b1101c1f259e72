/*
 * Starts the setup: configures Windows Forms, then shows the setup window until it is closed.
 */
using System;
using System.Windows.Forms;

namespace Saftifikator.Setup
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new SetupForm());
        }
    }
}
