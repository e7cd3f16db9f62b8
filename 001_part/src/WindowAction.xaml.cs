/*
 * Runs a borderless installer window that installs or removes one of two clients, LanControl or
 * WanControl, in a shared Client folder under Program Files, plus a shared component package. Each
 * button click first checks for a conflicting running process, then sets isLanRunning to pick the
 * target. StartInstalling or StartUninstalling then swaps the visible panel, starts a 10 ms
 * DispatcherTimer and launches a background thread that runs Installing or Uninstalling. The
 * worker thread does the file, shortcut and msiexec work and reports back through the status field
 * and the installed flags. The timer tick polls these on the UI thread, animates a bouncing
 * progress bar and shows the result. After a 1.5 second pause it restores the action panel, with
 * button labels rebuilt from the flags.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using IWshRuntimeLibrary;
using IO = System.IO;

namespace ClientInstaller
{
    /// <summary>
    /// WindowAction.xaml 的交互逻辑
    /// </summary>
    public partial class WindowAction : Window
    {
        /// <summary>
        /// Lifecycle of one install or uninstall run: RUNNING while the worker thread works,
        /// SUCCESS or FAIL when it ends, and FINISHED once the success message has been shown.
        /// READY is only the default before the first run.
        /// </summary>
        private enum STATUS
        {
            READY,
            RUNNING,
            SUCCESS,
            FAIL,
            FINISHED
        }

        #region 字段

        private readonly String desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        /// <summary>
        /// Start menu subfolder that holds the shortcuts for both clients; it is deleted as a whole
        /// when the last client is removed.
        /// </summary>
        private readonly String startMenuFolder = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + @"\智谷壹通远程桌面";
        private readonly String programFileFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        /// <summary>
        /// Product folder and its Client subfolder are built in the constructor from the Program
        /// Files path. LanControl.exe and WanControl.exe share the Client subfolder along with the
        /// common DLLs.
        /// </summary>
        private readonly String zgFolder;
        private readonly String zgClientFolder;
        private readonly String lanMainFullName;
        private readonly String wanMainFullName;
        /// <summary>
        /// Marker file inside the Client folder; its presence means this installer, not something
        /// else, put the component package on the machine.
        /// </summary>
        private readonly String vncMarkerFullName;

        /// <summary>
        /// Set in the constructor from files on disk, then updated by the worker threads, and read
        /// by the timer ticks to choose the button labels.
        /// </summary>
        private Boolean vncInstalled;
        private Boolean lanInstalled;
        private Boolean wanInstalled;

        /// <summary>
        /// One timer per operation, so each drives its own panel, label and progress bar.
        /// </summary>
        private readonly DispatcherTimer installingTimer;
        private readonly DispatcherTimer uninstallingTimer;

        /// <summary>
        /// The progress bar's left margin bounces between 2 and 254 pixels, moving 4 pixels per
        /// tick.
        /// </summary>
        private readonly Double minMargin = 2, maxMargin = 254, stepMargin = 4;
        /// <summary>
        /// Minimum number of ticks before success is shown. At a 10 ms interval this is about 3
        /// seconds; DispatcherTimer ticks can arrive late, so this is a lower bound only.
        /// </summary>
        private readonly Int32 maxSteps = 300;
        /// <summary>
        /// +1 moves the bar right and -1 moves it left. It flips at either end of the margin range.
        /// </summary>
        private Int32 direction = 1;
        private Int32 currentSteps;
        private Double currentMargin = 2;
        /// <summary>
        /// Written by the worker thread and read by the timer ticks and by the Closing handler on
        /// the UI thread.
        /// </summary>
        private STATUS status;

        /// <summary>
        /// True means the current operation targets LanControl and false means WanControl. It is
        /// set by the click handler before the worker starts and read by the worker and the failure
        /// message.
        /// </summary>
        private Boolean isLanRunning;

        #endregion

        #region 构造、析构函数

        /// <summary>
        /// Loads the logo, computes every install path, decides from existing files what is already
        /// installed, wires the events and creates both timers without starting them.
        /// </summary>
        public WindowAction()
        {
            this.InitializeComponent();

            var logoFile = AppDomain.CurrentDomain.BaseDirectory + @"logo\大logo.png";
            if (IO.File.Exists(logoFile))
            {
                var imageSource = new BitmapImage();
                imageSource.BeginInit();
                // OnLoad decodes the image fully during EndInit, so the memory stream can be
                // disposed when the using block ends; the file itself was already read and closed
                // by ReadAllBytes.
                imageSource.CacheOption = BitmapCacheOption.OnLoad;
                var bytes = IO.File.ReadAllBytes(logoFile);
                using (IO.Stream stream = new IO.MemoryStream(bytes))
                {
                    imageSource.StreamSource = stream;
                    imageSource.EndInit();
                    imageSource.Freeze();
                }

                this.imageBG.Source = imageSource;
            }

            this.zgFolder = this.programFileFolder + @"\MELDENEX Remote";
            this.zgClientFolder = this.zgFolder + @"\Client";
            this.lanMainFullName = this.zgClientFolder + @"\LanControl.exe";
            this.wanMainFullName = this.zgClientFolder + @"\WanControl.exe";
            this.vncMarkerFullName = this.zgClientFolder + @"\vnc-installed.txt";       // 记录VNC组件由本安装程序安装

            // The component counts as installed if the viewer exe exists at this path, whoever
            // installed it; the marker file above tracks ownership separately.
            var vncFileFullName = this.programFileFolder + @"\RealVNC\VNC Viewer\vncviewer.exe";
            this.vncInstalled = IO.File.Exists(vncFileFullName);

            // Each client's exe existing decides whether its label offers uninstall or install.
            this.lanInstalled = IO.File.Exists(this.lanMainFullName);
            this.labelLAN.Content = this.lanInstalled ? "卸载LAN" : "安装LAN";

            this.wanInstalled = IO.File.Exists(this.wanMainFullName);
            this.labelWAN.Content = this.wanInstalled ? "卸载WAN" : "安装WAN";

            this.Closing += this.WindowAction_Closing;
            this.gridContainer.MouseLeftButtonDown += this.GridContainer_MouseLeftButtonDown;
            this.buttonMin.Click += this.ButtonMin_Click;
            this.buttonClose.Click += this.ButtonClose_Click;
            this.buttonInstallLAN.Click += this.ButtonInstallLAN_Click;
            this.buttonUninstallLAN.Click += this.ButtonUninstallLAN_Click;
            this.buttonInstallWAN.Click += this.ButtonInstallWAN_Click;
            this.buttonUninstallWAN.Click += this.ButtonUninstallWAN_Click;

            // Both timers start at 10 ms. The success path raises the interval to 1500 ms, so each
            // Start method sets it back to 10 ms.
            this.installingTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(10d) };
            this.installingTimer.Tick += this.InstallingTimer_Tick;

            this.uninstallingTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(10d) };
            this.uninstallingTimer.Tick += this.UninstallingTimer_Tick;
        }

        #endregion

        #region 事件处理函数

        /// <summary>
        /// Closing is refused only while the worker is RUNNING; once status is SUCCESS or FAIL the
        /// window may close even before the tick has shown the result.
        /// </summary>
        private void WindowAction_Closing(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = this.status == STATUS.RUNNING;
        }

        private void GridContainer_MouseLeftButtonDown(Object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void ButtonMin_Click(Object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void ButtonClose_Click(Object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// LanControl is not installed while a WanControl process is running.
        /// </summary>
        private void ButtonInstallLAN_Click(Object sender, RoutedEventArgs e)
        {
            if (Process.GetProcessesByName("WanControl").Length > 0)
            {
                MessageBox.Show(
                    "另一个客户端WANControl正在在运行中！    \r\n请在退出WANControl后再试。    ", "暂时无法安装LANcontrol！",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Selects LanControl as the target; the worker thread reads this field after it
            // starts.
            this.isLanRunning = true;
            StartInstalling();
        }

        /// <summary>
        /// Uninstall is refused while the target client itself is running, since its exe sits in
        /// the folder about to be deleted.
        /// </summary>
        private void ButtonUninstallLAN_Click(Object sender, RoutedEventArgs e)
        {
            if (Process.GetProcessesByName("LanControl").Length > 0)
            {
                MessageBox.Show(
                    "LANControl正在在运行中，不可卸载！    \r\n请在退出该客户端后再试。    ", "暂时无法卸载LANcontrol！",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            this.isLanRunning = true;
            StartUninstalling();
        }

        /// <summary>
        /// Mirror of the LAN install check: WanControl is not installed while a LanControl process
        /// is running.
        /// </summary>
        private void ButtonInstallWAN_Click(Object sender, RoutedEventArgs e)
        {
            if (Process.GetProcessesByName("LanControl").Length > 0)
            {
                MessageBox.Show(
                    "另一个客户端LANControl正在在运行中！    \r\n请在退出LANControl后再试。    ", "暂时无法安装WANcontrol！",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            this.isLanRunning = false;
            StartInstalling();
        }

        private void ButtonUninstallWAN_Click(Object sender, RoutedEventArgs e)
        {
            if (Process.GetProcessesByName("WanControl").Length > 0)
            {
                MessageBox.Show(
                    "WANControl正在在运行中，不可卸载！    \r\n请在退出该客户端后再试。    ", "暂时无法卸载WANcontrol！",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            this.isLanRunning = false;
            StartUninstalling();
        }

        /// <summary>
        /// Runs on the UI thread every interval in one of three phases: restore the action panel
        /// after FINISHED, stop and report on SUCCESS or FAIL, or move the progress bar.
        /// </summary>
        private void InstallingTimer_Tick(Object sender, EventArgs e)
        {
            if (this.status == STATUS.FINISHED)                          // 结束安装
            {
                this.installingTimer.Stop();
                this.panelDuringInstall.Visibility = Visibility.Hidden;
                this.panelAction.Visibility = Visibility.Visible;
                this.labelLAN.Content = this.lanInstalled ? "卸载LAN" : "安装LAN";
                this.labelWAN.Content = this.wanInstalled ? "卸载WAN" : "安装WAN";
                return;
            }

            // Counted only while the run is not finished, so it measures how long the animation
            // has played.
            this.currentSteps++;

            // && binds tighter than ||, so this reads FAIL || (SUCCESS && steps >= 300). A failure
            // stops at once; a success waits until 300 ticks have passed; RUNNING never matches.
            if (this.status == STATUS.FAIL || this.status == STATUS.SUCCESS && this.currentSteps >= this.maxSteps)
            {
                this.installingTimer.Stop();
                if (this.status == STATUS.SUCCESS)
                {
                    this.labelDuringInstall.Content = "安装完成";
                    // Moves the bar to the left edge and stretches it to its full width of 352, so
                    // it reads as a finished bar.
                    this.progressInstall.Margin = new Thickness(this.minMargin, 1, 0, 1.5);
                    this.progressInstall.Width = 352;
                    this.status = STATUS.FINISHED;
                    // Restarting at 1500 ms means the next tick sees FINISHED and restores the
                    // action panel after that pause.
                    this.installingTimer.Interval = TimeSpan.FromMilliseconds(1500d);
                    this.installingTimer.Start();
                }
                else
                {
                    // The failure path restores the action panel straight away, once the message
                    // box closes, with no FINISHED pause. The labels still come from the flags,
                    // which the worker leaves unchanged on failure.
                    this.labelDuringInstall.Content = "安装失败！";
                    this.progressInstall.Visibility = Visibility.Hidden;
                    MessageBox.Show((this.isLanRunning ? "LAN" : "WAN") + "control安装失败！ \r\n具体原因，请查看日志文件install-log.txt。    ",
                        "安装失败！", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    this.panelDuringInstall.Visibility = Visibility.Hidden;
                    this.panelAction.Visibility = Visibility.Visible;
                    this.labelLAN.Content = this.lanInstalled ? "卸载LAN" : "安装LAN";
                    this.labelWAN.Content = this.wanInstalled ? "卸载WAN" : "安装WAN";
                }

                return;
            }

            // Example: the margin goes 2, 6, 10 and so on. After 63 ticks it reaches 2 + 4 × 63 =
            // 254, the direction turns to -1, and 63 more ticks bring it back to 2.
            this.currentMargin += this.stepMargin * this.direction;
            this.progressInstall.Margin = new Thickness(this.currentMargin, 1, 0, 1.5);
            if (this.currentMargin >= this.maxMargin)
            {
                this.direction = -1;
            }
            else if (this.currentMargin <= this.minMargin)
            {
                this.direction = 1;
            }
        }

        /// <summary>
        /// Same three-phase logic as InstallingTimer_Tick, applied to the uninstall panel, label
        /// and progress bar, with the uninstall log named in the failure message.
        /// </summary>
        private void UninstallingTimer_Tick(Object sender, EventArgs e)
        {
            if (this.status == STATUS.FINISHED)
            {
                this.uninstallingTimer.Stop();
                this.panelDuringUninstall.Visibility = Visibility.Hidden;
                this.panelAction.Visibility = Visibility.Visible;
                this.labelLAN.Content = this.lanInstalled ? "卸载LAN" : "安装LAN";
                this.labelWAN.Content = this.wanInstalled ? "卸载WAN" : "安装WAN";
                return;
            }

            this.currentSteps++;

            // As in the install tick, this is FAIL || (SUCCESS && steps >= maxSteps), so a success
            // still plays at least 300 ticks of animation.
            if (this.status == STATUS.FAIL || this.status == STATUS.SUCCESS && this.currentSteps >= this.maxSteps)
            {
                this.uninstallingTimer.Stop();
                if (this.status == STATUS.SUCCESS)
                {
                    this.labelDuringUninstall.Content = "卸载完成";
                    this.progressUninstall.Margin = new Thickness(this.minMargin, 1, 0, 1.5);
                    this.progressUninstall.Width = 352;
                    this.status = STATUS.FINISHED;
                    this.uninstallingTimer.Interval = TimeSpan.FromMilliseconds(1500d);
                    this.uninstallingTimer.Start();
                }
                else
                {
                    this.labelDuringUninstall.Content = "卸载失败！";
                    this.progressUninstall.Visibility = Visibility.Hidden;
                    MessageBox.Show((this.isLanRunning ? "LAN" : "WAN") + "control卸载失败！ \r\n具体原因，请查看日志文件uninstall-log.txt。    ",
                        "卸载失败！", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    this.panelDuringUninstall.Visibility = Visibility.Hidden;
                    this.panelAction.Visibility = Visibility.Visible;
                    this.labelLAN.Content = this.lanInstalled ? "卸载LAN" : "安装LAN";
                    this.labelWAN.Content = this.wanInstalled ? "卸载WAN" : "安装WAN";
                }

                return;
            }

            this.currentMargin += this.stepMargin * this.direction;
            this.progressUninstall.Margin = new Thickness(this.currentMargin, 1, 0, 1.5);
            if (this.currentMargin >= this.maxMargin)
            {
                this.direction = -1;
            }
            else if (this.currentMargin <= this.minMargin)
            {
                this.direction = 1;
            }
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// Status must become RUNNING before the timer starts. A FINISHED value left from the
        /// previous run would otherwise make the first tick close the panel at once.
        /// </summary>
        private void StartInstalling()
        {
            this.status = STATUS.RUNNING;
            this.currentMargin = this.minMargin;
            this.direction = 1;
            this.currentSteps = 0;

            this.panelAction.Visibility = Visibility.Hidden;
            this.panelDuringInstall.Visibility = Visibility.Visible;
            this.labelDuringInstall.Content = "正在安装……";
            // Shrinks the bar back from the full 352 width left by a previous success to its
            // moving width of 100.
            this.progressInstall.Width = 100d;
            this.progressInstall.Visibility = Visibility.Visible;
            this.installingTimer.Interval = TimeSpan.FromMilliseconds(10d);
            this.installingTimer.Start();

            // A background thread does not keep the process alive if the window goes away.
            var thread = new Thread(this.Installing)
            {
                IsBackground = true,
            };
            thread.Start();
        }

        /// <summary>
        /// Runs on the worker thread and touches no controls, only fields and the file system. It
        /// ends with status set to SUCCESS or FAIL, and the writer is closed in finally on every
        /// path.
        /// </summary>
        private void Installing()
        {
            var currentFolder = AppDomain.CurrentDomain.BaseDirectory;
            // The current directory is process-wide. It is set to the program folder so the log
            // file is created there; the log's relative path is resolved when the writer opens, so
            // later directory changes do not move it.
            IO.Directory.SetCurrentDirectory(currentFolder);

            var label = this.isLanRunning ? "LAN" : "WAN";
            // false overwrites the log from any earlier run rather than appending.
            var writer = new IO.StreamWriter("install-log.txt", false);
            writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}" + "：正在安装" + label + "control……\n");

            try
            {
                // From here on, relative names such as Component.src and the DLL and exe files are
                // resolved inside the Components folder.
                IO.Directory.SetCurrentDirectory(currentFolder + "Components");

                // The package is installed only if the viewer was not found at startup and has not
                // been installed earlier in this session. Setting the flag after success keeps a
                // second install from running msiexec again.
                if (!this.vncInstalled)
                {
                    var proc = Process.Start(new ProcessStartInfo("msiexec.exe", "/i  Component.src /qn")
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                    proc.WaitForExit();
                    var exitCode = proc.ExitCode;
                    proc.Close();
                    proc.Dispose();
                    // Any other nonzero exit code throws into the outer catch, so the run is
                    // marked FAIL before any client file is copied.
                    if (exitCode != 0 && exitCode != 1641 && exitCode != 3010)            // 1641、3010：安装成功，需要重启
                    {
                        throw new Exception("VNC组件安装失败！msiexec退出代码：" + exitCode);
                    }

                    this.vncInstalled = true;
                    // The marker lives in the Client folder, which may not exist yet on a first
                    // install, so the folder is created first. Uninstalling later removes the
                    // package only when the marker is present.
                    IO.Directory.CreateDirectory(this.zgClientFolder);
                    IO.File.WriteAllText(this.vncMarkerFullName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                }

                if (!IO.Directory.Exists(this.zgFolder))
                {
                    IO.Directory.CreateDirectory(this.zgFolder);
                }

                if (!IO.Directory.Exists(this.zgClientFolder))
                {
                    IO.Directory.CreateDirectory(this.zgClientFolder);
                }

                // Overwriting with true lets a reinstall, or installing the second client, replace
                // the shared files that both clients use.
                IO.File.Copy("Common.dll", this.zgClientFolder + @"\Common.dll", true);
                IO.File.Copy("Common.dll.config", this.zgClientFolder + @"\Common.dll.config", true);
                IO.File.Copy("Newtonsoft.Json.dll", this.zgClientFolder + @"\Newtonsoft.Json.dll", true);
                IO.File.Copy("WindowsAPICodePack.Shell.CommonFileDialogs.dll", this.zgClientFolder + @"\WindowsAPICodePack.Shell.CommonFileDialogs.dll", true);

                if (!IO.Directory.Exists(this.startMenuFolder))
                {
                    IO.Directory.CreateDirectory(this.startMenuFolder);
                }

                // WshShell comes from the Windows Script Host COM library; CreateShortcut prepares
                // a .lnk in memory and Save writes it to disk.
                var shell = new WshShell();

                if (this.isLanRunning)
                {
                    IO.File.Copy("LanControl.exe", this.lanMainFullName, true);
                    IO.File.Copy("LanControl.exe.config", this.zgClientFolder + @"\LanControl.exe.config", true);

                    // These shortcut file names must match the ones Uninstalling deletes from the
                    // desktop and the Start menu.
                    var shortcutOnDeskTop = (WshShortcut)shell.CreateShortcut(IO.Path.Combine(this.desktopFolder, "LANcontrol.lnk"));
                    shortcutOnDeskTop.WorkingDirectory = this.zgClientFolder;
                    shortcutOnDeskTop.TargetPath = this.lanMainFullName;
                    shortcutOnDeskTop.Description = @"智谷壹通内网连接桌面";
                    shortcutOnDeskTop.Save();

                    var shortcutInMenu = (WshShortcut)shell.CreateShortcut(IO.Path.Combine(this.startMenuFolder, "LANControl.lnk"));
                    shortcutInMenu.WorkingDirectory = this.zgClientFolder;
                    shortcutInMenu.TargetPath = this.lanMainFullName;
                    shortcutInMenu.Description = @"智谷壹通内网连接桌面";
                    shortcutInMenu.Save();
                }
                else
                {
                    IO.File.Copy("WanControl.exe", this.wanMainFullName, true);
                    IO.File.Copy("WanControl.exe.config", this.zgClientFolder + @"\WanControl.exe.config", true);

                    var shortcutOnDeskTop = (WshShortcut)shell.CreateShortcut(IO.Path.Combine(this.desktopFolder, "WANcontrol.lnk"));
                    shortcutOnDeskTop.WorkingDirectory = this.zgClientFolder;
                    shortcutOnDeskTop.TargetPath = this.wanMainFullName;
                    shortcutOnDeskTop.Description = @"智谷壹通外网桌面连接";
                    shortcutOnDeskTop.Save();

                    var shortcutInMenu = (WshShortcut)shell.CreateShortcut(IO.Path.Combine(this.startMenuFolder, "WANControl.lnk"));
                    shortcutInMenu.WorkingDirectory = this.zgClientFolder;
                    shortcutInMenu.TargetPath = this.wanMainFullName;
                    shortcutInMenu.Description = @"智谷壹通外网桌面连接";
                    shortcutInMenu.Save();
                }

                // The small logo is copied only when the destination is missing, so an existing
                // logo.png in the Client folder is kept.
                var logoOri = AppDomain.CurrentDomain.BaseDirectory + @"logo\小logo.png";
                var logoDes = this.zgClientFolder + @"\logo.png";
                if (IO.File.Exists(logoOri) && !IO.File.Exists(logoDes))
                {
                    IO.File.Copy(logoOri, logoDes);
                }

                #region 目录设为读取和执行权限

                // Failing to set permissions is only logged as a warning; the install still counts
                // as successful.
                try
                {
                    var folder = new IO.DirectoryInfo(this.zgClientFolder);
                    var acl = folder.GetAccessControl(AccessControlSections.All);
                    // With these inheritance flags the read-and-execute rules apply to the Client
                    // folder, its subfolders and its files, for both the Everyone and the Users
                    // groups.
                    InheritanceFlags inheritanceFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                    var everyoneAccessRule = new FileSystemAccessRule("Everyone",
                        FileSystemRights.ReadAndExecute,
                        inheritanceFlags,
                        PropagationFlags.None,
                        AccessControlType.Allow);
                    var usersAccessRule = new FileSystemAccessRule("Users",
                        FileSystemRights.ReadAndExecute,
                        inheritanceFlags,
                        PropagationFlags.None,
                        AccessControlType.Allow);

                    acl.ModifyAccessRule(AccessControlModification.Add, everyoneAccessRule, out _);
                    acl.ModifyAccessRule(AccessControlModification.Add, usersAccessRule, out _);
                    folder.SetAccessControl(acl);
                }
                catch (Exception exc)
                {
                    writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}" + "：异常警告！");
                    if (exc.Message != null) writer.WriteLine("Message: " + exc.Message);
                    if (exc.Source != null) writer.WriteLine("Source: " + exc.Source);
                    if (exc.StackTrace != null) writer.WriteLine("StackTrace: " + exc.StackTrace.Trim());
                    if (exc.TargetSite != null) writer.WriteLine("TargetSite: " + exc.TargetSite.ToString());
                    writer.WriteLine();
                }

                #endregion

                // The installed flag changes only after every copy and shortcut has succeeded; the
                // timer tick uses it to relabel the buttons.
                if (this.isLanRunning)
                {
                    this.lanInstalled = true;
                }
                else
                {
                    this.wanInstalled = true;
                }

                // Set last, because the timer tick may act on SUCCESS as soon as it is written.
                this.status = STATUS.SUCCESS;
            }
            catch (Exception exc)
            {
                // Any exception from the copies, msiexec or shortcuts lands here; files already
                // copied stay in place.
                this.status = STATUS.FAIL;
                writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}" + "：异常警告！");
                if (exc.Message != null) writer.WriteLine("Message: " + exc.Message);
                if (exc.Source != null) writer.WriteLine("Source: " + exc.Source);
                if (exc.StackTrace != null) writer.WriteLine("StackTrace: " + exc.StackTrace.Trim());
                if (exc.TargetSite != null) writer.WriteLine("TargetSite: " + exc.TargetSite.ToString());
                writer.WriteLine();
            }
            finally
            {
                // Writes the result line on either path, then closes the writer, which flushes the
                // log to disk.
                if (this.status == STATUS.SUCCESS)
                {
                    writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}" + "：" + label + "control安装成功。");
                }
                else
                {
                    writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}" + "：" + label + "control安装失败！");
                }

                writer.Close();
            }
        }

        /// <summary>
        /// Same preparation as StartInstalling, for the uninstall panel and timer: status is set to
        /// RUNNING first, and the animation and bar width are reset before the thread starts.
        /// </summary>
        private void StartUninstalling()
        {
            this.status = STATUS.RUNNING;
            this.direction = 1;
            this.currentSteps = 0;
            this.currentMargin = this.minMargin;

            this.panelAction.Visibility = Visibility.Hidden;
            this.panelDuringUninstall.Visibility = Visibility.Visible;
            this.labelDuringUninstall.Content = "正在卸载……";
            this.progressUninstall.Width = 100;
            this.progressUninstall.Visibility = Visibility.Visible;
            this.uninstallingTimer.Interval = TimeSpan.FromMilliseconds(10d);
            this.uninstallingTimer.Start();

            var thread = new Thread(this.Uninstalling)
            {
                IsBackground = true,
            };
            thread.Start();
        }

        /// <summary>
        /// Deletes the target's desktop shortcut. It then removes either the whole Start menu and
        /// Client folders or just the target's own files, depending on whether the other client is
        /// still installed. Finally it clears the per-user data folder, removes the product folder
        /// if no files remain, and uninstalls the component when no client is left.
        /// </summary>
        private void Uninstalling()
        {
            var localUserFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var currentFolder = AppDomain.CurrentDomain.BaseDirectory;
            IO.Directory.SetCurrentDirectory(currentFolder);

            var label = this.isLanRunning ? "LAN" : "WAN";
            var writer = new IO.StreamWriter("uninstall-log.txt", false);
            // Read before anything is deleted, because the marker sits in the Client folder, which
            // the branches below may remove.
            var vncInstalledByInstaller = IO.File.Exists(this.vncMarkerFullName);
            writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}" + "：正在卸载" + label + "control……\n");

            try
            {
                if (this.isLanRunning)
                {
                    if (IO.File.Exists(this.desktopFolder + @"\LANcontrol.lnk"))
                    {
                        IO.File.Delete(this.desktopFolder + @"\LANcontrol.lnk");
                    }

                    // With WAN absent, LAN is the last client, so the shortcuts folder and the
                    // whole Client folder go, including the shared DLLs and the marker. Otherwise
                    // only the LAN files are removed so WanControl keeps working.
                    if (!this.wanInstalled)
                    {
                        IO.Directory.Delete(this.startMenuFolder, true);
                        IO.Directory.Delete(this.zgClientFolder, true);
                    }
                    else
                    {
                        if (IO.File.Exists(this.startMenuFolder + @"\LANcontrol.lnk"))
                        {
                            IO.File.Delete(this.startMenuFolder + @"\LANcontrol.lnk");
                        }

                        if (IO.File.Exists(this.zgClientFolder + @"\LanControl.exe"))
                        {
                            IO.File.Delete(this.zgClientFolder + @"\LanControl.exe");
                        }

                        if (IO.File.Exists(this.zgClientFolder + @"\LanControl.exe.config"))
                        {
                            IO.File.Delete(this.zgClientFolder + @"\LanControl.exe.config");
                        }
                    }

                    // Per-user data folder under LocalApplicationData. Any failure, including the
                    // folder not existing, is ignored and does not fail the uninstall.
                    try
                    {
                        IO.Directory.Delete(localUserFolder + @"\LanControl", true);
                    }
                    catch
                    {
                        // ignored
                    }

                    this.lanInstalled = false;
                }
                else
                {
                    if (IO.File.Exists(this.desktopFolder + @"\WANcontrol.lnk"))
                    {
                        IO.File.Delete(this.desktopFolder + @"\WANcontrol.lnk");
                    }

                    // Mirror of the LAN branch: when LanControl is not installed, WAN is the last
                    // client and the shared folders are removed whole.
                    if (!this.lanInstalled)
                    {
                        IO.Directory.Delete(this.startMenuFolder, true);
                        IO.Directory.Delete(this.zgClientFolder, true);
                    }
                    else
                    {
                        if (IO.File.Exists(this.startMenuFolder + @"\WANcontrol.lnk"))
                        {
                            IO.File.Delete(this.startMenuFolder + @"\WANcontrol.lnk");
                        }

                        if (IO.File.Exists(this.zgClientFolder + @"\WanControl.exe"))
                        {
                            IO.File.Delete(this.zgClientFolder + @"\WanControl.exe");
                        }

                        if (IO.File.Exists(this.zgClientFolder + @"\WanControl.exe.config"))
                        {
                            IO.File.Delete(this.zgClientFolder + @"\WanControl.exe.config");
                        }
                    }

                    try
                    {
                        IO.Directory.Delete(localUserFolder + @"\WanControl", true);
                    }
                    catch
                    {
                        // ignored
                    }

                    this.wanInstalled = false;
                }

                // Counts files in every subfolder; the product folder is removed only when none
                // remain, which also cleans up empty leftover folders.
                if (IO.Directory.GetFiles(this.zgFolder, "*", IO.SearchOption.AllDirectories).Length == 0)
                {
                    IO.Directory.Delete(this.zgFolder, true);
                }
                
                // Both flags are false here only after the last client has gone. The package is
                // removed only if the marker, read earlier, showed that this installer added it.
                if (!this.lanInstalled && !this.wanInstalled && vncInstalledByInstaller)
                {
                    // The current directory is switched so msiexec finds the same package file; /x
                    // removes it and /qn runs it with no UI.
                    IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory + "Components");
                    var proc = Process.Start(new ProcessStartInfo("msiexec.exe", "/x Component.src /qn")
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                    proc.WaitForExit();
                    proc.Close();
                    proc.Dispose();
                    this.vncInstalled = false;
                }

                // Reached only if every deletion above succeeded. The installed flags were already
                // cleared in the branch, so the tick shows the new labels.
                this.status = STATUS.SUCCESS;
            }
            catch (Exception exc)
            {
                this.status = STATUS.FAIL;
                writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}" + "：异常警告！");
                if (exc.Message != null) writer.WriteLine("Message: " + exc.Message);
                if (exc.Source != null) writer.WriteLine("Source: " + exc.Source);
                if (exc.StackTrace != null) writer.WriteLine("StackTrace: " + exc.StackTrace.Trim());
                if (exc.TargetSite != null) writer.WriteLine("TargetSite: " + exc.TargetSite.ToString());
                writer.WriteLine();
            }
            finally
            {
                if (this.status == STATUS.SUCCESS)
                {
                    writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}" + "：" + label + "control卸载成功。");
                }
                else
                {
                    writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}" + "：" + label + "control卸载失败！");
                }

                writer.Close();
            }
        }

        #endregion
    }
}
