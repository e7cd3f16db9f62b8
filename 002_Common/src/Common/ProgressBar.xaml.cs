/*
 * Busy indicator whose three dots light up one after another. A threading timer ticks every 500 ms
 * while the control is visible, and each tick advances a counter on the UI thread that tags dot 1,
 * 2 and 3, then clears all three on the fourth tick, so one cycle lasts 2 seconds. Visibility
 * changes restart or stop the timer and reset the dots.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Common
{
    public partial class ProgressBar : UserControl
    {
        Timer timer;//定时器，控制三个圆点依次高亮
        int timerCount = 0;
        public ProgressBar()
        {
            InitializeComponent();
            // Created with an infinite due time, so it does not fire until the control first
            // becomes visible.
            timer = new Timer(Highlight, null, System.Threading.Timeout.Infinite, 500);
            IsVisibleChanged += ProgressBar_IsVisibleChanged;
        }
        private void ProgressBar_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)//显示进度条控件
            {
                timerCount = 0;
                borderCircle1.ClearValue(TagProperty);
                borderCircle2.ClearValue(TagProperty);
                borderCircle3.ClearValue(TagProperty);
                // Due time 0 lights the first dot immediately instead of waiting half a second.
                timer.Change(0, 500);
            }
            else timer.Change(System.Threading.Timeout.Infinite, 500);
        }
        private void Highlight(object sender)
        {
            // Timer callbacks run on thread-pool threads, so the counter and the Tag changes are
            // marshalled to the Dispatcher and timerCount is only touched on the UI thread.
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                timerCount++;
                if (timerCount == 1)
                {
                    borderCircle1.Tag = "Highlight";
                }
                else if (timerCount == 2)
                {
                    borderCircle2.Tag = "Highlight";
                }
                else if (timerCount == 3)
                {
                    borderCircle3.Tag = "Highlight";
                }
                else//第四次
                {
                    timerCount = 0;
                    //取消高亮状态
                    borderCircle1.ClearValue(TagProperty);
                    borderCircle2.ClearValue(TagProperty);
                    borderCircle3.ClearValue(TagProperty);
                }
            }));
        }
    }
}
