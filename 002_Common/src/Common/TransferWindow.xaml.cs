/*
 * Shows a remote device's files in a grid and moves files to and from it over TCP with JSON
 * commands. A long-lived control connection, normalTcpClient, carries the listing, delete, rename,
 * verify and cancel commands. Each upload or download opens its own connection, which carries the
 * command, its reply and then the raw file bytes. Uploads, post-upload verifications and downloads
 * each have a name queue behind its own lock, drained by one background loop that pops the front
 * name and re-appends it on a retryable failure. All per-file state sits in one DataTable keyed by
 * FileName and bound to the grid, and Init must follow construction before Loaded connects.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Data;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using WindowsAPICodePack.Dialogs;

namespace Common
{
    /// <summary>
    /// TransferWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TransferWindow : Window
    {
        #region 命令代码常量
        /// <summary>
        /// Values sent in the "Command" field of every JSON request, so changing one changes what
        /// goes over the wire. ForTransfer opens the control session and Remove ends it. The two
        /// Cancel commands travel on the control connection while the matching transfer is still
        /// using its own connection.
        /// </summary>
        const string TRANSFER_COMMAND_FOR_TRANSFER = "ForTransfer";
        const string TRANSFER_COMMAND_GET_FILES = "GetFiles";
        const string TRANSFER_COMMAND_DELETE_FILE = "DeleteFile";
        const string TRANSFER_COMMAND_RENAME_FILE = "RenameFile";
        const string TRANSFER_COMMAND_UPLOAD_FILE = "UploadFile";
        const string TRANSFER_COMMAND_CANCEL_UPLOAD = "CancelUpload";
        const string TRANSFER_COMMAND_VERIFY_FILE = "VerifyFile";
        const string TRANSFER_COMMAND_DOWNLOAD_FILE = "DownloadFile";
        const string TRANSFER_COMMAND_CANCEL_DOWNLOAD = "CancelDownload";
        const string TRANSFER_COMMAND_REMOVE_CONNECTION = "Remove";
        #endregion

        /// <summary>
        /// Registered as dependency properties so the window's markup can bind to them; both
        /// default to false. IsConnectable is set true by the constructor and switched by
        /// NotifyNetworkStatusChanged.
        /// </summary>
        public static readonly DependencyProperty IsMaximizedProperty = DependencyProperty.Register(nameof(IsMaximized), typeof(bool), typeof(TransferWindow), new PropertyMetadata(false));
        public bool IsMaximized
        {
            get { return (bool)GetValue(IsMaximizedProperty); }
            set { SetValue(IsMaximizedProperty, value); }
        }

        public static readonly DependencyProperty IsConnectableProperty = DependencyProperty.Register(nameof(IsConnectable), typeof(bool), typeof(TransferWindow), new PropertyMetadata(false));
        public bool IsConnectable
        {
            get { return (bool)GetValue(IsConnectableProperty); }
            set { SetValue(IsConnectableProperty, value); }
        }

        private string serverIP;
        private int serverPort;
        /// <summary>
        /// One row per file, keyed on FileName so Rows.Find can locate a row by name. The grid
        /// binds to its DefaultView, and the upload, download and verify workers write to the same
        /// rows from background threads.
        /// </summary>
        private readonly DataTable dataTable;
        private ScrollViewer scrollViewer;
        /// <summary>
        /// Becomes true when the user scrolls the grid, which turns off the automatic scrolling to
        /// the file being transferred; StartUpload and StartDownload reset it. isProgramScrolling
        /// marks the window's own ScrollToVerticalOffset calls so they are not counted as user
        /// scrolling.
        /// </summary>
        private volatile bool isAlreadyScrolledByHand;
        private volatile bool isProgramScrolling;
        /// <summary>
        /// Set by ForceClose, and by the Closing handler after it cancels running transfers. It
        /// skips the confirmation prompt and makes UploadingFinished or DownloadingFinished call
        /// Close again once the workers stop.
        /// </summary>
        private bool isForceClose;
        /// <summary>
        /// Shared by the list, delete, rename, verify and cancel commands. It is volatile because
        /// background tasks replace it or null it (TryConnect, TryRemoveLastConnection) while other
        /// threads read it.
        /// </summary>
        private volatile TcpClient normalTcpClient;
        private int totalFilesCount;
        private long totalFileSizes;
        /// <summary>
        /// The same chunk size is used for streaming file bytes and for reading command replies.
        /// FILE_SIZE_EXCEED is 1,073,741,824 bytes; only a file strictly larger is refused, so a
        /// file of exactly that size is still accepted.
        /// </summary>
        private const int BUFFER_SIZE = 1024;//1K
        private const int FILE_SIZE_EXCEED = 1024 * 1024 * 1024;//1G
        private bool allowDrop;
        //上传参数
        private volatile bool networkAvailable = true;
        private bool isUploading;
        /// <summary>
        /// Guards uploadFiles and isUploading, and also the two summary totals inside UpdateSummary
        /// and in the overwrite branch of PrepareUploadFiles. uploadingFileName holds the file the
        /// upload loop is working on, or an empty string between files. CancelUpload compares
        /// against it to decide whether to signal the token or just dequeue.
        /// </summary>
        private readonly object uploadMutex = new object();
        private readonly List<string> uploadFiles = new List<string>();
        private string uploadingFileName = "";
        /// <summary>
        /// Created by StartUpload and replaced with a fresh source when a file is cancelled before
        /// its bytes start, so that one cancellation skips only one file. It is disposed and set to
        /// null in UploadingFinished.
        /// </summary>
        private CancellationTokenSource cancellationUpload = null;
        /// <summary>
        /// A separate queue for files whose bytes have all been sent and which now wait for the
        /// server's verification answer over the control connection.
        /// </summary>
        private bool isVerifying;
        private readonly object verifyUploadMutex = new object();
        private readonly List<string> verifyFiles = new List<string>();
        //下载参数
        private string downloadFolder;
        /// <summary>
        /// isDownloading is volatile because ConfirmClose, the Closing handler and
        /// UploadingFinished read it on threads other than the download worker. downloadingFileName
        /// and cancellationDownload play the same roles as their upload counterparts.
        /// </summary>
        private volatile bool isDownloading;
        private readonly List<string> downloadFiles = new List<string>();
        private readonly object downloadMutex = new object();
        private string downloadingFileName = "";
        private CancellationTokenSource cancellationDownload = null;

        public TransferWindow()
        {
            InitializeComponent();
            IsConnectable = true;
            //初始化dataTable
            dataTable = new DataTable();
            // Only FileName, ModifiedTime, FileSize and FileSizeFriendly come from the server
            // list. The later columns hold client-side transfer state, and their defaults are what
            // a freshly listed row shows.
            dataTable.Columns.Add("FileName");
            dataTable.Columns.Add("ModifiedTime", typeof(DateTime));
            dataTable.Columns.Add("FileSize", typeof(long));
            dataTable.Columns.Add("FileSizeFriendly");
            // A default of 200 draws a listed file's progress bar as full. Transfers set the value
            // between 0 and 200 while running and back to 200 when a file ends.
            dataTable.Columns.Add("ProgressWidth", typeof(int)).DefaultValue = 200;
            dataTable.Columns.Add("TransferSpeed");
            dataTable.Columns.Add("ActionStatus").DefaultValue = "Valid";//CancelledUploading已上传取消，文件有待清除、Uploading待上传、Verifying待验证、Valid验证通过、Invalid验证未通过、Downloading待下载、Forbdden禁止下载、AlreadyExists已存在已下载、Deleting正在删除、Deleted已删除
            dataTable.Columns.Add("Description");
            // IsPending is true while a request for the row is outstanding. RelatedFileName holds
            // the local path: the upload source, or the saved download target.
            dataTable.Columns.Add("IsPending", typeof(bool)).DefaultValue = false;
            dataTable.Columns.Add("RelatedFileName");
            // The key makes Rows.Find work, and adding a second row with an existing name throws a
            // ConstraintException. The upload and rename paths therefore look the name up with
            // Find before calling Rows.Add.
            dataTable.PrimaryKey = new DataColumn[] { dataTable.Columns["FileName"] };
            //读取配置
            downloadFolder = Common.Properties.Settings.Default.DownloadFolder;
            //事件订阅
            Loaded += TransferWindow_Loaded;
            KeyDown += TransferWindow_KeyDown;
            Closing += TransferWindow_Closing;
            gridList.DragEnter += GridList_DragEnter;
            gridList.DragOver += GridList_DragOver;
            gridList.Drop += GridList_Drop;
            buttonRefresh.Click += ButtonRefresh_Click;
            buttonUpload.Click += ButtonUpload_Click;
            buttonDownloadSetting.Click += ButtonDownloadSetting_Click;
        }

        /// <summary>
        /// 初始化文件传输窗口
        /// </summary>
        /// <param name="deviceName">设备名</param>
        /// <param name="serverIP">连接IP</param>
        /// <param name="serverPort">连接端口</param>
        /// <param name="parentWindow">父窗口</param>
        /// <param name="isFromLan">是否来自局域网</param>
        public void Init(string deviceName, string serverIP, int serverPort, Window parentWindow, bool isFromLan = true)
        {
            // Stores the endpoint that every connection uses and binds the grid. TryConnect does
            // not run here; it runs later, from Loaded, after Show.
            labelDeviceName.Content = deviceName;
            this.serverIP = serverIP;
            this.serverPort = serverPort;
            gridList.ItemsSource = dataTable.DefaultView;
            if (!isFromLan)
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            else
            {
                //在父窗口的左侧出现
                Left = (SystemParameters.WorkArea.Width - (int)parentWindow.ActualWidth - Width) / 2;
                Top = (SystemParameters.WorkArea.Height - Height) / 2;
            }
            // Show is not modal and returns at once. The Loaded event it raises starts the first
            // connection on a pool thread.
            Show();
        }

        /// <summary>
        /// 尝试建立文件传输连接
        /// </summary>
        /// <param name="justConnect">是否只建立连接，不加载文件列表</param>
        private void TryConnect(bool justConnect = false)
        {
            //先移除上一次的连接
            TryRemoveLastConnection();
            // Every caller runs this on a pool thread. Wait(2000) returns false after two seconds
            // without a connection. A refused connection surfaces as an exception from Wait and is
            // handled by the catch block, which also nulls the client.
            normalTcpClient = CreateTcpClient();
            try
            {
                if (normalTcpClient.ConnectAsync(serverIP, serverPort).Wait(2000) && normalTcpClient.Connected)
                {
                    // The control connection announces itself first. With justConnect, which the
                    // reconnect paths in SendCMD and ReceiveFeedback pass, it stops there, so
                    // queues and the list are not restarted from inside a failing request.
                    RequestAsForTransfer();//请求建立文件传输连接
                    if (justConnect)
                        return;
                    //判断是否有待处理的传输任务
                    if (isUploading == false && uploadFiles.Count > 0)
                        Dispatcher.Invoke(new Action(StartUpload));
                    // StartUpload and StartDownload change controls, so they go through
                    // Dispatcher.Invoke onto the UI thread. StartVerify touches no controls and is
                    // called directly. The list is reloaded only when all three queues are empty,
                    // so queued rows are not wiped.
                    if (isVerifying == false && verifyFiles.Count > 0)
                        StartVerify();
                    if (isDownloading == false && downloadFiles.Count > 0)
                        Dispatcher.Invoke(new Action(StartDownload));
                    //加载数据
                    if (uploadFiles.Count + verifyFiles.Count + downloadFiles.Count == 0)
                        RetrieveFileList();
                }
                else
                {
                    normalTcpClient.Close();
                    normalTcpClient = null;
                    // The extra text is added only when no rows are loaded, that is, when the
                    // window has no earlier list to fall back on.
                    ConnectFailure("连接设备失败！" + (dataTable.Rows.Count == 0 ? "无法加载文件列表！" : ""));
                }
            }
            catch (Exception ex)
            {
                Log.Write("连接设备时出错!");
                Log.WriteError(ex);
                if (normalTcpClient != null)
                {
                    normalTcpClient.Close();
                    normalTcpClient = null;
                }
                ConnectFailure("网络异常！" + (dataTable.Rows.Count == 0 ? "无法加载文件列表！" : ""));
            }
        }

        /// <summary>
        /// With isException true, the control connection is dropped and IsConnectable and
        /// networkAvailable go false, which makes each worker loop stop after its current file.
        /// With false, it shows a reconnect message and runs TryConnect on a pool thread. That call
        /// restarts any queued upload, verify or download work or, if all queues are empty, reloads
        /// the list.
        /// </summary>
        public void NotifyNetworkStatusChanged(bool isException)
        {
            if (isException)
            {
                TryRemoveLastConnection();
                IsConnectable = false;
                networkAvailable = false;
                labelFailure.Visibility = Visibility.Visible;
                labelFailure.Content = "网络异常！";
            }
            else
            {
                //UI线程
                IsConnectable = true;
                networkAvailable = true;
                labelFailure.Visibility = Visibility.Collapsed;
                labelLoading.Visibility = Visibility.Visible;
                if (uploadFiles.Count + verifyFiles.Count + downloadFiles.Count > 0)
                    labelLoading.Content = "网络已恢复正常。正在重新连接设备……";
                else
                {
                    labelLoading.Content = "网络已恢复正常。正在重新加载文件列表……";
                    // The "Refreshing" tag marks the refresh button as busy until ShowFileList or
                    // ConnectFailure clears it.
                    buttonRefresh.Tag = "Refreshing";
                }
                Task.Run(() =>
                {
                    TryConnect();
                });
            }
        }

        /// <summary>
        /// Hands the window's HwndSource to WindowAction and finds the grid's ScrollViewer for
        /// wheel handling and auto-scrolling. It then connects on a pool thread, so the two-second
        /// connect wait does not block the UI.
        /// </summary>
        private void TransferWindow_Loaded(object sender, RoutedEventArgs e)//dataTable背景问题解决方法：将获取滚动条添加在TransferWindow_Loaded中
        {
            new WindowAction(this).SetHwndSource((HwndSource)PresentationSource.FromVisual(this));
            //获取页面DataGrid的滚动条位置
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(gridList); i++)
            {
                // Only the grid's direct visual children are searched. If none of them is a
                // ScrollViewer, the field stays null and no wheel handler is attached.
                if (VisualTreeHelper.GetChild(gridList, i) is ScrollViewer scrollViewer)
                {
                    this.scrollViewer = scrollViewer;
                    this.scrollViewer.PreviewMouseWheel += ScrollViewer_PreviewMouseWheel;
                    break;
                }
            }
            Task.Run(() =>
            {
                TryConnect();
            });
        }

        /// <summary>
        /// F5 refreshes and F10 opens the upload dialog, each only while its button is enabled, so
        /// the keys obey the same busy states as the buttons. F10 can arrive as Key.System with
        /// SystemKey set to F10, hence both checks.
        /// </summary>
        private void TransferWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5 && buttonRefresh.IsEnabled)
            {
                ButtonRefresh_Click(null, null);
                e.Handled = true;
            }
            else if (e.Key == Key.F10 || e.Key == Key.System && e.SystemKey == Key.F10)
            {
                if (buttonUpload.IsEnabled)
                {
                    ButtonUpload_Click(null, null);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Moves the grid by one unit per wheel notch, whatever the size of Delta, clamped to 0
        /// through ScrollableHeight. The event is marked handled only when the offset really
        /// changes. At the top, for example, 0 - 1 clamps back to 0 and the wheel event is left
        /// unhandled.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var offset = scrollViewer.VerticalOffset;
            if (e.Delta > 0)//向上滚
            {
                offset = Math.Max(0, offset - 1);
            }
            else//向下滚
            {
                offset = Math.Min(scrollViewer.ScrollableHeight, offset + 1);
            }
            if (offset != scrollViewer.VerticalOffset)
            {
                scrollViewer.ScrollToVerticalOffset(offset);
                e.Handled = true;
            }
        }

        /// <summary>
        /// 强制关闭窗口
        /// </summary>
        public void ForceClose()
        {
            // Setting the flag before Close makes the Closing handler skip the confirmation
            // dialog. Running transfers are still cancelled, and the close is deferred until they
            // stop.
            isForceClose = true;
            Close();
        }

        /// <summary>
        /// 确认关闭窗口
        /// </summary>
        /// <returns></returns>
        public bool ConfirmClose()
        {
            // Returns true without asking when nothing is uploading or downloading. Otherwise it
            // restores and activates the window so the modal prompt is visible and picks the
            // prompt key: CancelTransfer when both run, else the upload or download cancel
            // command. It returns whether the user confirmed.
            if (!isUploading && !isDownloading)
                return true;
            else
            {
                WindowState = WindowState.Normal;
                Activate();
                ConfirmActionWindow confirmActionWindow = new ConfirmActionWindow();
                if (isUploading && isDownloading)
                    confirmActionWindow.ConfirmAction(this, "CancelTransfer", "");
                else
                    confirmActionWindow.ConfirmAction(this, isUploading || uploadFiles.Count > 0 ? TRANSFER_COMMAND_CANCEL_UPLOAD : TRANSFER_COMMAND_CANCEL_DOWNLOAD, "");
                return confirmActionWindow.DialogResult == true;
            }
        }

        /// <summary>
        /// A confirmed close with transfers running becomes a deferred close. The transfers are
        /// cancelled, this close is cancelled, and isForceClose lets UploadingFinished or
        /// DownloadingFinished close the window later without asking again. The control connection
        /// is released on every confirmed close, while a refused confirmation just keeps the window
        /// open.
        /// </summary>
        private void TransferWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var confirmClose = true;
            if (!isForceClose)
                confirmClose = ConfirmClose();
            if (confirmClose == true)
            {
                if (isUploading || isDownloading)
                {
                    if (isUploading)
                        CancelUpload();
                    // Verification is cancelled only inside this branch, that is, only when an
                    // upload or a download is also active.
                    if (isVerifying)
                        CancelVerify();
                    if (isDownloading)
                        CancelDownload();
                    e.Cancel = true;
                    isForceClose = true;
                }
            }
            if (confirmClose == true)
                TryRemoveLastConnection();
            else
                e.Cancel = true;
        }

        /// <summary>
        /// Clears the table and hides the progress and status columns first, so the grid shows only
        /// the fresh result. If the control connection is missing or closed, TryConnect rebuilds it
        /// and loads the list when no work is queued. Otherwise the list is requested directly on a
        /// pool thread.
        /// </summary>
        private void ButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
            //展现刷新界面
            buttonRefresh.Tag = "Refreshing";
            panelSummary.Visibility = Visibility.Collapsed;
            labelFailure.Visibility = Visibility.Collapsed;
            labelLoading.Visibility = Visibility.Visible;
            labelLoading.Content = "正在刷新文件列表……";
            buttonUpload.IsEnabled = false;
            columnProgress.Visibility = Visibility.Collapsed;
            columnStatus.Visibility = Visibility.Collapsed;
            dataTable.Clear();
            //发起刷新请求
            if (normalTcpClient == null || !normalTcpClient.Connected)
                Task.Run(() =>
                {
                    TryConnect();
                });
            else
                Task.Run(() =>
                {
                    RetrieveFileList();
                });
        }

        /// <summary>
        /// 加载文件列表
        /// </summary>
        private void RetrieveFileList()
        {
            // Runs on a pool thread and blocks on the control connection. The reply must carry
            // Result "Success" and a Files array whose items hold FileName, ModifiedTime and
            // FileSize. Any other Result ends in ConnectFailure, with the server's Message
            // appended when one is present.
            JObject cmd = new JObject();
            cmd.Add("Command", TRANSFER_COMMAND_GET_FILES);
            if (!SendCMD(normalTcpClient, cmd))
            {
                ConnectFailure("加载文件列表失败！");
                return;
            }
            var feedback = ReceiveFeedback(normalTcpClient);
            if (feedback["Result"]?.ToString() != "Success")
            {
                ConnectFailure("加载文件列表失败！" + (feedback.ContainsKey("Message") ? feedback["Message"]?.ToString() : ""));
                return;
            }
            var files = feedback["Files"];
            // The rows are rebuilt on the UI thread because the table is bound to the grid.
            // Rows.Add fills the first four columns and the rest take their defaults, so each
            // listed file shows a full bar, status Valid and not pending. A duplicate FileName in
            // the reply would throw on the key, and the totals are recomputed from zero.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                //列表绑定在界面上，在UI线程中重新填充
                dataTable.Clear();
                totalFilesCount = 0;
                totalFileSizes = 0;
                foreach (var file in files)
                {
                    var fileSize = (long)file["FileSize"];
                    dataTable.Rows.Add(file["FileName"].ToString(), (DateTime)file["ModifiedTime"], fileSize, Utils.ConvertFileSizeToFriendly(fileSize));
                    totalFilesCount++;
                    totalFileSizes += fileSize;
                }
                // Accepting changes leaves every row Unchanged, so a later Delete followed by
                // AcceptChanges removes a row outright.
                dataTable.AcceptChanges();
                ShowFileList();
            }));
        }

        /// <summary>
        /// 连接失败
        /// </summary>
        /// <param name="message"></param>
        private void ConnectFailure(string message)
        {
            // Marshals to the UI thread because every caller runs on a pool thread. Clearing the
            // button tag ends the refreshing look, and the message replaces the loading label.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                buttonRefresh.ClearValue(FrameworkElement.TagProperty);
                labelLoading.Visibility = Visibility.Collapsed;
                labelFailure.Visibility = Visibility.Visible;
                labelFailure.Content = message;
            }));
        }

        /// <summary>
        /// 显示加载完成的文件列表
        /// </summary>
        private void ShowFileList()
        {
            // Setting ItemsSource to null and back forces the grid to rebuild from the view; this
            // runs on the UI thread through RetrieveFileList's dispatch. The file count uses N0,
            // so 1234 files show as "1,234" under an English culture.
            gridList.ItemsSource = null;
            gridList.ItemsSource = dataTable.DefaultView;
            labelLoading.Visibility = Visibility.Collapsed;
            panelSummary.Visibility = Visibility.Visible;
            labelFileCount.Content = $"{totalFilesCount:N0}";
            labelFileSize.Content = Utils.ConvertFileSizeToFriendly(totalFileSizes);
            buttonUpload.IsEnabled = true;
            buttonRefresh.ClearValue(FrameworkElement.TagProperty);
        }

        /// <summary>
        /// 更新文件夹摘要
        /// </summary>
        /// <param name="fileSize"></param>
        private void UpdateSummary(long fileSize)
        {
            // Adds one finished file to the totals. The upload and verify workers call this from
            // different threads, so the increments are taken under uploadMutex. The labels are
            // then updated on the UI thread from the current totals.
            lock (uploadMutex)
            {
                totalFilesCount++;
                totalFileSizes += fileSize;
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                //更新后的文件数量
                labelFileCount.Content = $"{totalFilesCount:N0}";
                //更新后的文件大小总计
                labelFileSize.Content = Utils.ConvertFileSizeToFriendly(totalFileSizes);
            }));
        }

        /// <summary>
        /// The button's Tag carries the row's file name. After confirmation the row is flagged
        /// pending, and DeleteFile runs on a pool thread over the control connection. On success
        /// the totals shrink by the row's size and the row leaves the table; on failure only
        /// Description changes, with the server Message inserted when present.
        /// </summary>
        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            var fileName = ((Button)sender).Tag.ToString();
            ConfirmActionWindow confirmActionWindow = new ConfirmActionWindow();
            confirmActionWindow.ConfirmAction(this, TRANSFER_COMMAND_DELETE_FILE, fileName);
            if (confirmActionWindow.DialogResult != true)
                return;
            columnStatus.Visibility = Visibility.Visible;
            //标记为正在删除
            var dataRow = dataTable.Rows.Find(fileName);
            dataRow["IsPending"] = true;
            dataRow["Description"] = "正在删除文件……";
            //发送请求
            JObject cmd = new JObject();
            cmd.Add("Command", TRANSFER_COMMAND_DELETE_FILE);
            cmd.Add("FileName", fileName);
            Task.Run(() =>
            {
                if (!SendCMD(normalTcpClient, cmd))
                    dataRow["Description"] = "删除文件失败！请重试。";
                else
                {
                    var feedback = ReceiveFeedback(normalTcpClient);
                    if (feedback["Result"]?.ToString() != "Success")
                    {
                        if (feedback.ContainsKey("Message"))
                            dataRow["Description"] = $"删除文件失败！{feedback["Message"]?.ToString()}请重试。";
                        else
                            dataRow["Description"] = "删除文件失败！请重试。";
                    }
                    else
                    {
                        var fileSize = (long)dataRow["FileSize"];
                        totalFilesCount--;
                        totalFileSizes -= fileSize;
                        // Delete followed by AcceptChanges detaches the row at once.
                        // gridList.Items.Refresh then runs on the UI thread to drop it from the
                        // display.
                        dataRow.Delete();
                        dataRow.AcceptChanges();
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            gridList.Items.Refresh();
                            labelFileCount.Content = $"{totalFilesCount:N0}";
                            labelFileSize.Content = Utils.ConvertFileSizeToFriendly(totalFileSizes);
                        }));
                        return;
                    }
                }
                dataRow.AcceptChanges();
            });
        }

        /// <summary>
        /// Keeps reopening the rename dialog, prefilled with the last attempt, until the new name
        /// matches no row or the user cancels. Example: renaming a.txt to b.txt while b.txt is
        /// listed reopens the dialog with b.txt. Typing the file's current name also counts as
        /// taken.
        /// </summary>
        private void ButtonRename_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            string fileName = button.Tag.ToString();
            string newFileName = "";
            bool confirmed = false;
            RenameWindow renameWindow = new RenameWindow();
            renameWindow.RenameFile(this, "文件重命名：", fileName);
            while (renameWindow.DialogResult == true)
            {
                newFileName = renameWindow.textNewName.Text;
                if (dataTable.Rows.Find(newFileName) == null)
                {
                    confirmed = true;
                    break;
                }
                else
                {
                    renameWindow = new RenameWindow();
                    renameWindow.RenameFile(this, $"文件名已存在，请重新重命名：", newFileName);
                }
            }
            if (!confirmed)
                return;
            columnStatus.Visibility = Visibility.Visible;
            //标记为正在重命名
            var dataRow = dataTable.Rows.Find(fileName);
            dataRow["IsPending"] = true;
            dataRow["Description"] = "正在重命名……";
            //发送请求
            JObject cmd = new JObject();
            cmd.Add("Command", TRANSFER_COMMAND_RENAME_FILE);
            cmd.Add("FileName", fileName);
            cmd.Add("NewFileName", newFileName);
            // On success the row's FileName key is changed in place, so later Rows.Find calls use
            // the new name. Pending is cleared whatever the outcome.
            Task.Run(() =>
            {
                if (!SendCMD(normalTcpClient, cmd))
                    dataRow["Description"] = "重命名文件失败！请重试。";
                else
                {
                    var feedback = ReceiveFeedback(normalTcpClient);
                    if (feedback["Result"]?.ToString() != "Success")
                    {
                        if (feedback.ContainsKey("Message"))
                            dataRow["Description"] = $"重命名文件失败！{feedback["Message"]?.ToString()}请重试。";
                        else
                            dataRow["Description"] = "重命名文件失败！请重试。";
                    }
                    else
                    {
                        //更新视图数据
                        dataTable.DefaultView.Cast<DataRowView>().Where(r => r.Row.Field<string>("FileName") == fileName).FirstOrDefault()["FileName"] = newFileName;
                        //更新本地数据源文件名
                        dataRow["FileName"] = newFileName;
                        dataRow["Description"] = "重命名成功";
                    }
                }
                dataRow["IsPending"] = false;
                dataRow.AcceptChanges();
            });
        }

        /// <summary>
        /// A download needs a target folder, so a missing one first opens the folder picker. If the
        /// user still sets none, nothing is queued.
        /// </summary>
        private void ButtonDownload_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(downloadFolder))
            {
                ButtonDownloadSetting_Click(null, null);
                if (string.IsNullOrEmpty(downloadFolder))
                    return;
            }
            var fileName = ((Button)sender).Tag.ToString();
            AddDownloadFile(fileName);
        }

        private void ButtonCancelDownload_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            CancelDownload(button.Tag.ToString());
        }

        /// <summary>
        /// The Tag carries the file name; CancelUpload treats the file currently streaming
        /// differently from a file that is only queued.
        /// </summary>
        private void ButtonCancelUpload_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            CancelUpload(button.Tag.ToString());
        }

        /// <summary>
        /// Reuploads from the local path kept in RelatedFileName when the row was first queued.
        /// Size and modified time are read again, so a changed source is sent as it is now, and the
        /// existing row is reused rather than a new one added.
        /// </summary>
        private void ButtonReupload_Click(object sender, RoutedEventArgs e)
        {
            string fileName = ((Button)sender).Tag.ToString();
            var dataRow = dataTable.Rows.Find(fileName);
            //判断文件是否存在
            string sourceFile = dataRow["RelatedFileName"].ToString();
            //判断文件夹位置是否已删除
            if (!File.Exists(sourceFile))
            {
                dataRow["Description"] = "文件不存在！";
                return;
            }
            FileInfo sourceFileInfo = new FileInfo(sourceFile);
            AddUploadFile(sourceFileInfo.FullName, dataRow, sourceFileInfo.LastWriteTime, sourceFileInfo.Length);
        }

        /// <summary>
        /// Accepts a drag only while the upload button is enabled and at least one dropped path is
        /// an existing file; folders fail File.Exists. The result is cached in allowDrop for
        /// DragOver and Drop, which do not examine the data again before deciding.
        /// </summary>
        private void GridList_DragEnter(object sender, DragEventArgs e)
        {
            allowDrop = false;
            //判断是否允许Drop
            if (buttonUpload.IsEnabled)
            {
                string[] path = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (path != null)
                {
                    foreach (var file in path)
                    {
                        if (File.Exists(file))
                        {
                            allowDrop = true;
                            break;
                        }
                    }
                }
            }
            if (allowDrop)
                e.Effects = DragDropEffects.Copy;
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        private void GridList_DragOver(object sender, DragEventArgs e)
        {
            if (allowDrop)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// The await hands control back to the drag-and-drop machinery before any prompt window
        /// opens. After 100 ms the dropped paths are filtered again and passed to
        /// PrepareUploadFiles. The window is then activated so it comes to the front.
        /// </summary>
        private async void GridList_Drop(object sender, DragEventArgs e)
        {
            if (!allowDrop)
            {
                return;
            }
            e.Handled = true;
            await Task.Delay(100);
            var fileList = new List<string>();
            foreach (var file in (string[])e.Data.GetData(DataFormats.FileDrop))
            {
                if (File.Exists(file))
                {
                    fileList.Add(file);
                }
            }
            if (fileList.Count > 0)
                PrepareUploadFiles(fileList);
            Activate();
        }

        /// <summary>
        /// Any scroll that is not flagged as programmatic counts as manual and turns auto-scrolling
        /// off until the next StartUpload or StartDownload.
        /// </summary>
        private void GridList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (!isProgramScrolling)
                isAlreadyScrolledByHand = true;
        }

        /// <summary>
        /// A multiselect file picker. The chosen paths take the same PrepareUploadFiles route as
        /// dropped files, and the dialog is disposed whether or not the user picked anything.
        /// </summary>
        private void ButtonUpload_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CommonOpenFileDialog
            {
                EnsurePathExists = true,
                EnsureValidNames = true,
                IsFolderPicker = false,
                Multiselect = true,
                RestoreDirectory = true,
                ShowPlacesList = true,
                Title = "选择需要上传的文件(可多选)："
            };
            if (dialog.ShowDialog(this) == CommonFileDialogResult.Ok)
            {
                var fileList = dialog.FileNames.ToList();
                PrepareUploadFiles(fileList);
            }
            dialog.Dispose();
        }

        /// <summary>
        /// 排除超过文件大小要求或者已存在的文件
        /// </summary>
        /// <param name="fileList"></param>
        private void PrepareUploadFiles(List<string> fileList)
        {
            // Files fall into three groups. Those over the limit get a warning after all other
            // prompts. A new name, or a row in CancelledUploading, gets a fresh row and is queued
            // at once. An existing row in any state other than Uploading leads to a RepeatWindow
            // prompt, and a name already Uploading is skipped.
            dataTable.DefaultView.Sort = "";//取消排序，排序会导致相关行移动位置
            var exceedLimitFiles = new List<FileInfo>();
            var alreadyExistsFiles = new List<FileInfo>();//需要覆盖或者重命名的文件
            foreach (var file in fileList)
            {
                FileInfo fileInfo = new FileInfo(file);
                long fileSize = fileInfo.Length;
                // Example: a file of 1,073,741,825 bytes is refused, while one of 1,073,741,824
                // bytes passes.
                if (fileSize > FILE_SIZE_EXCEED)
                {
                    //显示超限量的原因
                    exceedLimitFiles.Add(fileInfo);
                    continue;
                }
                var fileName = fileInfo.Name;
                var dataRow = dataTable.Rows.Find(fileName);
                // A CancelledUploading row is deleted and added again rather than reused, so it
                // starts from the column defaults before AddUploadFile fills it.
                if (dataRow == null || dataRow["ActionStatus"].ToString() == "CancelledUploading")//已上传取消的也可以再上传
                {
                    if (dataRow != null)
                    {
                        dataRow.Delete();
                        dataRow.AcceptChanges();
                    }
                    dataRow = dataTable.Rows.Add(fileName);
                    AddUploadFile(file, dataRow, fileInfo.LastWriteTime, fileSize);
                }
                else if (dataRow["ActionStatus"].ToString() != "Uploading")//已存在
                    alreadyExistsFiles.Add(fileInfo);
            }
            foreach (var fileInfo in alreadyExistsFiles)
            {
                var fileName = fileInfo.Name;
                var dataRow = dataTable.Rows.Find(fileName);
                RepeatWindow repeatWindow = new RepeatWindow();
                repeatWindow.SelectAction(true, this, fileInfo.FullName, fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    Utils.ConvertFileSizeToFriendly(fileInfo.Length), fileName, ((DateTime)dataRow["ModifiedTime"]).ToString("yyyy-MM-dd HH:mm:ss"),
                    dataRow["FileSizeFriendly"].ToString());
                switch (repeatWindow.Action)
                {
                    case "Cancel":
                        break;
                    case "OverWrite":
                        // Overwrite takes the old file out of the totals now, because a finished
                        // upload adds it back through UpdateSummary after verification or an
                        // AreadyExists reply. Example: replacing a listed 5 MB file with a 7 MB
                        // one lowers the totals by one file and 5 MB, then raises them by one file
                        // and 7 MB.
                        lock (uploadMutex)//已存在相同文件则删除以前的计数再按上传用
                        {
                            totalFilesCount--;
                            totalFileSizes -= (long)dataRow["FileSize"];
                        }
                        AddUploadFile(fileInfo.FullName, dataRow, fileInfo.LastWriteTime, fileInfo.Length);
                        break;
                    // Rename, and any action not matched above, asks for a name until a free one
                    // is given, then uploads under that name as a new row. The existing row is
                    // left untouched, and cancelling the dialog skips the file.
                    case "Rename":
                    default:
                        bool confirmed = false;
                        RenameWindow renameWindow = new RenameWindow();
                        renameWindow.RenameFile(this, "文件重命名：", fileName);
                        while (renameWindow.DialogResult == true)
                        {
                            fileName = renameWindow.textNewName.Text;
                            dataRow = dataTable.Rows.Find(fileName);
                            if (dataRow == null)
                            {
                                confirmed = true;
                                break;
                            }
                            else
                            {
                                renameWindow = new RenameWindow();
                                renameWindow.RenameFile(this, $"文件名已存在，请重新重命名：", fileName);
                            }
                        }
                        if (confirmed)
                        {
                            dataRow = dataTable.Rows.Add(fileName);
                            AddUploadFile(fileInfo.FullName, dataRow, fileInfo.LastWriteTime, fileInfo.Length);
                        }
                        break;
                }
            }
            // Over-limit warnings come one per file, after every overwrite and rename prompt.
            foreach (var fileInfo in exceedLimitFiles)
            {
                OverLimitWindow overLimitWindow = new OverLimitWindow();
                overLimitWindow.ShowWarning(fileInfo.FullName, Utils.ConvertFileSizeToFriendly(fileInfo.Length));
            }
        }

        /// <summary>
        /// 向上传队列中添加文件，到达数量时开始上传
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="dataRow"></param>
        /// <param name="modifiedTime"></param>
        /// <param name="fileSize"></param>
        private void AddUploadFile(string sourceFile, DataRow dataRow, DateTime modifiedTime, long fileSize)
        {
            //设置数据新值
            dataRow["RelatedFileName"] = sourceFile;
            // Resets the row to a waiting upload, overwriting any earlier transfer result, and
            // records the source path that UploadFile and ButtonReupload_Click read. Queueing and
            // the start check share one lock, so two callers cannot both start a worker.
            // StartUpload takes the same lock again, which Monitor allows on the same thread, and
            // every caller is on the UI thread, which StartUpload needs.
            dataRow["ModifiedTime"] = modifiedTime;
            dataRow["FileSize"] = fileSize;
            dataRow["FileSizeFriendly"] = Utils.ConvertFileSizeToFriendly(fileSize);
            dataRow["ProgressWidth"] = 0;
            dataRow["TransferSpeed"] = "";
            dataRow["ActionStatus"] = "Uploading";
            dataRow["IsPending"] = false;
            dataRow["Description"] = "等待上传……";
            dataRow.AcceptChanges();
            lock (uploadMutex)
            {
                uploadFiles.Add(dataRow["FileName"].ToString());
                if (isUploading == false)
                    StartUpload();
            }
        }

        /// <summary>
        /// Must run on the UI thread because it shows the progress and status columns and disables
        /// refresh. The worker takes names from the front of uploadFiles one at a time and calls
        /// UploadingFinished when the queue is empty. When networkAvailable goes false, it marks
        /// the still-queued rows as paused and clears isUploading, so the next TryConnect can start
        /// a new worker.
        /// </summary>
        private void StartUpload()
        {
            lock (uploadMutex)
            {
                isUploading = true;
            }
            buttonRefresh.IsEnabled = false;
            columnProgress.Visibility = Visibility.Visible;
            columnStatus.Visibility = Visibility.Visible;
            isAlreadyScrolledByHand = false;
            // A new token source is created per run. Passing its token to Task.Run only keeps the
            // task from starting if it is already cancelled; the loop itself polls
            // IsCancellationRequested.
            cancellationUpload = new CancellationTokenSource();
            Task.Run(() =>
            {
                while (networkAvailable == true)
                {
                    // Returning here ends the worker without calling UploadingFinished or clearing
                    // isUploading.
                    if (cancellationUpload.IsCancellationRequested == true)
                        return;
                    //循环上传文件
                    uploadingFileName = "";
                    lock (uploadMutex)
                    {
                        if (uploadFiles.Count > 0)
                        {
                            uploadingFileName = uploadFiles[0];
                            uploadFiles.RemoveAt(0);
                        }
                    }
                    if (uploadingFileName == "")
                    {
                        UploadingFinished();
                        return;
                    }
                    UploadFile(uploadingFileName);
                }
                foreach (var fileName in uploadFiles)//标记网络异常后，后续上传任务不再上传
                {
                    dataTable.Rows.Find(fileName)["Description"] = "网络异常！暂停上传，将在网络恢复正常时自动重传。";
                }
                dataTable.AcceptChanges();
                lock (uploadMutex)
                {
                    isUploading = false;
                }
            }, cancellationUpload.Token);
        }

        /// <summary>
        /// Runs on the upload worker thread. It scrolls the grid to the file unless the user has
        /// scrolled by hand, hashes the source, opens a dedicated connection, sends UploadFile with
        /// name, time, size and MD5, and acts on the reply. Retryable failures append the name to
        /// the end of uploadFiles, so the other queued files are tried before this one comes round
        /// again.
        /// </summary>
        private void UploadFile(string fileName)
        {
            #region 自动滚动指令
            if (!isAlreadyScrolledByHand)
            {
                // Control properties are read through Dispatcher.Invoke. Example: a viewport 432
                // high gives (432 - 32) / 40 = 10 rows, so with offset 5, rows 5 to 14 count as
                // visible. A file at index 20 then scrolls the grid to offset 20, and nothing
                // scrolls when all rows fit.
                var rowCount = (int)Dispatcher.Invoke(() => (scrollViewer.ActualHeight - 32) / 40);//控件只能在UI线程中访问
                if (dataTable.Rows.Count > rowCount)
                {
                    var offset = (int)Dispatcher.Invoke(() => scrollViewer.VerticalOffset);
                    var dataRowView = dataTable.DefaultView.Cast<DataRowView>().Where(e => e.Row.Field<string>("FileName") == fileName).FirstOrDefault();
                    int rowIndex = Dispatcher.Invoke(() => gridList.Items.IndexOf(dataRowView));
                    if (rowIndex < offset || rowIndex >= (offset + rowCount))
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            isProgramScrolling = true;
                            scrollViewer.ScrollToVerticalOffset(rowIndex);
                            isProgramScrolling = false;
                        }));
                    }
                }
            }
            #endregion
            //获取相关字段
            var dataRow = dataTable.Rows.Find(fileName);
            dataRow["Description"] = "准备上传……";
            dataRow["ProgressWidth"] = 0;
            string sourceFile = dataRow["RelatedFileName"].ToString();
            // The hash is computed before connecting and can take a long time for a large file, so
            // cancellation is checked right after it.
            string md5 = Utils.GenerateFileMD5(sourceFile);
            if (cancellationUpload.IsCancellationRequested)
            {
                UploadCancellation(fileName);
                // A fresh source replaces the cancelled one, so the loop's own cancellation test
                // does not stop the remaining files.
                cancellationUpload = new CancellationTokenSource();//本文件已取消，继续上传下一个文件
                return;
            }
            //创建新连接
            var tcpClient = CreateTcpClient(5000, 5000);
            // Uploads get their own connection with 5-second send and receive timeouts and a
            // 3-second connect limit. A failed connect puts the file back on the queue.
            if (!tcpClient.ConnectAsync(serverIP, serverPort).Wait(3000) || tcpClient.Connected == false)
            {
                tcpClient.Close();
                tcpClient = null;
                dataRow["Description"] = "连接失败，无法上传！将在下一轮自动重试。";
                lock (uploadMutex)
                {
                    uploadFiles.Add(fileName);
                }
                return;
            }
            //向服务端发送请求
            JObject cmd = new JObject();
            cmd.Add("Command", TRANSFER_COMMAND_UPLOAD_FILE);
            cmd.Add("FileName", fileName);
            cmd.Add("ModifiedTime", (DateTime)dataRow["ModifiedTime"]);
            cmd.Add("FileSize", (long)dataRow["FileSize"]);
            cmd.Add("MD5", md5);
            cmd.Add("ClientMachineCode", "");//先占同，如果后续升级考虑区分不同用户，这里用登录人明文或者机器码（加密），传递用户名会有一定安全问题
            if (!SendCMD(tcpClient, cmd))
            {
                tcpClient.Close();
                dataRow["Description"] = "上传失败！将在下一轮自动重试。";
                lock (uploadMutex)
                {
                    uploadFiles.Add(fileName);
                }
                return;
            }
            //接收请求返回结果
            var feedback = ReceiveFeedback(tcpClient);
            // Result decides the path: "Exception" requeues, "Failure" ends the file as
            // CancelledUploading so it can be added again, and "AreadyExists" counts it as done.
            // Any other value starts sending the file bytes on this same connection.
            // ReceiveFeedback always puts Result in its reply, so this lookup has a value to read.
            switch (feedback["Result"].ToString())
            {
                case "Exception":
                    if (feedback.ContainsKey("Message"))
                        dataRow["Description"] = "上传失败！" + feedback["Message"].ToString() + "将在下一轮自动重试。";
                    else
                        dataRow["Description"] = "上传败！将在下一轮自动重试。";
                    lock (uploadMutex)
                    {
                        uploadFiles.Add(fileName);
                    }
                    break;
                case "Failure":
                    dataRow["ActionStatus"] = "CancelledUploading";//标记，本地上传文件夹和远程文件夹文件一致时不删除这些文件
                    dataRow["Description"] = "上传失败！" + (feedback.ContainsKey("Message") ? feedback["Message"].ToString() : "");
                    dataRow["ProgressWidth"] = 200;
                    break;
                case "AreadyExists":
                    dataRow["ProgressWidth"] = 200;
                    dataRow["ActionStatus"] = "Valid";
                    dataRow["Description"] = "源文件无变化且目标文件已存在，无须再传。";
                    UpdateSummary((long)dataRow["FileSize"]);
                    break;
                default:
                    FileStream stream = null;
                    try
                    {
                        //开始传输文件
                        dataRow["Description"] = "正在上传……";
                        DateTime lastTime = DateTime.Now;
                        long lastReadSize = 0;
                        // One is added to the size so the bar cannot reach 200 before
                        // verification, and so an empty file does not divide by zero. Example: a
                        // FileSize of 1000 gives 1000 * 200 / 1001 = 199 after the last chunk, and
                        // 500 bytes in gives 99.
                        long totalSize = (long)dataRow["FileSize"] + 1;
                        long hasReadSize = 0;
                        int oldProgressWidth = 0;
                        stream = File.Open(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                        var netStream = tcpClient.GetStream();
                        byte[] buffer = new byte[BUFFER_SIZE];
                        int realReadLength;
                        while ((realReadLength = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            //写入NetWorkStream
                            if (cancellationUpload.IsCancellationRequested == true)
                            {
                                // On cancel, the file and the upload connection are closed before
                                // RequestCancelUpload tells the server over the control
                                // connection. Returning skips the normal cleanup and the final
                                // AcceptChanges.
                                stream.Close();
                                tcpClient.Close();
                                RequestCancelUpload(dataRow);
                                return;
                            }
                            netStream.Write(buffer, 0, realReadLength);
                            #region 文件传输过程中的进度
                            hasReadSize += realReadLength;
                            // ProgressWidth is written only when the whole-number value changes,
                            // which limits row updates to about 200 per file.
                            var progressWidth = (int)(hasReadSize * 200.0 / totalSize);
                            if (progressWidth != oldProgressWidth)
                            {
                                dataRow["ProgressWidth"] = progressWidth;
                                oldProgressWidth = progressWidth;
                            }
                            var currentTime = DateTime.Now;
                            double timeSpan = (currentTime - lastTime).TotalMilliseconds;
                            // Speed is sampled at most every 200 ms from the bytes sent since the
                            // last sample. Example: 51,200 bytes in 250 ms gives 51,200 * 1000 /
                            // 250 = 204,800 bytes per second.
                            if (timeSpan > 200)
                            {
                                long transferSpeed = (long)((hasReadSize - lastReadSize) * 1000 / timeSpan);
                                dataRow["TransferSpeed"] = Utils.ConvertFileSizeToFriendly(transferSpeed) + "/s";
                                lastReadSize = hasReadSize;
                                lastTime = currentTime;
                            }
                            #endregion
                        }
                        stream.Close();
                        // After the last byte the file moves to the verify queue; it enters the
                        // totals only once verification has answered.
                        AddVerifyFile(dataRow);
                    }
                    catch (Exception ex)
                    {
                        stream?.Close();
                        Log.Write("上传文件时出错！");
                        Log.WriteError(ex);
                        // The message depends on whether the network was flagged down; in both
                        // cases the name goes back on the queue.
                        if (networkAvailable)
                            dataRow["Description"] = "上传中断！" + ex.Message + "将在下一轮自动重试。";
                        else
                            dataRow["Description"] = "网络异常！暂停上传，将在网络恢复正常时自动重传。";
                        lock (uploadMutex)
                        {
                            uploadFiles.Add(fileName);
                        }
                    }
                    break;
            }
            tcpClient.GetStream().Close();
            tcpClient.Close();
            tcpClient = null;
            dataRow.AcceptChanges();
        }

        /// <summary>
        /// async void, so the call returns to UploadFile at the first await; the worker then exits
        /// on the cancelled token. This method sends CancelUpload naming the file over the control
        /// connection, waits 500 ms and marks the file cancelled. It then either finishes uploading
        /// or starts a new worker on the UI thread for the rest of the queue.
        /// </summary>
        private async void RequestCancelUpload(DataRow dataRow)
        {
            dataRow["IsPending"] = true;
            dataRow["Description"] = "正在取消上传……";
            JObject cmd = new JObject();//告诉服务端取消上传
            cmd.Add("Command", TRANSFER_COMMAND_CANCEL_UPLOAD);
            cmd.Add("FileName", dataRow["FileName"].ToString());
            SendCMD(normalTcpClient, cmd);
            await Task.Delay(500);
            // uploadingFileName still names the cancelled file, because the worker returned before
            // its next reset.
            UploadCancellation(uploadingFileName);
            uploadingFileName = "";
            if (uploadFiles.Count == 0)
                UploadingFinished();
            else//转移下一个文件
                await Dispatcher.BeginInvoke(new Action(() =>
                {
                    StartUpload();
                }));
        }

        /// <summary>
        /// With a name, the file being streamed is cancelled through the token, which UploadFile
        /// sees between chunks, while a queued file is simply removed and marked. Without a name,
        /// as on window close, every queued file is marked and the queue emptied, then the token
        /// stops the file in progress if there is one.
        /// </summary>
        private void CancelUpload(string fileName = null)
        {
            if (fileName != null)
            {
                if (fileName == uploadingFileName)
                    cancellationUpload.Cancel();
                else
                {
                    lock (uploadMutex)
                    {
                        uploadFiles.Remove(fileName);
                    }
                    UploadCancellation(fileName);
                }
            }
            else
            {
                lock (uploadMutex)
                {
                    foreach (var file in uploadFiles)//暂时不删除，下一轮重新来过
                    {
                        UploadCancellation(file);
                    }
                    uploadFiles.Clear();
                }
                cancellationUpload?.Cancel();
            }
        }

        /// <summary>
        /// Leaves the row in CancelledUploading with a full bar. That status lets
        /// PrepareUploadFiles accept the same name again without an overwrite prompt.
        /// </summary>
        private void UploadCancellation(string fileName)
        {
            var dataRow = dataTable.Rows.Find(fileName);
            dataRow["ProgressWidth"] = 200;
            dataRow["IsPending"] = false;
            dataRow["ActionStatus"] = "CancelledUploading";
            dataRow["Description"] = "已取消上传";
            dataRow.AcceptChanges();
        }

        /// <summary>
        /// Called by the worker when the queue is empty, or after a cancel with nothing left. The
        /// progress column and the refresh button come back only if no download is still running.
        /// With isForceClose set, Close is called again, and the Closing handler lets the window
        /// close once no transfer remains.
        /// </summary>
        private void UploadingFinished()
        {
            lock (uploadMutex)
            {
                isUploading = false;
            }
            cancellationUpload.Dispose();
            cancellationUpload = null;
            if (!isDownloading)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    columnProgress.Visibility = Visibility.Collapsed;
                    buttonRefresh.IsEnabled = true;
                    if (isForceClose == true)
                        Close();
                }));
        }

        /// <summary>
        /// 向校验队列中添加文件
        /// </summary>
        /// <param name="dataRow"></param>
        private void AddVerifyFile(DataRow dataRow)
        {
            // Runs on the upload worker thread right after the bytes are sent. The row shows
            // Verifying and pending, and the name joins verifyFiles; a verify worker is started
            // under the same lock only if none is running.
            dataRow["ActionStatus"] = "Verifying";
            dataRow["IsPending"] = true;
            dataRow["Description"] = "正在校验文件……";
            dataRow.AcceptChanges();
            lock (verifyUploadMutex)
            {
                verifyFiles.Add(dataRow["FileName"].ToString());
                if (!isVerifying)
                    StartVerify();
            }
        }

        /// <summary>
        /// Drains verifyFiles one name at a time through VerifyFile and clears isVerifying when the
        /// queue is empty or the network is flagged down. Names that VerifyFile re-appends, such as
        /// ones answered Waiting, keep it looping until they resolve.
        /// </summary>
        private void StartVerify()
        {
            lock (verifyUploadMutex)
            {
                isVerifying = true;
            }
            Task.Run(() =>
            {
                while (networkAvailable)
                {
                    string verifyingFileName = "";
                    lock (verifyUploadMutex)
                    {
                        if (verifyFiles.Count > 0)
                        {
                            verifyingFileName = verifyFiles[0];
                            verifyFiles.RemoveAt(0);
                        }
                    }
                    if (verifyingFileName != "")
                        VerifyFile(verifyingFileName);
                    else
                    {
                        lock (verifyUploadMutex)
                        {
                            isVerifying = false;
                        }
                        return;
                    }
                }

                lock (verifyUploadMutex)
                {
                    isVerifying = false;
                }
            });
        }

        /// <summary>
        /// 校验上传文件
        /// </summary>
        private void VerifyFile(string fileName)
        {
            var dataRow = dataTable.Rows.Find(fileName);
            //发起校验命令
            try
            {
                // Waits for a control connection, polling every 500 ms, because reconnects leave
                // normalTcpClient null for a while. If the network is flagged down during the
                // wait, it returns without putting the name back.
                while (normalTcpClient == null)
                {
                    if (!networkAvailable)
                        return;
                    Thread.Sleep(500);
                }
                JObject cmd = new JObject();
                cmd.Add("Command", TRANSFER_COMMAND_VERIFY_FILE);
                cmd.Add("FileName", fileName);
                if (!SendCMD(normalTcpClient, cmd))
                {
                    dataRow["Description"] = "无法校验文件！将在下一轮自动重试。";
                    dataRow["IsPending"] = false;
                    lock (verifyUploadMutex)
                    {
                        verifyFiles.Add(fileName);//重试
                    }
                    return;
                }
                //接收命令执行结果
                var feedback = ReceiveFeedback(normalTcpClient);
                // On Waiting, the file goes back to the end of the queue after a one-second pause,
                // so the server is asked again later.
                if (feedback["Result"].ToString() == "Waiting")
                {
                    Thread.Sleep(1000);
                    //标记完成当前文件的阶段，继续下一个文件
                    lock (verifyUploadMutex)
                    {
                        verifyFiles.Add(fileName);
                    }
                    return;
                }
                // An Exception without Message covers the reply ReceiveFeedback builds itself when
                // nothing usable arrived, so the file is retried. An Exception carrying a Message
                // is treated below as a final answer.
                if (feedback["Result"].ToString() == "Exception" && !feedback.ContainsKey("Message"))//未收到校验结果
                {
                    dataRow["IsPending"] = false;
                    dataRow["Description"] = "无法校验文件！将在下一轮自动重试。";
                    dataRow.AcceptChanges();
                    lock (verifyUploadMutex)
                    {
                        verifyFiles.Add(fileName);//重试
                    }
                    return;
                }
                dataRow["IsPending"] = false;
                // Only Failure marks the file Invalid. Every other final Result, whether an
                // Exception with Message, FileUnexists or anything else, marks it Valid with a
                // matching description. Whatever the final Result, including Failure, the file is
                // then added to the totals.
                if (feedback["Result"].ToString() == "Failure")//文件校验结果：成功或失败
                {
                    dataRow["ActionStatus"] = "Invalid";
                    dataRow["Description"] = "文件校验不通过！服务端已删除该文件，请重新上传。";
                }
                else
                {
                    dataRow["ActionStatus"] = "Valid";
                    if (feedback["Result"].ToString() == "Exception")
                        dataRow["Description"] = "校验文件时发生异常！" + feedback["Message"].ToString();
                    else if (feedback["Result"].ToString() == "FileUnexists")
                        dataRow["Description"] = "文件不在上传文件列表之中";
                    else
                        dataRow["Description"] = "校验通过，上传完成";
                }
                dataRow["ProgressWidth"] = 200;
                dataRow.AcceptChanges();
                UpdateSummary((long)dataRow["FileSize"]);
            }
            catch (Exception ex)
            {
                Log.Write("校验文件时出错！文件名：" + dataRow["RelatedFileName"]?.ToString());
                Log.WriteError(ex);
                if (networkAvailable)
                    dataRow["Description"] = "校验文件异常！" + ex.Message + "将在下一轮自动重试。";
                else
                    dataRow["Description"] = "网络异常！暂停校验，将在网络恢复正常时自动重检";
                dataRow.AcceptChanges();
                lock (verifyUploadMutex)//重试
                {
                    verifyFiles.Add(fileName);
                }
            }
        }

        /// <summary>
        /// Marks each still-queued file Valid with a full bar, adds it to the totals and then
        /// empties the queue. A running verify worker then finds the queue empty and ends.
        /// </summary>
        private void CancelVerify()
        {
            lock (verifyUploadMutex)
            {
                foreach (var file in verifyFiles)//暂时不删除，下一轮重新来过
                {
                    var dataRow = dataTable.Rows.Find(file);
                    dataRow["ActionStatus"] = "Valid";
                    dataRow["Description"] = "已取消验证文件";
                    dataRow["IsPending"] = false;
                    dataRow["ProgressWidth"] = 200;
                    dataRow.AcceptChanges();
                    UpdateSummary((long)dataRow["FileSize"]);
                }
                verifyFiles.Clear();
                isVerifying = false;
            }
        }

        /// <summary>
        /// A folder picker that opens at the current folder when one is set. The choice is written
        /// to the application settings only when it differs from the current folder.
        /// </summary>
        private void ButtonDownloadSetting_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CommonOpenFileDialog
            {
                EnsurePathExists = true,
                EnsureValidNames = true,
                IsFolderPicker = true,
                Multiselect = false,
                RestoreDirectory = true,
                ShowPlacesList = true,
                Title = "设置下载文件保存位置："
            };
            if (downloadFolder != "")
                dialog.InitialDirectory = downloadFolder;
            if (dialog.ShowDialog(this) == CommonFileDialogResult.Ok && downloadFolder != dialog.FileName)
            {
                downloadFolder = dialog.FileName;
                Common.Properties.Settings.Default.DownloadFolder = downloadFolder;
                Common.Properties.Settings.Default.Save();
            }
            dialog.Dispose();
        }

        /// <summary>
        /// 向下载队列中添加文件
        /// </summary>
        /// <param name="fileName"></param>
        private void AddDownloadFile(string fileName)
        {
            // Resets the row to a waiting download. Queueing and the start check share
            // downloadMutex, so only one download worker runs, and the only caller is on the UI
            // thread, which StartDownload needs for its control changes.
            var dataRow = dataTable.Rows.Find(fileName);
            dataRow["ProgressWidth"] = 0;
            dataRow["TransferSpeed"] = "";
            dataRow["ActionStatus"] = "Downloading";
            dataRow["IsPending"] = false;
            dataRow["Description"] = "等待下载……";
            dataRow.AcceptChanges();
            lock (downloadMutex)
            {
                downloadFiles.Add(fileName);
                if (isDownloading == false)
                    StartDownload();
            }
        }

        /// <summary>
        /// Mirrors StartUpload for the download queue: one worker in front-of-queue order, and
        /// DownloadingFinished when the queue is empty. On network loss the queued rows are marked
        /// paused and isDownloading is cleared, so TryConnect can restart the queue.
        /// </summary>
        private void StartDownload()
        {
            lock (downloadMutex)
            {
                isDownloading = true;
            }
            buttonRefresh.IsEnabled = false;
            columnProgress.Visibility = Visibility.Visible;
            columnStatus.Visibility = Visibility.Visible;
            isAlreadyScrolledByHand = false;
            cancellationDownload = new CancellationTokenSource();
            Task.Run(() =>
            {
                while (networkAvailable == true)
                {
                    if (cancellationDownload.IsCancellationRequested == true)
                        return;
                    //循环下载文件
                    downloadingFileName = "";
                    lock (downloadMutex)
                    {
                        if (downloadFiles.Count > 0)
                        {
                            downloadingFileName = downloadFiles[0];
                            downloadFiles.RemoveAt(0);
                        }
                    }
                    if (downloadingFileName == "")
                    {
                        DownloadingFinished();
                        return;
                    }
                    DownloadFile(downloadingFileName);
                }
                foreach (var fileName in downloadFiles)//标记网络异常后，后续下载任务不再下载
                {
                    dataTable.Rows.Find(fileName)["Description"] = "网络异常！暂停下载，将在网络恢复正常时自动重载。";
                }
                dataTable.AcceptChanges();
                lock (downloadMutex)
                {
                    isDownloading = false;
                }
            }, cancellationDownload.Token);
        }

        /// <summary>
        /// Runs on the download worker thread. It scrolls like UploadFile, builds the local path,
        /// hashes any existing local copy, opens its own connection and sends DownloadFile with
        /// that hash. The reply leads to a requeue, Forbdden, a skip as identical, or the size,
        /// time, MD5 and Token needed to receive the bytes.
        /// </summary>
        private void DownloadFile(string fileName)
        {
            #region 自动滚动指令
            if (!isAlreadyScrolledByHand)
            {
                var rowCount = (int)Dispatcher.Invoke(() => (scrollViewer.ActualHeight - 32) / 40);//控件只能在UI线程中访问
                if (dataTable.Rows.Count > rowCount)
                {
                    var offset = (int)Dispatcher.Invoke(() => scrollViewer.VerticalOffset);
                    var dataRowView = dataTable.DefaultView.Cast<DataRowView>().Where(e => e.Row.Field<string>("FileName") == fileName).FirstOrDefault();
                    int rowIndex = Dispatcher.Invoke(() => gridList.Items.IndexOf(dataRowView));
                    if (rowIndex < offset || rowIndex >= (offset + rowCount))
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            isProgramScrolling = true;
                            scrollViewer.ScrollToVerticalOffset(rowIndex);
                            isProgramScrolling = false;
                        }));
                    }
                }
            }
            #endregion
            var dataRow = dataTable.Rows.Find(fileName);
            dataRow["Description"] = "准备下载……";
            dataRow["ProgressWidth"] = 0;
            var savedFile = Path.Combine(downloadFolder, dataRow["FileName"].ToString());
            // The name comes from the server list, so one that resolves outside the download
            // folder, such as "..\x.txt", is refused. The row then ends in Forbdden with a full
            // bar.
            if (!IsPathInsideFolder(downloadFolder, savedFile))
            {
                dataRow["ActionStatus"] = "Forbdden";//标记，禁止再次下载
                dataRow["Description"] = "下载失败！文件名无效。";
                dataRow["ProgressWidth"] = 200;
                dataRow.AcceptChanges();
                return;
            }
            var md5 = "";//文件已存在时计算一下目标文件MD5
            // An empty hash is sent when there is no local copy. A non-empty one goes with the
            // request so the reply can be IsSame, which is handled below.
            if (File.Exists(savedFile))
                md5 = Utils.GenerateFileMD5(savedFile);
            if (cancellationDownload.IsCancellationRequested)
            {
                DownloadCancellation(fileName);
                cancellationDownload = new CancellationTokenSource();//本文件已取消，继续下载下一个文件
                return;
            }
            //创建新连接
            var tcpClient = CreateTcpClient(10000, 10000);
            // Downloads use 10-second send and receive timeouts and a 2-second connect limit.
            if (!tcpClient.ConnectAsync(serverIP, serverPort).Wait(2000) || tcpClient.Connected == false)
            {
                tcpClient.Close();
                tcpClient = null;
                dataRow["Description"] = "连接失败，无法下载！将在下一轮自动重试。";
                lock (downloadMutex)
                {
                    downloadFiles.Add(fileName);
                }
                return;
            }
            //向服务端发送请求
            JObject cmd = new JObject();
            cmd.Add("Command", TRANSFER_COMMAND_DOWNLOAD_FILE);
            cmd.Add("FileName", fileName);
            cmd.Add("MD5", md5);
            cmd.Add("ClientMachineCode", "");//先占同，如果后续升级考虑区分不同用户，这里用登录人明文或者机器码（加密），传递用户名会有一定安全问题
            if (!SendCMD(tcpClient, cmd))
            {
                tcpClient.Close();
                dataRow["Description"] = "下载失败！将在下一轮自动重试。";
                lock (downloadMutex)
                {
                    downloadFiles.Add(fileName);
                }
                return;
            }
            //接收请求返回结果
            var feedback = ReceiveFeedback(tcpClient);
            switch (feedback["Result"].ToString())
            {
                case "Exception":
                    if (feedback.ContainsKey("Message"))
                        dataRow["Description"] = "下载失败！" + feedback["Message"].ToString() + "将在下一轮自动重试。";
                    else
                        dataRow["Description"] = "下载失败！将在下一轮自动重试。";
                    lock (downloadMutex)
                    {
                        downloadFiles.Add(fileName);
                    }
                    break;
                case "Failure":
                    dataRow["ActionStatus"] = "Forbdden";//标记，禁止再次下载
                    dataRow["Description"] = "下载失败！" + (feedback.ContainsKey("Message") ? feedback["Message"].ToString() : "");
                    dataRow["ProgressWidth"] = 200;
                    break;
                case "IsSame":
                    dataRow["ProgressWidth"] = 200;
                    dataRow["ActionStatus"] = "Valid";
                    dataRow["Description"] = "目标文件已存在且与服务端文件一致，无须下载。";
                    break;
                default:
                    FileStream stream = null;
                    try
                    {
                        // The rename step runs only while RelatedFileName is empty, that is, when
                        // the row has not been downloaded or uploaded in this window; after that,
                        // downloads write to the path built from FileName. If a local file of that
                        // name exists, the first free "name(n).ext" is used. Example: with
                        // report.pdf and report(1).pdf present, the file becomes report(2).pdf,
                        // and readme becomes readme(1).
                        if (string.IsNullOrEmpty(dataRow["RelatedFileName"].ToString()))
                        {
                            //重命名或者删除已存在的文件
                            if (md5 != "")
                            {
                                //本地文件已存在，重命名保存
                                var renamedIndex = 1;
                                var fileNameExcludeExt = dataRow["FileName"].ToString();
                                var dotIndex = fileNameExcludeExt.LastIndexOf(".");
                                if (dotIndex < 0)
                                    dotIndex = fileNameExcludeExt.Length;
                                var ext = fileNameExcludeExt.Substring(dotIndex);
                                fileNameExcludeExt = fileNameExcludeExt.Substring(0, dotIndex);
                                var filePath = downloadFolder + "\\" + fileNameExcludeExt + "(1)" + ext;
                                while (File.Exists(filePath))
                                {
                                    renamedIndex++;
                                    filePath = downloadFolder + "\\" + fileNameExcludeExt + "(" + renamedIndex.ToString() + ")" + ext;
                                }
                                // The numbered name is checked against the folder again. A failure
                                // throws, and the catch below reports it and requeues the file.
                                if (!IsPathInsideFolder(downloadFolder, filePath))
                                    throw new IOException("文件名无效。");
                                savedFile = filePath;
                            }
                            dataRow["RelatedFileName"] = savedFile;
                            dataRow.AcceptChanges();
                        }
                        //开始传输文件
                        dataRow["Description"] = "正在下载……";
                        // FileMode.Create empties any existing file at this path as soon as it is
                        // opened, before any byte arrives.
                        stream = File.Open(savedFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                        // The row takes the server's current size and modified time, since the
                        // file may have changed after the list was loaded.
                        var fileSize = (long)feedback["FileSize"];
                        if ((long)dataRow["FileSize"] != fileSize)
                        {
                            dataRow["FileSize"] = fileSize;
                            dataRow["FileSizeFriendly"] = Utils.ConvertFileSizeToFriendly(fileSize);
                        }
                        var lastWriteTime = (DateTime)feedback["ModifiedTime"];
                        if ((DateTime)dataRow["ModifiedTime"] != lastWriteTime)
                        {
                            dataRow["ModifiedTime"] = lastWriteTime;
                        }
                        md5 = feedback["MD5"].ToString();
                        // Sending the Token back is the step that precedes the byte stream on this
                        // connection. RequestCancelDownload uses the same token to name this
                        // transfer.
                        var token = feedback["Token"].ToString();
                        //回复可以接收文件
                        JObject verify = new JObject();
                        verify.Add("Token", token);
                        if (!SendCMD(tcpClient, verify))
                        {
                            stream.Close();
                            tcpClient.Close();
                            dataRow["Description"] = "下载失败！将在下一轮自动重试。";
                            lock (downloadMutex)
                            {
                                downloadFiles.Add(fileName);
                            }
                            return;
                        }
                        DateTime lastTime = DateTime.Now;
                        long lastReadSize = 0;
                        long hasReadSize = 0;
                        int oldProgressWidth = 0;
                        byte[] buffer = new byte[BUFFER_SIZE];
                        var netStream = tcpClient.GetStream();
                        int readLength;
                        // Reads until the server closes the stream or fileSize bytes have arrived,
                        // whichever comes first. A read that times out throws, and the catch
                        // requeues the file.
                        while ((readLength = netStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            //读取NetWorkStream
                            if (cancellationDownload.IsCancellationRequested == true)
                            {
                                stream.Flush();
                                stream.Close();
                                tcpClient.Close();
                                RequestCancelDownload(dataRow, token);
                                return;
                            }
                            //写入stream
                            stream.Write(buffer, 0, readLength);
                            #region 文件传输过程中的进度
                            hasReadSize += readLength;
                            // Capped at 199 so the bar is not full before the MD5 check. Example:
                            // a 1000-byte file after its last byte gives 1000 * 200 / 1000 = 200,
                            // which is shown as 199.
                            var progressWidth = (int)(hasReadSize * 200.0 / fileSize);
                            if (progressWidth == 200)
                                progressWidth--;//防止完成未完成校验时进度条就是满的
                            if (progressWidth != oldProgressWidth)
                            {
                                dataRow["ProgressWidth"] = progressWidth;
                                oldProgressWidth = progressWidth;
                            }
                            var currentTime = DateTime.Now;
                            double timeSpan = (currentTime - lastTime).TotalMilliseconds;
                            if (timeSpan > 200)
                            {
                                long transferSpeed = (long)((hasReadSize - lastReadSize) * 1000 / timeSpan);
                                dataRow["TransferSpeed"] = Utils.ConvertFileSizeToFriendly(transferSpeed) + "/s";
                                lastReadSize = hasReadSize;
                                lastTime = currentTime;
                            }
                            if (hasReadSize >= fileSize)//已经传输完成，跳出
                                break;
                            #endregion
                        }
                        stream.Flush();
                        stream.Close();
                        dataRow["ActionStatus"] = "Verifying";
                        dataRow["IsPending"] = true;
                        dataRow["Description"] = "正在校验文件……";
                        // The written file's MD5 is compared with the one the server sent. A
                        // mismatch still ends the row Valid, but with a warning. A match also
                        // copies the server's modified time onto the local file.
                        string downloadFileMD5 = Utils.GenerateFileMD5(savedFile);
                        dataRow["IsPending"] = false;
                        dataRow["ActionStatus"] = "Valid";
                        dataRow["ProgressWidth"] = 200;
                        if (downloadFileMD5 != md5)
                            dataRow["Description"] = "文件校验不通过！建议重新下载文件。";
                        else
                        {
                            //同步最后修改时间，这样重复下载会更快一些
                            File.SetLastWriteTime(savedFile, lastWriteTime);
                            dataRow["Description"] = "校验通过，下载完成";
                        }
                    }
                    catch (Exception ex)
                    {
                        stream?.Close();
                        Log.Write("下载文件时出错！");
                        Log.WriteError(ex);
                        // Any failure while renaming, writing or hashing puts the name back at the
                        // end of the queue.
                        dataRow["Description"] = "下载中断！" + ex.Message + "将在下一轮自动重试。";
                        lock (downloadMutex)
                        {
                            downloadFiles.Add(fileName);
                        }
                    }
                    break;
            }
            // Shared cleanup for every branch that did not return early; the early returns close
            // the connection themselves.
            tcpClient.GetStream().Close();
            tcpClient.Close();
            tcpClient = null;
            dataRow.AcceptChanges();
        }

        /// <summary>
        /// Compares full paths after ".." is resolved, with the folder ending in exactly one
        /// separator so a sibling sharing a prefix does not match. Example: for the folder C:\Down,
        /// C:\Downloads\a.txt fails while C:\Down\a.txt passes. Case is ignored.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            var baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// async void, so DownloadFile returns at the first await and the worker exits on the
        /// cancelled token. This method sends CancelDownload with the transfer Token over the
        /// control connection, waits 500 ms and marks the row cancelled. It deletes the file named
        /// in RelatedFileName, ignoring any error, then finishes or starts a new worker on the UI
        /// thread.
        /// </summary>
        private async void RequestCancelDownload(DataRow dataRow, string token)
        {
            dataRow["IsPending"] = true;
            dataRow["Description"] = "正在取消下载……";
            //取消本文件下载，告诉服务端取消下载（这样服务端不用再进行校验）
            JObject cmd = new JObject();
            cmd.Add("Command", TRANSFER_COMMAND_CANCEL_DOWNLOAD);
            cmd.Add("Token", token);
            SendCMD(normalTcpClient, cmd);
            await Task.Delay(500);
            DownloadCancellation(downloadingFileName);
            downloadingFileName = "";
            try//删除已取消下载的文件
            {
                File.Delete(dataRow["RelatedFileName"].ToString());
            }
            catch { }
            if (downloadFiles.Count == 0)
                DownloadingFinished();
            else//转移下一个文件
                await Dispatcher.BeginInvoke(new Action(() =>
                {
                    StartDownload();
                }));
        }

        /// <summary>
        /// Uses the same split as CancelUpload. The file being received is stopped through the
        /// token between reads, and queued files are removed and marked. With no name, every queued
        /// file is marked before the token stops the current one.
        /// </summary>
        private void CancelDownload(string fileName = null)
        {
            if (fileName != null)
            {
                if (fileName == downloadingFileName)
                    cancellationDownload.Cancel();
                else
                {
                    lock (downloadMutex)
                    {
                        downloadFiles.Remove(fileName);
                    }
                    DownloadCancellation(fileName);
                }
            }
            else
            {
                lock (downloadMutex)
                {
                    foreach (var file in downloadFiles)//暂时不删除，下一次进入本页面重新获取
                    {
                        DownloadCancellation(file);
                    }
                    downloadFiles.Clear();
                }
                cancellationDownload?.Cancel();
            }
        }

        /// <summary>
        /// A cancelled download returns the row to Valid, so it shows as an ordinary listed file
        /// again, unlike a cancelled upload.
        /// </summary>
        private void DownloadCancellation(string fileName)
        {
            var dataRow = dataTable.Rows.Find(fileName);
            dataRow["ProgressWidth"] = 200;
            dataRow["IsPending"] = false;
            dataRow["ActionStatus"] = "Valid";
            dataRow["Description"] = "已取消下载";
            dataRow.AcceptChanges();
        }

        /// <summary>
        /// Mirrors UploadingFinished: the progress column and refresh button return only when no
        /// upload is running, and a pending forced close is retried.
        /// </summary>
        private void DownloadingFinished()
        {
            lock (downloadMutex)
            {
                isDownloading = false;
            }
            cancellationDownload.Dispose();
            cancellationDownload = null;
            if (!isUploading)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    columnProgress.Visibility = Visibility.Collapsed;
                    buttonRefresh.IsEnabled = true;
                    if (isForceClose == true)
                        Close();
                }));
        }
        #region Socket相关

        /// <summary>
        /// Creates an IPv4-only client. The timeouts apply to the blocking Read and Write calls on
        /// the connection's stream, which throw an IOException when a timeout expires; those
        /// exceptions reach the callers' catch blocks. The 3000 ms defaults serve the control
        /// connection.
        /// </summary>
        private TcpClient CreateTcpClient(int sendTimeOut = 3000, int receiveTimeOut = 3000)
        {
            return new TcpClient(AddressFamily.InterNetwork) { Client = { SendTimeout = sendTimeOut, ReceiveTimeout = receiveTimeOut } };
        }

        /// <summary>
        /// The first command on a new control connection; its reply is not read.
        /// </summary>
        private void RequestAsForTransfer()
        {
            //向服务端声明客户端为文件传输端
            JObject cmd = new JObject();
            cmd.Add("Command", TRANSFER_COMMAND_FOR_TRANSFER);
            cmd.Add("ClientMachineCode", "");//先占同，如果后续升级考虑区分不同用户，这里用登录人明文或者机器码（加密），传递用户名会有一定安全问题
            SendCMD(normalTcpClient, cmd);
        }

        /// <summary>
        /// 发送JsonObject命令，返回是否发送成功
        /// </summary>
        /// <param name="tcpClient"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private bool SendCMD(TcpClient tcpClient, JObject parameters)
        {
            // Writes the JSON as bare UTF-8 with no length prefix or terminator, so the receiving
            // side has to find the end by parsing. A null client fails without touching the
            // network. On a write error, a control-only reconnect starts on a pool thread and
            // false is returned, leaving the caller to requeue or report.
            if (tcpClient == null)
                return false;
            try
            {
                var content = JsonConvert.SerializeObject(parameters);
                var bytes = Encoding.UTF8.GetBytes(content);
                tcpClient.GetStream().Write(bytes, 0, bytes.Length);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("发送命令失败！");
                Log.WriteError(ex);
                Task.Run(() =>
                {
                    TryConnect(true);//尝试重连
                });
                return false;
            }
        }

        /// <summary>
        /// 接收反馈信息
        /// </summary>
        /// <param name="tcpClient">NetworkStream对应的tcpClient</param>
        /// <returns></returns>
        private JObject ReceiveFeedback(TcpClient tcpClient)
        {
            // Collects bytes until they form valid JSON, then returns a JObject that always
            // contains Result. A reply that is not JSON, not an object or lacks Result becomes
            // {"Result":"Exception"}, so callers can branch on Result alone.
            try
            {
                NetworkStream stream = tcpClient.GetStream();
                var bytes = new byte[BUFFER_SIZE];
                // A multi-byte UTF-8 character split between two reads is completed on the next
                // one, so non-ASCII text in a reply is decoded intact.
                var decoder = Encoding.UTF8.GetDecoder();//多字节字符可能被分在两次读取中
                var chars = new char[Encoding.UTF8.GetMaxCharCount(BUFFER_SIZE)];
                int readLength;
                var message = "";
                while ((readLength = stream.Read(bytes, 0, BUFFER_SIZE)) > 0)
                {
                    message += new string(chars, 0, decoder.GetChars(bytes, 0, readLength, chars, 0));
                    // A parse is tried only when a read comes back short or the text ends with
                    // "}]}", and reading continues while the text is incomplete. Example: a
                    // 2,500-byte reply arriving as 1,024, 1,024 and 452 bytes is parsed only after
                    // the short third read. A reply ending in "}]}" exactly on a 1,024-byte
                    // boundary is caught by the second test.
                    if (readLength < BUFFER_SIZE || message.EndsWith("}]}"))
                    {
                        try
                        {
                            JToken.Parse(message);//内容完整才结束，一次读取可能只收到部分内容
                            break;
                        }
                        catch (JsonReaderException) { }
                    }
                }
                JObject json = null;
                try
                {
                    json = JsonConvert.DeserializeObject(message) as JObject;
                }
                catch { }//接收内容可能不是json
                if (json == null || !json.ContainsKey("Result"))
                {
                    json = new JObject();
                    json.Add("Result", "Exception");
                }
                return json;
            }
            catch (Exception ex)
            {
                Log.Write("接受命令结果时出错！");
                Log.WriteError(ex);
                // Only a failure on the control connection triggers a reconnect. It runs
                // synchronously on the calling thread with justConnect, so no queue is restarted.
                if (tcpClient == normalTcpClient)
                    TryConnect(true);//尝试重连
                return new JObject { { "Result", "Exception" } };
            }
        }

        /// <summary>
        /// Detaches the control connection at once so a following TryConnect can install a new one.
        /// The old connection is then finished on a pool thread: Remove is sent and the client
        /// closed, with any error ignored.
        /// </summary>
        private void TryRemoveLastConnection()
        {
            var lastTcpClient = normalTcpClient;//后台任务执行时normalTcpClient可能已是新连接
            if (lastTcpClient != null)
            {
                normalTcpClient = null;
                Task.Run(() =>
                {
                    try
                    {
                        var cmd = new JObject();//告诉服务端此连接为结束连接
                        cmd.Add("Command", TRANSFER_COMMAND_REMOVE_CONNECTION);
                        SendCMD(lastTcpClient, cmd);
                        lastTcpClient.Close();
                    }
                    catch { }
                });
            }
        }
        #endregion

    }
}
