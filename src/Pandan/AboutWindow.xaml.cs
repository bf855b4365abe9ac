/*
 * The About dialog shows the running version and offers a link the user can click to open.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace Pandan 
{
    public partial class AboutWindow : Window 
    {
        public AboutWindow() 
        {
            InitializeComponent();
            // The label's design-time placeholder text is swapped for the assembly version string.
            VersionLabel.Content = ((string) VersionLabel.Content).Replace("Ver.?.?.?.?", App.Version);
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void JoinLabel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Process.Start("http://shang.qq.com/wpa/qunwpa?idkey=YOUR_GROUP_IDKEY");
        }
    }
}
