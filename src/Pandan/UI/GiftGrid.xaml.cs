/*
 * Builds one gift row showing the sender's nickname and the gift number, then applies
 * DanmuWindow.AddFontEffect to its root Grid.
 */
using System.Windows;
using System.Windows.Controls;
using Pandan.PandaTV.Room;

namespace Pandan.UI
{
    /// <summary>
    /// GiftGrid.xaml 的交互逻辑
    /// </summary>
    public partial class GiftGrid : UserControl
    {

        public GiftGrid(Member member, int gift)
        {
            this.InitializeComponent();
            this.FromLabel.Content = member.NickName;
            this.GiftLabel.Content = gift;
            DanmuWindow.AddFontEffect((Grid)this.Content);
        }

    }
}
