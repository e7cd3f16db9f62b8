/*
 * Modal confirmation dialog: ConfirmAction fills the labels according to an action key, sets the
 * owner and blocks in ShowDialog until the user answers. Confirm sets DialogResult to true before
 * closing, while Cancel and the title-bar close button only close, so ShowDialog returns true only
 * when the user confirms.
 */
using System.Windows;
using System.Windows.Input;

namespace Common
{
    public partial class ConfirmActionWindow : Window
    {
        public ConfirmActionWindow()
        {
            InitializeComponent();
            panelTitle.MouseLeftButtonDown += PanelTitle_MouseLeftButtonDown;
            buttonConfirm.Click += ButtonConfirm_Click;
            buttonCancel.Click += Close_Click;
            buttonClose.Click += Close_Click;
        }
        /// <summary>
        /// Nothing is returned; callers check DialogResult afterwards. Keys are matched exactly,
        /// and any key other than DeleteFile, CancelUpload or CancelDownload gets the generic
        /// transfer text. For DeleteFile only textTask changes, so the other labels keep their
        /// existing content.
        /// </summary>
        public void ConfirmAction(Window window,string action, string deletingFileName = "")
        {
            if(action == "DeleteFile")
            {
                textTask.Text = deletingFileName;
            }
            else if(action == "CancelUpload")
            {
                labelTitle.Content = "确认取消上传文件：";
                labelTaskTitle.Content = "窗口正在上传文件……";
                textTask.Text = "关闭窗口将取消所有的上传任务并立即退出。";
                labelPrompt.Content = "是否确定取消文件上传？";
            }
            else if(action == "CancelDownload")
            {
                labelTitle.Content = "确认取消下载文件：";
                labelTaskTitle.Content = "窗口正在下载文件……";
                textTask.Text = "关闭窗口将取消所有的下载任务并立即退出。";
                labelPrompt.Content = "是否确定取消文件下载？";
            }
            else
            {
                labelTitle.Content = "确认取消传输文件：";
                labelTaskTitle.Content = "窗口正在上传/下载文件……";
                textTask.Text = "关闭窗口将取消所有的传输任务并立即退出。";
                labelPrompt.Content = "是否确定取消文件传输？";
            }
            this.Owner = window;
            // Blocks here until the window closes, so the caller resumes only after the user has
            // chosen.
            this.ShowDialog();
        }
        private void PanelTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        private void ButtonConfirm_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
