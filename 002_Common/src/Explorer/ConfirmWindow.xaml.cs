/*
 * Modal confirmation dialog with a do-not-remind check box, used from both LAN and WAN device
 * windows. ConfirmClose fills the texts, positions the window according to its origin and blocks
 * in ShowDialog. Confirm and cancel set DialogResult, which ends ShowDialog with that value, and
 * NotRemind reads the check box afterwards.
 */
using System.Windows;
using System.Windows.Input;

namespace Common
{
    public partial class ConfirmWindow : Window
    {
        /// <summary>
        /// true:操作来自局域网设备    false：操作来自广域网设备 
        //处理原因：广域网的窗口没有owner，但是打开设备窗口时，此窗口不能最小化；
        //打开别的设备文件浏览窗口，此窗口会自动最小化。
        //如果仅设置owner会导致局域网设备时窗口没有位置居中的样式
        /// </summary>
        public static readonly DependencyProperty IsFromLanProperty =
            DependencyProperty.Register("IsFromLan", typeof(bool), typeof(ConfirmWindow), new PropertyMetadata(true));
        /// <summary>
        /// As a dependency property it can be bound or used in triggers; ConfirmClose overwrites it
        /// on each call.
        /// </summary>
        public bool IsFromLan
        {
            get { return (bool)GetValue(IsFromLanProperty); }
            set { SetValue(IsFromLanProperty, value); }
        }
        public bool NotRemind
        {
            // IsChecked is a nullable bool, so an unchecked or indeterminate box counts as false.
            get { return checkNotRemind.IsChecked == true; }
        }
        public ConfirmWindow()
        {
            InitializeComponent();
            panelTitle.MouseLeftButtonDown += PanelTitle_MouseLeftButtonDown;
            buttonConfirm.Click += ButtonConfirm_Click;
            buttonCancel.Click += Close_Click;
            buttonClose.Click += Close_Click;
        }
        public void ConfirmClose(string title, string message, string confirm, Window parentWindow, bool isFromLan = true)
        {
            labelTitle.Content = title;
            labelMessage.Content = message;
            labelConfirm.Content = confirm;
            IsFromLan = isFromLan;
            if (!isFromLan)//广域窗口没有owner，
            {
                Owner = parentWindow;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                // Example: a 1920-wide work area, an 800-wide parent and a 400-wide dialog give
                // Left = (1920 - 800 - 400) / 2 = 360; only the parent's width is used, not its
                // position.
                Left = (SystemParameters.WorkArea.Width - (int)parentWindow.ActualWidth - Width) / 2; //居中显示
                // Top centres the dialog vertically in the work area, independent of the parent.
                Top = (SystemParameters.WorkArea.Height - Height) / 2;
            }
            parentWindow.Activate();
            ShowDialog();
        }
        private void PanelTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        private void ButtonConfirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;//必须先设置此属性，再关闭窗口
            Hide();
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Hide();
        }
    }
}
