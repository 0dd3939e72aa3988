/*
 * Shows a window of uninstall options and runs the agent uninstall when the button is clicked. The
 * click hides the options grid, shows the progress grid and sets the taskbar progress to
 * indeterminate. It then runs the uninstall on a background task and closes the window once that
 * task ends. The canClose flag is shared between the click handler and OnClosing, so the user
 * cannot close the window while the uninstall is running.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Shell;

namespace Privobex.BuildMaster.Uninstaller.Agent
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts as true so the window closes normally until an uninstall begins.
        /// </summary>
        private bool canClose = true;
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!canClose) e.Cancel = true;

            base.OnClosing(e);
        }

        private void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            canClose = false;

            var options = new UninstallOptions
            {
                DeleteTempDirectory = chkTemp.IsChecked == true,
                DeleteExtensions = chkExtensions.IsChecked == true
            };

            this.grdOptions.Visibility = System.Windows.Visibility.Collapsed;
            this.grdProgress.Visibility = System.Windows.Visibility.Visible;

            this.TaskbarItemInfo = new TaskbarItemInfo
            {
                 ProgressState = TaskbarItemProgressState.Indeterminate
            };

            // LongRunning keeps the blocking uninstall off the UI thread. ContinueWith runs
            // whether the task completes or faults, so the window always closes, and BeginInvoke
            // moves the close back onto the dispatcher thread.
            Task.Factory.StartNew(() => UninstallAgentTask.Uninstall(options), TaskCreationOptions.LongRunning)
                .ContinueWith(t => this.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        // The flag must be reset before Close, or OnClosing would cancel this
                        // close.
                        this.canClose = true;
                        this.Close();
                    })
                ));
        }
    }
}
