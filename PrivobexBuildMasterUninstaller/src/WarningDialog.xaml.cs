/*
 * Code-behind for a confirmation window. Its confirm button sets DialogResult to true and closes
 * it, so ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace Privobex.BuildMaster.Uninstaller
{
    /// <summary>
    /// Interaction logic for WarningDialog.xaml
    /// </summary>
    public partial class WarningDialog : Window
    {
        public WarningDialog()
        {
            InitializeComponent();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
