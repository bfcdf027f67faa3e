/*
 * Edits the auto-login flag and the saved accounts directly on Configuration.Instance, and writes
 * everything to config.json when the window closes.
 */
using System.Windows;

using Launcher.Json.Structures;

namespace Launcher
{
    public partial class Settings : Window
    {
        public Settings()
        {
            InitializeComponent();
            m_AutoLoginCheckBox.IsChecked = Configuration.Instance.AutoLogin;
            // The list is bound to the configuration's own List, which raises no change
            // notifications, so add and remove call Items.Refresh afterwards.
            m_AccountsList.ItemsSource = Configuration.Instance.LoginCredentials;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate null is stored as false.
            Configuration.Instance.AutoLogin = m_AutoLoginCheckBox.IsChecked == true;
            Configuration.Save();
        }

        private void m_AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Only an empty login is rejected; an empty password and duplicate logins are
            // accepted.
            if (string.IsNullOrEmpty(m_LoginBox.Text))
                return;

            Configuration.Instance.LoginCredentials.Add(new Configuration.Credentials { Login = m_LoginBox.Text, Password = m_PasswordBox.Password });
            m_LoginBox.Clear();
            m_PasswordBox.Clear();
            m_AccountsList.Items.Refresh();
        }

        private void m_RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, the cast gives null, Remove finds no match and the list stays
            // unchanged.
            Configuration.Instance.LoginCredentials.Remove(m_AccountsList.SelectedItem as Configuration.Credentials);
            m_AccountsList.Items.Refresh();
        }

        private void m_ResetConfigButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.ResetConfigFile();
        }
    }
}
