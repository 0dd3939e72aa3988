/*
 * Entry point that exits unless started with /unincluse, runs the default uninstall with no window
 * for /S, and otherwise starts the WPF application.
 */
using System;
using System.Linq;
using System.Windows;

namespace Privobex.BuildMaster.Uninstaller
{
    public partial class App : Application
    {
        public App()
            : base()
        {
            this.InitializeComponent();
        }

        [STAThread]
        public static int Main(string[] args)
        {
            if (!args.Contains("/unincluse"))
                return 0;

            // The /S check ignores case, while the /unincluse check above needs an exact match.
            if (args.Contains("/S", StringComparer.OrdinalIgnoreCase))
            {
                UninstallBuildMasterTask.Uninstall();
                return 0;
            }

            var app = new App();
            return app.Run();
        }
    }
}
