/*
 * Modal dialog for a name clash during a transfer, showing the source and target files side by
 * side. SelectAction fills both columns, labels the source as waiting for upload or download, and
 * blocks. The choice is reported through Action rather than DialogResult: Rename and OverWrite set
 * it before closing, and every other way of closing leaves the initial "Cancel".
 */
using System.Windows;
using System.Windows.Input;

namespace Common
{
    public partial class RepeatWindow : Window
    {
        /// <summary>
        /// Defaults to "Cancel", so closing through Cancel or the title-bar button needs no handler
        /// logic of its own.
        /// </summary>
        string action = "Cancel";
        public string Action {
            get { return action; }
        } //操作，取消，改名，覆盖
        public RepeatWindow()
        {
            InitializeComponent();
            panelTitle.MouseLeftButtonDown += PanelTitle_MouseLeftButtonDown;
            buttonRename.Click += ButtonRename_Click;
            buttonOverWrite.Click += ButtonOverWrite_Click;
            buttonCancel.Click += Close_Click;
            buttonClose.Click += Close_Click;
        }
        /// <summary>
        /// Times and sizes arrive as display strings; nothing is parsed or compared here.
        /// </summary>
        public void SelectAction(bool isUpload, Window window, string sourceFileName,
            string sourceModifiedTime, string sourceFileSize,
            string targetFileName, string targetModifiedTime, string targetFileSize)
        {
            labelSourceFileTitle.Content = isUpload? "等待上传文件" : "等待下载文件";
            textSourceFileName.Text = sourceFileName;
            labelSourceModifiedTime.Content = sourceModifiedTime;
            labelSourceFileSize.Content = sourceFileSize;
            textTargetFileName.Text = targetFileName;
            labelTargetModifiedTime.Content = targetModifiedTime;
            labelTargetFileSize.Content = targetFileSize;

            Owner = window;
            ShowDialog();
        }
        private void PanelTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        private void ButtonRename_Click(object sender, RoutedEventArgs e)
        {
            action = "Rename";
            Close();
        }
        private void ButtonOverWrite_Click(object sender, RoutedEventArgs e)
        {
            action = "OverWrite";
            Close();
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
