/*
 * Modal dialog that asks for a password twice; saveCert_Click reads the password box.
 */
using System.Windows;
using System.Windows.Controls;

namespace cdcTechCertWizard
{
    /// <summary>
    /// Logika interakcji dla klasy PasswordDialog.xaml
    /// </summary>
    public partial class PasswordDialog : Window
    {
        public PasswordDialog()
        {
            InitializeComponent();
            password.Focus();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog, so mismatched entries such as "abc" and
            // "abd", or empty ones, close it with false.
            DialogResult = (password.Password == rePassword.Password) && (password.Password.Length > 0);
        }
    }
}
