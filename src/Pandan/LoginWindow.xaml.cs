/*
 * The login form offers an online login on a worker thread or an offline login that skips
 * authentication. Both paths end in CheckLogin, which opens MainWindow and then closes the form.
 * The last mode and username come from App.Config and are saved back to it.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using Pandan.UI;
using Pandan.Utils;
using Pandan.PandaTV.Auth;

namespace Pandan
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            // Auth defaults to true, which selects tab 0 (online). False selects tab 1 (offline).
            LoginControl.SelectedIndex = App.Config.GetBoolean("Auth", true) ? 0 : 1;
            UsernameBox.Text = App.Config.Get("Username");
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            new AboutWindow().ShowDialog();
            IsEnabled = true;
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            if (LoginControl.SelectedItem != OfflineTab)
            {
                TryLogin();
            }
            else
            {
                App.Config.Set("Auth", false);
                CheckLogin(true, null);
            }
        }

        private void TryLogin()
        {
            string username = UsernameBox.Text.Trim();
            string password = PasswordBox.Password.Trim();
            if (username.Length < 1 || password.Length < 1)
            {
                SetStatus("帐号或密码不能为空……");
                return;
            }
            App.Config.Set("Auth", true);
            // The stored username is the raw box text, while the login itself uses the trimmed
            // value.
            App.Config.Set("Username", UsernameBox.Text);
            // Disabling ExitButton also makes Window_Closing cancel any close while the login is
            // running.
            SetEnabled(false);
            SetStatus("登录中，请稍候。");
            // ParameterizedThreadStart takes a single object, so both credentials travel in one
            // Tuple.
            new Thread(new ParameterizedThreadStart(Login)).Start(new Tuple<string, string>(username, password));
        }

        public delegate void LoginDone(bool ok, User user);

        /// <summary>
        /// Offline mode passes a null user. ExitButton is re-enabled before Close so that
        /// Window_Closing lets the close through.
        /// </summary>
        public void CheckLogin(bool ok, User user)
        {
            if (!ok)
            {
                SetStatus("登录失败，请重试！");
                SetEnabled(true);
            }
            else
            {
                SetStatus("登录成功！");
                new MainWindow(user);
                ExitButton.IsEnabled = true;
                Close();
            }
        }

        private void Login(object data)
        {
            Tuple<string, string> user = (Tuple<string, string>)data;
            User rs = User.Login(user.Item1, user.Item2);
            // A null result from User.Login counts as failure. BeginInvoke moves the result to the
            // UI thread, because controls can't be touched from the worker thread.
            this.Dispatcher.BeginInvoke(new LoginDone(CheckLogin), rs != null, rs);
        }

        private void SetEnabled(bool enabled)
        {
            LoginButton.IsEnabled = enabled;
            AboutButton.IsEnabled = enabled;
            ExitButton.IsEnabled = enabled;
            UsernameBox.IsEnabled = enabled;
            PasswordBox.IsEnabled = enabled;
        }

        private void SetStatus(string status)
        {
            StatusLabel.Content = status;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!ExitButton.IsEnabled)
            {
                e.Cancel = true;
            }
        }
    }
}
