/*
 * Tests that Log.Write and Log.WriteError append to Transfer-Log.txt in the application base
 * folder, and that a write on a day other than the saved LastLogDay first moves the existing log
 * to a file named for that old day. Each test sets and saves LastLogDay before writing, so the
 * outcome depends on that persisted setting; the "Settings" collection keeps these tests from
 * running alongside others that change Settings.Default.
 */
using System;
using System.IO;
using Common.Properties;
using Xunit;

namespace Common.Tests
{
    [Collection("Settings")]
    public class LogTests
    {
        // The same paths as Log's: on Windows BaseDirectory ends with a separator, under Mono's test host it may not.
        private static readonly string folder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string logFile = folder + "Transfer-Log.txt";

        private static void SetLastLogDay(int day)
        {
            // LastLogDay is a short, hence the cast; Save persists it so the value set here holds
            // when Log runs.
            Settings.Default.LastLogDay = (short)day;
            Settings.Default.Save();
        }

        [Fact]
        public void WriteAndWriteError_AppendToTheLog()
        {
            SetLastLogDay(DateTime.Now.Day);
            File.WriteAllText(logFile, "earlier line\n");

            Log.Write("连接设备时出错!");
            Log.WriteError(new InvalidOperationException("boom"));

            var text = File.ReadAllText(logFile);
            // The earlier line stays at the front, showing the log is appended to rather than
            // rewritten.
            Assert.StartsWith("earlier line", text);
            Assert.Contains("：连接设备时出错!", text);
            Assert.Contains("：异常警告！", text);
            Assert.Contains("Message: boom", text);
        }

        [Fact]
        public void Write_OnAnotherDay_MovesTheOldLogAsideFirst()
        {
            var today = DateTime.Now.Day;
            // Picks a day that can never equal today: on the 1st it uses 2, otherwise 1, so on the
            // 15th the old log is expected at Lan-Log-1.txt.
            var lastDay = today == 1 ? 2 : 1;
            var oldLog = folder + "Lan-Log-" + lastDay + ".txt";
            SetLastLogDay(lastDay);
            File.WriteAllText(logFile, "yesterday's line\n");

            Log.Write("today's line");

            Assert.Equal("yesterday's line\n", File.ReadAllText(oldLog));
            var text = File.ReadAllText(logFile);
            Assert.Contains("today's line", text);
            Assert.DoesNotContain("yesterday's line", text);
            // After the move, the saved day is expected to be updated to today.
            Assert.Equal(today, Settings.Default.LastLogDay);
        }
    }
}
