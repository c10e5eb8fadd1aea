// Stand-in for CLRPlugin.dll, which on Windows starts the game client as the desktop user from the
// elevated launcher. This one reads the command line as Windows' CreateProcess does when given no
// program name: the program is the shortest head, cut before a space, that names an existing file
// (else the whole line), the rest its arguments. It returns whether the program started.
using System.Diagnostics;
using System.IO;

namespace CLRPlugin
{
    public static class Plugin
    {
        public static bool RunAsDesktopUser(string commandLine)
        {
            int split = commandLine.IndexOf(' ');
            while (split >= 0 && !File.Exists(commandLine.Substring(0, split)))
            {
                split = commandLine.IndexOf(' ', split + 1);
            }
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
