// Stand-in for the product's LAN and WAN clients, which ClientInstaller lays into Components\
// as LanControl.exe and WanControl.exe: it stays open, under its own process name, until closed.
using System.Diagnostics;
using System.Windows.Forms;

namespace ClientControl
{
    static class Program
    {
        static void Main()
        {
            MessageBox.Show(Process.GetCurrentProcess().ProcessName + " (stand-in)");
        }
    }
}
