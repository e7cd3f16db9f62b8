/*
 * Modal warning that shows a file name and a size string already formatted by the caller; both
 * buttons only close it, so no choice is returned.
 */
using System.Windows;
using System.Windows.Input;

namespace Common
{
    public partial class OverLimitWindow : Window
    {
        public OverLimitWindow()
        {
            InitializeComponent();
            panelTitle.MouseLeftButtonDown += PanelTitle_MouseLeftButtonDown;
            buttonConfirm.Click += Close_Click;
            buttonClose.Click += Close_Click;
        }
        public void ShowWarning(string fileName, string fileSize)
        {
            textFileName.Text = fileName;
            labelFileSize.Content = fileSize;
            // No Owner is set, so the window is positioned independently of any calling window.
            this.ShowDialog();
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
