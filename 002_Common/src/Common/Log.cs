using System;
using System.IO;
using System.Text;

namespace Common
{
    class Log //写日志
    {
        private static readonly string logFile = AppDomain.CurrentDomain.BaseDirectory + "Transfer-Log.txt";
        private static void Init()
        {
            short today = (short)DateTime.Now.Day;
            short logDay = Properties.Settings.Default.LastLogDay;
            if (logDay == 0)//初始化
            {
                logDay = today;
                Properties.Settings.Default.LastLogDay = logDay;
                Properties.Settings.Default.Save();
            }
            if (logDay != today || File.Exists(logFile) && File.GetLastWriteTime(logFile).Date < DateTime.Today)//上次日志写于此前某月的同一日
            {
                //记录今天的日期
                Properties.Settings.Default.LastLogDay = today;
                Properties.Settings.Default.Save();

                //对上次记录的日志重命名
                string newName = AppDomain.CurrentDomain.BaseDirectory + "Lan-Log-" + logDay.ToString() + ".txt";
                if (File.Exists(logFile))
                {
                    try
                    {
                        if (File.Exists(newName)) File.Delete(newName);
                        File.Move(logFile, newName);
                    }
                    catch { }
                }
            }
        }
        public static void Write(string message)//输出提示等，无异常，直接写入
        {
#if DEBUG
            return;
#endif
            try
            {
                Init();
                string msg = string.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now) + "：" + message;
                StreamWriter sw = new StreamWriter(logFile, true);
                sw.WriteLine(msg + "\n");
                sw.Close();
            }
            catch { }

        }
        public static void WriteError(Exception ex)//输出异常
        {
#if DEBUG
            return;
#endif
            try
            {
                Init();
                StringBuilder message = new StringBuilder();
                message.AppendLine(string.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now) + "：异常警告！");
                if (ex.Message != null)
                {
                    message.AppendLine("Message: " + ex.Message);
                }
                if (ex.Source != null)
                {
                    message.AppendLine("Source: " + ex.Source);
                }
                if (ex.StackTrace != null)
                {
                    message.AppendLine("StackTrace: " + ex.StackTrace.Trim());
                }
                if (ex.TargetSite != null)
                {
                    message.AppendLine("TargetSite: " + ex.TargetSite.ToString());
                }

                StreamWriter swerr = new StreamWriter(logFile, true);
                swerr.WriteLine(message);
                swerr.WriteLine();
                swerr.Close();
            }
            catch { }
        }
    }
}
