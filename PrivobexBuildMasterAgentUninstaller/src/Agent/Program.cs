/*
 * Decides how to run from the command-line arguments. Without the exact, case-sensitive marker
 * argument it exits with 0 and does nothing. With "/S" in any letter case it runs the silent
 * uninstall. Otherwise it shows the window.
 */
using System;
using System.Windows;


using System.Linq;
using System.Windows.Controls;

namespace Privobex.BuildMaster.Uninstaller.Agent
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }

        [STAThread]
        public static int Main(string[] args)
        {
            if (!args.Contains("/unincluse"))
                return 0;

            if (args.Contains("/S", StringComparer.OrdinalIgnoreCase))
            {
                UninstallAgentTask.Uninstall();
                return 0;
            }

            return new App().Run();
        }
    }
}
