/*
 * Builds one chat row from a room member and their message. The name label gets a bracketed role
 * tag and a colour chosen by the member's Identity. The message is flattened onto one line, and
 * DanmuWindow.AddFontEffect is then applied to the row's root Grid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pandan.PandaTV.Room;

namespace Pandan.UI
{
    /// <summary>
    /// DanmuGrid.xaml 的交互逻辑
    /// </summary>
    public partial class DanmuGrid : UserControl
    {

        public DanmuGrid(Member member, String danmu)
        {
            this.InitializeComponent();
            if (member.Identity == Identity.Manager)
            {
                this.NameLabel.Content = "[房管] " + member.NickName + ": ";
                this.NameLabel.Foreground = new SolidColorBrush(Colors.Yellow);
            }
            else if (member.Identity == Identity.Host)
            {
                this.NameLabel.Content = "[房主] " + member.NickName + ": ";
                this.NameLabel.Foreground = new SolidColorBrush(Colors.Pink);
            }
            else
            {
                this.NameLabel.Content = "[观众] " + member.NickName + ": ";
                this.NameLabel.Foreground = new SolidColorBrush(Colors.Aqua);
            }
            // Newlines become spaces so a multi-line message stays on one row.
            this.ContentLabel.Content = danmu.Replace("\n", " ");
            DanmuWindow.AddFontEffect((Grid)this.Content);
        }

    }
}
