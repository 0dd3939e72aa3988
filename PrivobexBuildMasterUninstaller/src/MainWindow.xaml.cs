/*
 * Shows uninstall options as checkboxes, asks for confirmation when artifacts or the database are
 * to be deleted, then runs the uninstall on a long-running background task while a progress grid
 * replaces the options. The canClose flag blocks closing the window for the whole run, and the
 * task's continuation returns to the UI thread to clear it and close.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.ComponentModel;

namespace Privobex.BuildMaster.Uninstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// While false, OnClosing cancels every close request.
        /// </summary>
        private bool canClose = true;

        public MainWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!this.canClose)
                e.Cancel = true;

            base.OnClosing(e);
        }

        private void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            if ((chkArtifacts.IsChecked == true) || (chkDatabase.IsChecked == true))
            {
                // Any result other than true (cancel or dismissing the dialog) aborts before any
                // state changes.
                if (new WarningDialog { Owner = this }.ShowDialog() != true)
                    return;
            }

            this.canClose = false;

            var options = new UninstallOptions
            {
                DeleteTempDirectories = (chkTemp.IsChecked == true),
                DeleteExtensions = (chkExtensions.IsChecked == true),
                DeleteArtifacts = (chkArtifacts.IsChecked == true),
                DeleteDatabase = (chkDatabase.IsChecked == true)
            };

            this.grdOptions.Visibility = Visibility.Hidden;
            this.grdProgress.Visibility = Visibility.Visible;
            this.TaskbarItemInfo = new TaskbarItemInfo { ProgressState = TaskbarItemProgressState.Indeterminate };

            // The continuation runs whether Uninstall succeeds or throws, so the window closes
            // either way.
            Task.Factory.StartNew(() => UninstallBuildMasterTask.Uninstall(options), TaskCreationOptions.LongRunning)
                .ContinueWith(
                    t => this.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            // Must precede Close, or OnClosing would cancel it.
                            this.canClose = true;
                            this.Close();
                        })
                    )
                );
        }
    }
}
