/*
 * Builds one notice row that shows the given text as-is and applies DanmuWindow.AddFontEffect to
 * its root Grid.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Pandan.UI
{
    /// <summary>
    /// TipsGrid.xaml 的交互逻辑
    /// </summary>
    public partial class TipsGrid : UserControl
    {
        public TipsGrid(String tips)
        {
            this.InitializeComponent();
            this.ContentLabel.Content = tips;
            DanmuWindow.AddFontEffect((Grid)this.Content);
        }
    }
}
