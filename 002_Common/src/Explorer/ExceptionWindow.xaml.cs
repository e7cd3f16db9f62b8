/*
 * Shows a title, message and device name in a modal dialog that either of two buttons closes. The
 * caller creates the window and then calls ShowMesage, which fills the labels, picks the icon and
 * position from the connection flag, activates the parent and blocks in ShowDialog; dragging the
 * title panel moves the window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Common
{
    public partial class ExceptionWindow : Window
    {
        public ExceptionWindow()
        {
            InitializeComponent();
            panelTitle.MouseLeftButtonDown += PanelTitle_MouseLeftButtonDown;
            buttonConfirm.Click += Close_Click;
            buttonClose.Click += Close_Click;
        }
        public void ShowMesage(string title, string message, string deviceName,
            Window parentWindow, bool isFromLan = true)
        {
            labelTitle.Content = title;
            labelMessage.Content = message;
            labelDeviceName.Content = deviceName;
            if (!isFromLan)//广域连接 
            {
                BitmapImage wanIcon = new BitmapImage(new Uri("pack://application:,,,/Common;component/Resources/wan.ico"));
                Icon = wanIcon;
                imageIcon.Source = wanIcon;
                // With a parent, WPF centres the dialog over it; without one, it is centred in the
                // work area by hand.
                if (parentWindow != null)
                {
                    Owner = parentWindow;
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    Left = (SystemParameters.WorkArea.Width - Width) / 2; //居中显示
                    Top = (SystemParameters.WorkArea.Height - Height) / 2;
                }
            }
            else
            {
                // The parent's width is taken out before halving, e.g. (1920 - 600 - 400) / 2 =
                // 460; a null parent counts as zero width and Owner stays unset.
                Left = (SystemParameters.WorkArea.Width - (int)(parentWindow?.ActualWidth ?? 0) - Width) / 2;
                Top = (SystemParameters.WorkArea.Height - Height) / 2;
            }
            if(parentWindow != null) parentWindow.Activate();
            // Blocks until Close_Click runs, so ShowMesage returns only after the dialog is
            // dismissed.
            ShowDialog();
        }
        private void PanelTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
