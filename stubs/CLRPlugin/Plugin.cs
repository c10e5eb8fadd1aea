// Stand-in for CLRPlugin.dll, which on Windows starts the game client as the desktop user from the
// elevated launcher. This one starts the program named at the head of the command line with the
// rest as its arguments, and returns whether it started.
using System.Diagnostics;

namespace CLRPlugin
{
    public static class Plugin
    {
        public static bool RunAsDesktopUser(string commandLine)
        {
            int split = commandLine.IndexOf(' ');
            if (split < 0)
            {
                split = commandLine.Length;
            }

            ProcessStartInfo psi = new ProcessStartInfo(commandLine.Substring(0, split), commandLine.Substring(split).Trim());
            psi.UseShellExecute = false;
            try
            {
                Process.Start(psi).Dispose();
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }
    }
}
