/*
 * Modal rename dialog. RenameFile records the original name, prefills the text box and blocks, and
 * on load the name part before the extension is selected. While typing, Confirm is enabled only if
 * the trimmed text differs from the original. On leaving the box the text is trimmed and the
 * original extension is appended if missing. Confirm rejects names containing invalid file-name
 * characters and otherwise sets DialogResult to true, leaving the new name in textNewName.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Common
{
    public partial class RenameWindow : Window
    {
        public RenameWindow()
        {
            InitializeComponent();
            Loaded += RenameWindow_Loaded;
            panelTitle.MouseLeftButtonDown += PanelTitle_MouseLeftButtonDown;
            textNewName.TextChanged += TextNewName_TextChanged;
            textNewName.LostFocus += TextNewName_LostFocus;
            buttonConfirm.Click += ButtonConfirm_Click;
            buttonCancel.Click += Close_Click;
            buttonClose.Click += Close_Click;
        }
        string orgFileName;
        public void RenameFile(Window window,string title, string sourceFileName)
        {
            labelTitle.Content = title;

            // Must be assigned before Text is set below, because setting Text raises TextChanged,
            // which compares against orgFileName.
            orgFileName = sourceFileName;            
            labelOrgName.Content = sourceFileName;
            textNewName.Text = sourceFileName;

            Owner = window;
            ShowDialog();
        }
        private async void RenameWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The short delay lets the dialog finish showing before activation, focus and
            // selection are applied.
            await Task.Delay(200);
            Activate();
            textNewName.Focus();
            // For "report.txt" this selects "report"; with no dot, LastIndexOf gives -1, Select
            // throws on the negative length and the catch leaves nothing selected.
            try { textNewName.Select(0, textNewName.Text.LastIndexOf(".")); }
            catch { }
        }
        private void PanelTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        private void TextNewName_TextChanged(object sender, RoutedEventArgs e)
        {
            labelNameError.Visibility = Visibility.Hidden;
            buttonConfirm.IsEnabled = textNewName.Text.Trim() != orgFileName;
        }
        private void TextNewName_LostFocus(object sender, RoutedEventArgs e)
        {
            string newName = textNewName.Text.Trim();
            textNewName.Text = newName;
            //补全后缀名
            int dotIndex = orgFileName.LastIndexOf(".");
            if (dotIndex < 0) return;
            string fileType = orgFileName.Substring(dotIndex);
            if (!newName.EndsWith(fileType))
            {
                newName += fileType;
                textNewName.Text = newName;
            }            
        }
        private void ButtonConfirm_Click(object sender, RoutedEventArgs e)
        {
            string newName = textNewName.Text;

            //检查文件名是否有错误字符
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                if (newName.Contains(c.ToString()))
                {
                    textNewName.Focus();
                    int i = newName.IndexOf(c.ToString());
                    textNewName.Select(i, 1);
                    labelNameError.Visibility = Visibility.Visible;
                    buttonConfirm.IsEnabled = false;
                    return;
                }
            }

            DialogResult = true;
            Close();
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
