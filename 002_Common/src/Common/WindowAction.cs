/*
 * Gives a borderless TransferWindow its own chrome: title-bar dragging, minimise, close, an
 * emulated maximise/restore, and resizing from eight border elements, all wired in the
 * constructor. Maximising does not use WPF's Maximized state. It resizes the window to the work
 * area of the screen under the cursor and keeps the previous bounds in the lastWin fields, which
 * restore and drag-out-of-maximised both reuse. isNormalWindow is the shared flag: border cursors
 * and resizing act only while it is true. Resizing sends a system size command to the native
 * handle, so SetHwndSource must run before any border is pressed.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Common.Properties;
using Screen = System.Windows.Forms.Screen;

namespace Common
{
    internal class WindowAction
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool GetCursorPos(out POINT position);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        readonly TransferWindow transferWindow;
        /// <summary>
        /// Stays null until SetHwndSource is called, and ResizeWindow dereferences it.
        /// </summary>
        HwndSource hwndSource;
        /// <summary>
        /// True when restored, false after the emulated maximise. This flag is separate from the
        /// WPF WindowState used for minimising.
        /// </summary>
        private bool isNormalWindow = true;
        double lastWinLeft;
        double lastWinTop;
        double lastWinWidth;
        double lastWinHeight;
        /// <summary>
        /// Set by a title double-click so that mouse moves while the button is still held neither
        /// start a drag nor undo the maximise just applied.
        /// </summary>
        bool doubleClickedTitle;

        public WindowAction(TransferWindow window)
        {
            transferWindow = window;
            window.panelTitle.MouseMove += PanelTitle_MouseMove;
            window.panelTitle.MouseLeftButtonDown += PanelTitle_MouseLeftButtonDown;
            window.buttonMin.Click += ButtonMin_Click;
            window.buttonMax.Click += ButtonMax_Click;
            window.buttonClose.Click += ButtonClose_Click;
            window.borderLeft.MouseMove += BorderLeft_MouseMove;
            window.borderLeft.MouseLeftButtonDown += BorderLeft_MouseLeftButtonDown;
            window.borderLeft.MouseLeave += Borders_MouseLeave;
            window.borderRight.MouseMove += BorderRight_MouseMove;
            window.borderRight.MouseLeftButtonDown += BorderRight_MouseLeftButtonDown;
            window.borderRight.MouseLeave += Borders_MouseLeave;
            window.borderTop.MouseMove += BorderTop_MouseMove;
            window.borderTop.MouseLeftButtonDown += BorderTop_MouseLeftButtonDown;
            window.borderTop.MouseLeave += Borders_MouseLeave;
            window.borderBottom.MouseMove += BorderBottom_MouseMove;
            window.borderBottom.MouseLeftButtonDown += BorderBottom_MouseLeftButtonDown;
            window.borderBottom.MouseLeave += Borders_MouseLeave;
            window.borderTopLeft.MouseMove += BorderTopLeft_MouseMove;
            window.borderTopLeft.MouseLeftButtonDown += BorderTopLeft_MouseLeftButtonDown;
            window.borderTopLeft.MouseLeave += Borders_MouseLeave;
            window.borderBottomRight.MouseMove += BorderBottomRight_MouseMove;
            window.borderBottomRight.MouseLeftButtonDown += BorderBottomRight_MouseLeftButtonDown;
            window.borderBottomRight.MouseLeave += Borders_MouseLeave;
            window.borderTopRight.MouseMove += BorderTopRight_MouseMove;
            window.borderTopRight.MouseLeftButtonDown += BorderTopRight_MouseLeftButtonDown;
            window.borderTopRight.MouseLeave += Borders_MouseLeave;
            window.borderBottomLeft.MouseMove += BorderBottomLeft_MouseMove;
            window.borderBottomLeft.MouseLeftButtonDown += BorderBottomLeft_MouseLeftButtonDown;
            window.borderBottomLeft.MouseLeave += Borders_MouseLeave;
        }

        public void SetHwndSource(HwndSource hwndSource)
        {
            this.hwndSource = hwndSource;
            transferWindow.Focus();
        }

        /// <summary>
        /// Dragging from the maximised state first restores the saved size. It shifts Left so the
        /// cursor stays at the same relative x within the title. For example, at width 1920 with
        /// the cursor at 960 and a saved width of 800, winRatio is 400 and Left grows by 560, so
        /// the cursor ends at the middle of the 800-wide window.
        /// </summary>
        private void PanelTitle_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && !doubleClickedTitle)
            {
                e.Handled = true;
                try
                {
                    if (!isNormalWindow)
                    {
                        var mouseX = Mouse.GetPosition(e.Source as FrameworkElement).X;
                        var winRatio = mouseX * lastWinWidth / transferWindow.Width;

                        lastWinLeft = transferWindow.Left + mouseX - winRatio;
                        lastWinTop = transferWindow.Top;
                        transferWindow.Left = lastWinLeft;
                        transferWindow.Top = lastWinTop;
                        transferWindow.Width = lastWinWidth;
                        transferWindow.Height = lastWinHeight;
                        transferWindow.buttonMax.Tag = "Normal";
                        isNormalWindow = true;
                    }
                    // DragMove throws when the left button is no longer down, and the empty catch
                    // absorbs that.
                    transferWindow.DragMove();
                }
                catch { }
            }
        }

        private void PanelTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            doubleClickedTitle = false;
            if (e.ClickCount == 2)
            {
                doubleClickedTitle = true;
                // A double-click toggles the state exactly as the maximise button does, which
                // reuses the same bounds bookkeeping.
                ButtonMax_Click(transferWindow.buttonMax, new RoutedEventArgs());
            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            transferWindow.Close();
        }

        private void ButtonMin_Click(object sender, RoutedEventArgs e)
        {
            // Minimising uses the real WPF state, so isNormalWindow and the saved bounds are left
            // as they are.
            transferWindow.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Toggles between the saved normal bounds and a work-area fill. The bounds are saved
        /// before they are overwritten, so a later restore can return to them.
        /// </summary>
        private void ButtonMax_Click(object sender, RoutedEventArgs e)
        {
            if (isNormalWindow)
            {
                transferWindow.buttonMax.Tag = "Max";

                lastWinLeft = transferWindow.Left;
                lastWinTop = transferWindow.Top;
                lastWinWidth = transferWindow.Width;
                lastWinHeight = transferWindow.Height;

                // With one screen, the primary work area (excluding the taskbar) already comes in
                // WPF units and is used directly.
                if (Screen.AllScreens.Length < 2)
                {
                    transferWindow.Left = System.Windows.SystemParameters.WorkArea.Left;
                    transferWindow.Top = System.Windows.SystemParameters.WorkArea.Top;
                    transferWindow.Width = System.Windows.SystemParameters.WorkArea.Width;
                    transferWindow.Height = System.Windows.SystemParameters.WorkArea.Height;
                }
                else
                {
                    // With several screens, the screen whose working area contains the cursor is
                    // chosen. Its device-pixel rectangle is mapped through PointFromScreen, and
                    // the window's own mapped origin is subtracted to cancel the window offset,
                    // leaving DPI-scaled coordinates. At 150% scaling, a working-area X of 1920
                    // becomes 1280.
                    GetCursorPos(out POINT point);
                    var x = point.X;
                    var y = point.Y;

                    foreach (var screen in Screen.AllScreens)
                    {
                        if (screen.WorkingArea.Contains(x, y))
                        {
                            Point leftTop = transferWindow.PointFromScreen(new Point(0, 0));
                            var workAreaLeftTop = new Point(screen.WorkingArea.X, screen.WorkingArea.Y);
                            workAreaLeftTop = transferWindow.PointFromScreen(workAreaLeftTop);
                            workAreaLeftTop.Offset(-leftTop.X, -leftTop.Y);

                            // Width and height are scaled as if they were a point, so the same DPI
                            // factor applies to the size.
                            var workAreaRightBottom = new Point(screen.WorkingArea.Width, screen.WorkingArea.Height);
                            workAreaRightBottom = transferWindow.PointFromScreen(workAreaRightBottom);
                            workAreaRightBottom.Offset(-leftTop.X, -leftTop.Y);

                            transferWindow.Left = workAreaLeftTop.X;
                            transferWindow.Top = workAreaLeftTop.Y;
                            transferWindow.Width = workAreaRightBottom.X;
                            transferWindow.Height = workAreaRightBottom.Y;
                            break;
                        }
                    }
                }
                isNormalWindow = false;
            }
            else
            {
                transferWindow.buttonMax.Tag = "Normal";
                isNormalWindow = true;

                transferWindow.Left = lastWinLeft;
                transferWindow.Top = lastWinTop;
                transferWindow.Width = lastWinWidth;
                transferWindow.Height = lastWinHeight;
            }

            // Mirrors the new state into the window's IsMaximized property, then writes the
            // current user settings.
            transferWindow.IsMaximized = !isNormalWindow;
            Settings.Default.Save();
        }

        /// <summary>
        /// Resize cursors appear only while restored, so a maximised window shows none. Marking the
        /// event handled stops it bubbling to the window.
        /// </summary>
        private void BorderLeft_MouseMove(object sender, MouseEventArgs e)
        {
            if (isNormalWindow)
            {
                transferWindow.Cursor = Cursors.SizeWE;
                e.Handled = true;
            }
        }

        void BorderLeft_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.Left);
            e.Handled = true;
        }

        private void BorderRight_MouseMove(object sender, MouseEventArgs e)
        {
            if (isNormalWindow)
            {
                transferWindow.Cursor = Cursors.SizeWE;
                e.Handled = true;
            }
        }

        void BorderRight_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.Right);
            e.Handled = true;
        }

        private void BorderTop_MouseMove(object sender, MouseEventArgs e)
        {
            if (isNormalWindow)
            {
                transferWindow.Cursor = Cursors.SizeNS;
                e.Handled = true;
            }
        }

        void BorderTop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.Top);
            e.Handled = true;
        }

        private void BorderBottom_MouseMove(object sender, MouseEventArgs e)
        {
            if (isNormalWindow)
            {
                transferWindow.Cursor = Cursors.SizeNS;
                e.Handled = true;
            }
        }

        void BorderBottom_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.Bottom);
            e.Handled = true;
        }

        private void BorderTopLeft_MouseMove(object sender, MouseEventArgs e)
        {
            if (isNormalWindow)
            {
                transferWindow.Cursor = Cursors.SizeNWSE;
                e.Handled = true;
            }
        }

        private void BorderTopLeft_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.TopLeft);
            e.Handled = true;
        }

        private void BorderBottomRight_MouseMove(object sender, MouseEventArgs e)
        {
            if (isNormalWindow)
            {
                transferWindow.Cursor = Cursors.SizeNWSE;
                e.Handled = true;
            }
        }

        private void BorderBottomRight_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.BottomRight);
            e.Handled = true;
        }

        private void BorderTopRight_MouseMove(object sender, MouseEventArgs e)
        {
            if (isNormalWindow)
            {
                transferWindow.Cursor = Cursors.SizeNESW;
                e.Handled = true;
            }
        }

        private void BorderTopRight_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.TopRight);
            e.Handled = true;
        }

        private void BorderBottomLeft_MouseMove(object sender, MouseEventArgs e)
        {
            if (isNormalWindow)
            {
                transferWindow.Cursor = Cursors.SizeNESW;
                e.Handled = true;
            }
        }

        private void BorderBottomLeft_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.BottomLeft);
            e.Handled = true;
        }

        /// <summary>
        /// The cursor resets only when the button is released, so a resize drag that leaves the
        /// border keeps its sizing cursor.
        /// </summary>
        private void Borders_MouseLeave(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Released)
            {
                transferWindow.Cursor = Cursors.Arrow;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Each value is added to SC_SIZE, and the low bits select the edge or corner of the system
        /// sizing loop. This numbering must not be reordered.
        /// </summary>
        private enum ResizeDirection
        {
            Left = 1,
            Right = 2,
            Top = 3,
            TopLeft = 4,
            TopRight = 5,
            Bottom = 6,
            BottomLeft = 7,
            BottomRight = 8,
        }

        /// <summary>
        /// BottomRight, for example, sends 0xF008 and starts the system's modal sizing from that
        /// corner. Presses are ignored while maximised, so the work-area fill cannot be resized
        /// away.
        /// </summary>
        private void ResizeWindow(ResizeDirection direction)
        {
            if (isNormalWindow)
            {
                const uint WM_SYSCOMMAND = 0x0112;
                const int SC_SIZE = 0xF000;
                SendMessage(hwndSource.Handle, WM_SYSCOMMAND, (IntPtr)(SC_SIZE + (int)direction), IntPtr.Zero);
            }
        }

        /// <summary>
        /// Matches the Win32 POINT layout filled by GetCursorPos, in screen pixels.
        /// </summary>
        private struct POINT
        {
            public int X;
            public int Y;
        }
    }
}
