/*
 * Launches a game client from a custom URL-protocol link, installing and registering itself first
 * when needed. Main loads the protocol name through Configure from a local "scm" file or an
 * embedded resource. It reads any existing registration from the classes-root registry and parses
 * the command line into a CommandParam. Depending on those, it uninstalls, opens the portal page,
 * runs the installer form, or checks launcher and client versions over HTTP before starting the
 * client with the login token. Registry writes need elevation, so the code restarts the same
 * executable with the "runas" verb, and the install and update paths add "-pid" so the elevated
 * copy waits for this one to exit.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;

namespace CVLauncher
{
    /// <summary>
    /// Holds the parsed schema and the registration state, and performs elevation, protocol
    /// registration and removal. The constructor publishes the object through the static Instance
    /// before loading the schema.
    /// </summary>
    public class Configure
    {
        /// <summary>
        /// Set by the constructor and cleared by the finalizer; ParseCommandLine and LauchClient
        /// read through it, so a Configure must be constructed before either runs.
        /// </summary>
        public static Configure Instance { get; private set; }
        public SchemaNode Nodes { get; private set; }
        /// <summary>
        /// Starts as None; ReadRegist sets it to Unregist or Registed, and Regist and Unregist call
        /// ReadRegist only while it is still None.
        /// </summary>
        ERegistStat regStat;

        public enum ERegistStat
        {
            None,
            Unregist,
            Registed
        }

        /// <summary>
        /// Runas means an elevated copy was started and this instance should stop; RunasCanceled
        /// means the elevation prompt was declined.
        /// </summary>
        public enum EResist
        {
            Runas,          //管理者権限で起動する
            RunasCanceled,  //起動がキャンセルされた場合
            Registed,
            Unregisted
        }
        
        /// <summary>
        /// Executable path taken from the registered open command, with quotes and the trailing
        /// argument removed; Main treats null or empty as not installed.
        /// </summary>
        public string RegistLaunchPath { get; private set; }
        /// <summary>
        /// ReadRegist leaves it ending in a backslash, which Regist(true) relies on when it appends
        /// the file name directly.
        /// </summary>
        public string ClientInstallFolder { get; set; }

        public Configure()
        {
            Instance = this;
            // Load must come before any registry access because every key path is built from
            // Nodes.Name.
            Load();
        }

        ~Configure()
        {
            Instance = null;
        }

        /// <summary>
        /// 登録
        /// </summary>
        public EResist Regist()
        {
            // Registration is read lazily; when it is already registered nothing is written and
            // Registed is returned.
            if (regStat == ERegistStat.None)
            {
                ReadRegist();
            }

            if (regStat != ERegistStat.Registed)
            {
                // Writes under ClassesRoot and LocalMachine need administrator rights, so an
                // unelevated caller restarts this executable with "-reg" plus its own arguments
                // and returns at once.
                if (!IsAdministrator())
                {
                    //管理者として起動
                    if (Configure.Runasadmin("-reg"))
                    {
                        //認証OK
                        return EResist.Runas;
                    }
                    else
                    {
                        return EResist.RunasCanceled;
                    }
                }
                // Reached only when elevated and not yet registered, so the entries are written in
                // this process.
                Regist(false);
            }

            return EResist.Registed;
        }

        public EResist Unregist()
        {
            if (regStat == ERegistStat.None)
            {
                ReadRegist();
            }

            // Only a registered install is removed; otherwise this returns Unregisted without
            // touching anything. The elevated copy receives "-unreg -pid N" so it waits for this
            // process to exit before its folder is deleted.
            if (regStat == ERegistStat.Registed)
            {
                if (!IsAdministrator())
                {
                    //管理者として起動
                    if (Configure.Runasadmin(string.Format("-unreg {0}", GetProcessArg())))
                    {
                        //認証OK
                        return EResist.Runas;
                    }
                    else
                    {
                        return EResist.RunasCanceled;
                    }
                }
                Regist(true);
            }
            return EResist.Unregisted;
        }

        public static string GetProcessArg()
        {
            // For process id 4312 this yields "-pid 4312", which ParseCommandLine turns into
            // isReboot with pid 4312.
            using (Process p = System.Diagnostics.Process.GetCurrentProcess())
            {
                return string.Format("-pid {0}", p.Id);
            }
        }

        /// <summary>
        /// Copies the running executable into ClientInstallFolder, overwriting any existing copy,
        /// then writes the protocol and uninstall entries that point at that copy.
        /// ClientInstallFolder must already hold the target folder, and the caller must be
        /// elevated.
        /// </summary>
        public void InstallLuncher()
        {
            string myFile = System.Windows.Forms.Application.ExecutablePath;
            string name = Path.GetFileName(myFile);
            string newPath = string.Format("{0}/{1}", ClientInstallFolder, name);
            File.Copy(myFile, newPath, true);
            Regist(false);
        }


        /// <summary>
        /// 昇格起動
        /// </summary>
        /// <param name="args"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static bool Runasadmin(string args, string target=null)
        {
            // The "runas" verb only works with UseShellExecute. All arguments of the current
            // process are appended after args, so args "-pid 10" with current arguments "-update"
            // gives "-pid 10 -update".
            ProcessStartInfo psi = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = target ?? System.Windows.Forms.Application.ExecutablePath,
                Verb = "runas",
                Arguments = args + Program.Params()
            };
            // A declined elevation prompt surfaces as Win32Exception and maps to false; true only
            // means the process was started.
            try
            {
                Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception) //認証キャンセルされたとき
            {
                return false;
            }
            return true;
        }

        public static bool IsAdministrator()
        {
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            // Under UAC an administrator running unelevated is filtered out of this role, so the
            // result is true only for an elevated token.
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        void Load()
        {
            // The "scm" file is resolved against the current directory, which Main sets to the
            // executable's folder, and is read as UTF-8 without BOM; without it the embedded
            // resource text is parsed instead.
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(SchemaNode));
            if (File.Exists(Program.SCM_FILE))
            {
                using (StreamReader sr = new StreamReader(Program.SCM_FILE, new System.Text.UTF8Encoding(false)))
                {
                    Nodes = serializer.Deserialize(sr) as SchemaNode;
                }
            }
            else
            {
                using (MemoryStream ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Properties.Resources.scm)))
                {
                    Nodes = serializer.Deserialize(ms) as SchemaNode;
                }
            }
        }

        void Save()
        {
            // Writes a new node with a fixed name, replacing the whole file in the same UTF-8
            // format Load reads.
            SchemaNode nodes = new SchemaNode();
            nodes.Name = "caravanstories";

            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(SchemaNode));
            using (StreamWriter sw = new StreamWriter(Program.SCM_FILE, false, new System.Text.UTF8Encoding(false)))
            {
                serializer.Serialize(sw, nodes);
            }
        }

        /// <summary>
        /// Parses the default value of "&lt;Name&gt;\shell\open\command" written by Regist(false).
        /// A value such as "C:\App/L.exe" "%1" loses its quotes to give C:\App/L.exe %1, is cut at
        /// the last space to C:\App/L.exe, and is normalised to C:\App\L.exe with folder C:\App\.
        /// </summary>
        public bool ReadRegist()
        {
            RegistryKey rc = Registry.ClassesRoot;
            RegistryKey rk = rc.OpenSubKey(string.Format("{0}\\shell\\open\\command", Nodes.Name), false);
            if (rk == null)
            {
                regStat = ERegistStat.Unregist;
                return false;
            }
            string launchPath = rk.GetValue(null,null) as string;
            rk.Close();

            if (launchPath == null)
            {
                regStat = ERegistStat.Unregist;
                return false;
            }

            launchPath = launchPath.Replace("\"", "");//ダブルコートだけの場合があって異常動作するよ～
            // Assumes the command ends with one argument; with no space, or a space only at index
            // 0, the whole string is kept.
            int pos = launchPath.LastIndexOf(" ");
            if (pos > 0)
            {
                launchPath = launchPath.Substring(0, pos);
            }

            RegistLaunchPath = Path.GetFullPath(launchPath);
            ClientInstallFolder = Path.GetDirectoryName(RegistLaunchPath) + "\\";
            regStat = ERegistStat.Registed;

            return true;
        }

        void DelFolder()
        {
            string tempfile = string.Format("{0}/uninstall.bat", ClientInstallFolder);
            // The batch file sits inside the folder it removes, waits two seconds so the launcher
            // has time to exit, and then deletes the folder with everything in it. It runs hidden
            // and elevated after this method returns.
            string batContent = string.Format("@timeout /t 2\r\n@rmdir /s /q \"{0}\"", ClientInstallFolder);
            File.WriteAllText(tempfile, batContent);
            ProcessStartInfo psi = new ProcessStartInfo
            {
                UseShellExecute = true,
                Verb = "runas",
                FileName = tempfile,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(psi);
        }

        /// <summary>
        /// With isRemove it deletes the protocol key, the uninstall entry and the install folder;
        /// otherwise it creates the protocol key and the uninstall entry. Both branches write HKCR
        /// and HKLM, so the caller must be elevated.
        /// </summary>
        void Regist(bool isRemove)
        {
            if (isRemove)
            {
                //レジストリを書き換えるアプリが既存のとは違っていたら削除しない
                //恐らく最新版のはずなので
                if (Path.GetFullPath(ClientInstallFolder + Path.GetFileName(System.Windows.Forms.Application.ExecutablePath)) != Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath))
                {
                    return;
                }

                // アンインストーラとして起動した場合はレジストリを削除する。
                RegistryKey rcs = Registry.ClassesRoot;
                // The single-argument DeleteSubKeyTree throws when the key is absent, and that
                // exception ends the remaining removal steps.
                rcs.DeleteSubKeyTree(Nodes.Name);

                //アンインストラ登録消す
                RegistryKey hklm = Registry.LocalMachine;
                hklm.DeleteSubKeyTree(string.Format("{0}{1}", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", Nodes.Name));

                //フォルダ削除
                DelFolder();
            }
            else
            {
                //URLプロトコル登録
                RegistryKey protcol = Registry.ClassesRoot.CreateSubKey(Nodes.Name);
                // The default value together with the empty "URL Protocol" value registers the key
                // as a URL scheme, so links of the form "<Name>:..." run the open command below.
                protcol.SetValue(null, string.Format("URL:{0} Protocol",Nodes.Name));
                protcol.SetValue("URL Protocol", "");

                protcol.CreateSubKey("DefaultIcon").Close();

                RegistryKey shellReg = protcol.CreateSubKey("shell");
                RegistryKey openReg = shellReg.CreateSubKey("open");
                RegistryKey cmdReg = openReg.CreateSubKey("command");

                // Produces "<folder>/<exe>" "%1", where %1 receives the whole link. ReadRegist
                // later strips this back to the executable path, and ParseCommandLine takes the
                // token after "<Name>:".
                string command = string.Format("\"{0}/{1}\" \"%1\"", ClientInstallFolder, Path.GetFileName(System.Windows.Forms.Application.ExecutablePath));
                cmdReg.SetValue(null, command);

                cmdReg.Close();
                openReg.Close();
                shellReg.Close();
                protcol.Close();

                //アンインストラ登録
                RegistryKey hklm = Registry.LocalMachine;
                RegistryKey keyreg = hklm.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Nodes.Name);
                // The uninstall entry runs the installed copy with "-unreg", which leads Main to
                // Configure.Unregist.
                string uninstallCmd = string.Format("\"{0}/{1}\" -unreg", ClientInstallFolder, Path.GetFileName(System.Windows.Forms.Application.ExecutablePath));
                keyreg.SetValue("DisplayName", CustomString.UninstallName);
                keyreg.SetValue("UninstallString", uninstallCmd);
                keyreg.Close();
            }
        }
    }

    /// <summary>
    /// XML-serialized by Load and Save. Name is both the URL scheme and the registry key name, and
    /// ParseCommandLine compares it case-insensitively.
    /// </summary>
    [Serializable]
    public class SchemaNode
    {
        public string Name;
    }

    /// <summary>
    /// Runs one asynchronous WebClient download into a temporary file at a time; Dispose cancels it
    /// and deletes the partial file.
    /// </summary>
    public class Download : IDisposable
    {
        /// <summary>
        /// A single instance per Start is passed to every callback and changed in place. isAbort
        /// and isComp are set only in the final callback, and at most one of them is true.
        /// </summary>
        public class ProgressArg
        {
            public bool isAbort;
            public bool isComp;
            public long current;
            public long end;
        }

        System.Net.WebClient wc;
        public string downloadFile { get; private set; }

        /// <summary>
        /// Returns the temporary path immediately while the download continues; calling it again
        /// disposes the previous client first. The outcome arrives through progress with isComp or
        /// isAbort.
        /// </summary>
        public string Start(string url, Action<Download, ProgressArg> progress)
        {
            ProgressArg args = new ProgressArg();

            if (wc != null)
            {
                wc.Dispose();
            }

            wc = new System.Net.WebClient();
            wc.DownloadProgressChanged += delegate(object s, System.Net.DownloadProgressChangedEventArgs a)
            {
                args.current = a.BytesReceived;
                // TotalBytesToReceive is -1 when the server sends no length, so end can be -1
                // during progress.
                args.end = a.TotalBytesToReceive;
                progress(this, args);
            };

            wc.DownloadFileCompleted += delegate(object s, System.ComponentModel.AsyncCompletedEventArgs a)
            {
                if (a.Error != null)
                {
                    args.isAbort = true;//エラー
                }
                else if (a.Cancelled)
                {
                    args.isAbort = true;//キャンセル
                }
                else
                {
                    args.isComp = true;//正常終了
                }

                // The client is released before the final callback, so a callback that calls
                // Dispose finds wc null and leaves the finished file in place. current is set to
                // end so the last report shows the full size.
                wc?.Dispose();
                wc = null;
                args.current = args.end;
                progress(this, args);
            };

            // GetTempFileName creates an empty file that the download then overwrites.
            downloadFile = Path.GetTempFileName();
            wc.DownloadFileAsync(new Uri(url), downloadFile);

            return downloadFile;
        }

        /// <summary>
        /// Any exception while fetching, including a malformed URL, returns null, which Main
        /// reports as a connection failure; the body is parsed by VersionInfo.CreateFromJson.
        /// </summary>
        public static VersionInfo VersionCheck(string url)
        {
            string ret;
            using (System.Net.WebClient w = new System.Net.WebClient())
            {
                try
                {
                    ret = w.DownloadString(url);
                }
                catch(Exception)
                {
                    return null;
                }
            }
            return VersionInfo.CreateFromJson(ret);
        }

        public void Dispose()
        {
            if (wc != null)
            {
                // Cancelled before disposal so the partial file is no longer being written when it
                // is deleted.
                wc.CancelAsync();
                wc.Dispose();
                wc = null;

                //テンポラリフォルダに全部書き込むこと前提にて現在のダウンロード中テンポラは削除
                if (downloadFile != null && File.Exists(downloadFile))
                {
                    try
                    {
                        File.Delete(downloadFile);
                        downloadFile = null;// 成功した時だけ
                    }
                    catch (Exception)
                    {
                    }
                }

            }
        }
    }

    static class Program
    {
        /// <summary>
        /// Relative path, resolved against the current directory that Main sets to the executable's
        /// folder.
        /// </summary>
        public const string SCM_FILE = "scm";
        enum ERunType{
            Normal,
            RegistReg,
            RegistRemove,
            SelfUpdate,
        }

        /// <summary>
        /// Filled by ParseCommandLine; a non-null loginToken sends Main down the login path, and
        /// pid is meaningful only when isReboot is set.
        /// </summary>
        class CommandParam
        {
            public bool isReboot;
            public int pid;//対象のプロセスがshutdownするまで待機

            public bool isRegist;
            public bool isUnregist;

            public bool isUpdate;//自身を更新する

            public string loginToken;

            public bool isLoginToken { get { return loginToken != null; } }
        }

        /// <summary>
        /// Windows Forms and the shell dialogs require a single-threaded apartment for the main
        /// thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Caravanプロセスが起動中ならなにもしない
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(CustomString.ClientExecute)).Length != 0)
            {
                return;
            }

            // Lets the relative paths "scm", "CLRPlugin.dll" and ClientDirectory resolve to the
            // launcher's folder even when the protocol handler or an elevated restart starts it
            // elsewhere.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            // Must precede every use of CustomString values, since the ini file overrides their
            // defaults.
            CustomString.UpdateInit();

            Configure config = new Configure();
            // Sets regStat here, so later Regist or Unregist calls do not read the registry again,
            // and fills RegistLaunchPath for the install check.
            config.ReadRegist();

            //引数
            CommandParam cmd = ParseCommandLine(System.Environment.GetCommandLineArgs());
            // ParseCommandLine returns null for an argument that is not a link to this scheme and
            // for "-pid" without a number.
            if (cmd == null)
            {
                return;
            }

            if (cmd.isReboot)
            {
                try
                {
                    // Waits for the process that started this elevated copy to exit, polling every
                    // 100 ms. GetProcessById throws once that pid is gone, which also ends the
                    // wait.
                    while (!Process.GetProcessById(cmd.pid).HasExited)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
                catch (Exception)
                {
                }
            }

            //多重起動を防ぐ
            bool createNew;
            // The named mutex is owned from creation; when another instance holds it, this one
            // exits.
            System.Threading.Mutex mutex = new System.Threading.Mutex(true, "P5)wF.C&@", out createNew);
            if (!createNew)
            {
                // 既に起動している。kill予約済みとかの考慮はしない
                return;
            }

            // The result is ignored; when an elevated copy was started, this instance simply ends.
            if (cmd.isUnregist)
            {
                //アンインストール
                config.Unregist();
                return;
            }

            if (!cmd.isLoginToken)
            {
                //通常起動
                //設置済み判定
                if (!string.IsNullOrEmpty(config.RegistLaunchPath))
                {
                    Process.Start(CustomString.MastersURL);
                    return;
                }
                else
                {
                    //manual install
                    //インストール起動
                    if (!Configure.IsAdministrator())
                    {
                        // The elevated copy waits for this process through "-pid" and then runs
                        // this same branch with rights.
                        Configure.Runasadmin(Configure.GetProcessArg());
                        return;
                    }

                    //設置
                    using (FrmMain installer = new FrmMain(FrmMain.EMODE.INSTALL))
                    {
                        System.Windows.Forms.Application.Run(installer);
                        // Installation continues only when the form closes with OK.
                        if (installer.DialogResult != System.Windows.Forms.DialogResult.OK)
                        {
                            return;
                        }
                    }

                    config.InstallLuncher();

                    Process.Start(CustomString.MastersURL);
                    return;
                }
            }

            {
                //ログイン
                //ランチャーアプデ判定
                VersionInfo lServer = Download.VersionCheck(CustomString.LauncherVerURL);
                if (lServer == null)
                {
                    // The number in the message is 1 for the launcher version check and 2 for the
                    // client check.
                    System.Windows.Forms.MessageBox.Show(string.Format(CustomString.Msg_ConnectFaild, 1), CustomString.AppName);
                    return;
                }

                // An older launcher self-updates through an elevated form and exits. Runasadmin
                // appends the current arguments, so the elevated copy still receives the link.
                if (VersionInfo.CreateLocalLauncher().CompareTo(lServer) < 0)
                {
                    if (!Configure.IsAdministrator())
                    {
                        Configure.Runasadmin(Configure.GetProcessArg());
                        return;
                    }

                    System.Windows.Forms.Application.Run(new FrmMain(FrmMain.EMODE.LAUNCHUPDATE));

                    return;
                }

                // The install and launcher-update forms above run before this call, so only the
                // client-update form gets these settings.
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

                //クライアントの更新確認
                VersionInfo cLocal = VersionInfo.CreateFromLocalJson(CustomString.ClientVerLocal);
                if (cLocal == null)
                {
                    // A missing or unreadable local version file is treated as a default
                    // VersionInfo.
                    cLocal = new VersionInfo();
                }

                VersionInfo cServer = Download.VersionCheck(CustomString.ClientVerURL);
                if (cServer == null)
                {
                    System.Windows.Forms.MessageBox.Show(string.Format(CustomString.Msg_ConnectFaild, 2), CustomString.AppName);
                    return;
                }

                // The update form's result is not checked; launching continues after it closes.
                if (cLocal.CompareTo(cServer) < 0)
                {
                    if (!Configure.IsAdministrator())
                    {
                        Configure.Runasadmin(Configure.GetProcessArg());
                        return;
                    }

                    using (FrmMain installer = new FrmMain(FrmMain.EMODE.GAMEUPDATE))
                    {
                        System.Windows.Forms.Application.Run(installer);
                    }
                }

                //トークン起動
                {
                    // The mutex is released before the client starts, so the next link can be
                    // handled by a new launcher instance.
                    mutex.ReleaseMutex();
                    mutex.Close();

                    if (!LauchClient(cmd.loginToken))
                    {
                        System.Windows.Forms.MessageBox.Show(CustomString.Msg_LaunchClientFaild, CustomString.AppName);
                        // On failure the portal page is opened as a fallback.
                        Process.Start(CustomString.MastersURL);
                    }
                }
            }
        }


        /// <summary>
        /// ゲームクライアントの起動
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        static bool LauchClient(string arg)
        {
            // The client path is built from the registered launcher's folder. For folder C:\App
            // and client "./x.exe" this gives "C:\App/./x.exe" plus the prefix switch and the
            // quoted token.
            string dir = Path.GetDirectoryName(Configure.Instance.RegistLaunchPath);
            string path = string.Format("{0}/{1}", dir, CustomString.ClientExecute);
            string param = string.Format("{0} {1}", CustomString.ClientArgPref, QuoteArgument(arg));

            // An elevated launcher starts the client through the plugin as the desktop user,
            // passing one command line with the path unquoted. Otherwise Process.Start is used,
            // and any exception yields false.
            if (Configure.IsAdministrator())
            {
                //デスクトップユーザーとして起動する
                return CreateLowProcess(string.Format("{0} {1}", path, param));
            }
            else
            {
                try
                {
                    Process.Start(path, param);
                    return true;
                }
                catch
                {
                    return false;
                }


            }
        }

        /// <summary>
        /// Quotes by the Windows command-line rules, where backslashes are literal unless they
        /// precede a quote. "a b" becomes "\"a b\"", a"b becomes "a\"b", x y\ becomes "x y\\", and
        /// an empty string becomes "".
        /// </summary>
        static string QuoteArgument(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return arg;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Before a quote, n backslashes become 2n+1, so each backslash and the quote
                    // survive parsing.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled because the closing quote follows them.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// args[0] is the executable path and is skipped. An argument that is not a switch must
        /// start with "&lt;Name&gt;:", matched case-insensitively; the rest is URL-unescaped into
        /// the token and parsing stops, so "scheme:a%20b" yields "a b". Any other such argument
        /// returns null.
        /// </summary>
        static CommandParam ParseCommandLine(string[] args)
        {
            CommandParam cmd = new CommandParam();
            for (int i = 1; i < args.Length; i++)
            {
                string str = args[i];
                if((str.Length <= 1) || (str[0] != '-'))
                {
                    //ログイントークン
                    SchemaNode nodes = Configure.Instance.Nodes;
                    if (str.ToLower().IndexOf(nodes.Name.ToLower() + ":") == 0)
                    {
                        cmd.loginToken = Uri.UnescapeDataString(str.Substring(nodes.Name.Length + 1));
                        break;
                    }

                    return null;
                }

                bool hasParam = false;
                long paramLong = 0;
                // The following argument is checked as a number for every switch but consumed only
                // by "-pid". "-pid 4312 -update" sets pid 4312, skips "4312" and sets isUpdate,
                // and unknown switches are ignored.
                if (args.Length > i + 1)
                {
                    hasParam = long.TryParse(args[i+1],out paramLong);
                }

                switch (str.Substring(1).ToLower())
                {
                    case "pid":
                        {
                            if (!hasParam)
                            {
                                return null;
                            }

                            cmd.pid = (int)paramLong;
                            cmd.isReboot = true;
                            i++;
                        }
                        break;
                    case "update":
                        {
                            cmd.isUpdate = true;
                        }
                        break;
                    case "reg":
                        {
                            cmd.isRegist = true;//登録フラグ立てても
                            // "-reg" clears an earlier "-unreg", but a later "-unreg" still sets
                            // it again.
                            cmd.isUnregist = false;
                        }
                        break;
                    case "unreg":
                        {
                            cmd.isUnregist = true;
                        }
                        break;
                    default:
                        break;
                }
            }
            return cmd;
        }

        public static string Params()
        {
            // Each argument after the executable path gets a leading space and no quoting, so
            // arguments "exe" and "-update" give " -update", ready to append to Runasadmin's args.
            string[] Parameters = Environment.GetCommandLineArgs();
            string str = "";
            for (int i = 1; i < Parameters.Length; i++)
            {
                str = str + " " + Parameters[i];
            }
            return str;
        }

        /// <summary>
        /// On first use it extracts the embedded plugin into the current directory, then loads it
        /// and invokes its static RunAsDesktopUser with the command line. Any exception during
        /// extraction, loading or invocation returns false.
        /// </summary>
        public static bool CreateLowProcess(string path)
        {
            try
            {
                //リソースから展開してダイナミックロード
                if (!File.Exists("CLRPlugin.dll"))
                {
                    System.IO.Stream embeddedStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CVLauncher.CLRPlugin.dll");
                    if (embeddedStream != null)
                    {
                        using (embeddedStream)
                        {
                            byte[] reads = new byte[embeddedStream.Length];
                            embeddedStream.Read(reads, 0, reads.Length);
                            FileStream file = new FileStream("CLRPlugin.dll", FileMode.Create);
                            file.Write(reads, 0, reads.Length);
                            file.Close();
                        }
                    }

                }

                System.Reflection.MethodInfo runAsDesktopUser = System.Reflection.Assembly.LoadFrom("CLRPlugin.dll").GetModule("CLRPlugin.dll").GetType("CLRPlugin.Plugin").GetMethod("RunAsDesktopUser");
                object[] param = new object[] { path };

                return (bool)runAsDesktopUser.Invoke(null, param);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Each public static field has a default that the "generic" section of CVLauncher.ini in the
    /// executable's folder can override by field name.
    /// </summary>
    static class CustomString
    {
        [System.Runtime.InteropServices.DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileString")]
        public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, System.Text.StringBuilder lpReturnedString, uint nSize, string lpFileName);

        public static void UpdateInit()
        {
            // Static initializers have already run here, so an ini value for ClientDirectory does
            // not change ClientExecute or ClientVerLocal, which were built from the old value.
            var fiList = typeof(CustomString).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy );
            foreach (var fi in fiList)
            {
                ReadIni(fi);
            }            
        }

        public static void ReadIni(System.Reflection.FieldInfo fi)
        {
            System.Text.StringBuilder returnStr = new System.Text.StringBuilder(256);
            // The current value is the default, so a missing key keeps it. The 256-character
            // buffer limits a read value to 255 characters.
            GetPrivateProfileString("generic", fi.Name, fi.GetValue(null) as string, returnStr, (uint)returnStr.Capacity, string.Format("{0}/CVLauncher.ini", AppDomain.CurrentDomain.BaseDirectory));
            fi.SetValue(null, returnStr.ToString());
        }

        public static string ClientDirectory = "./";
        public static string ClientExecute = ClientDirectory + "Caravan.exe";
        public static string ClientArgPref = "--link_login_token";//ログイントークン（起動トークンに相当）で起動
        public static string MastersURL = "https://portal.game.example";//これを開くボタン

        //本番
        public static string LauncherVerURL = "https://cdn.game.example/gate/prd/windows/launcher_version.json";//セルフアプデ確認用
        public static string ClientVerURL = "https://cdn.game.example/gate/prd/windows/version.json";//ゲームvartion確認用  
        public static string ClientVerLocal = ClientDirectory + "latest.json";

        public static string ClientURL = "https://cdn.game.example/app/windows/latest.zip";//zipファイルをそのまま直接DL
        public static string LuncherURL = "https://cdn.game.example/launcher/windows/CVLauncher.exe";//セルフアプデの最新exeURL

        public static string AppFolder = "CaravanStorys";//C:\Users\{UserName}\Appdata\Roaming\{AppFolder} に設置する
        public static string AppName = "ランチャー";//ハードコーディングしてあるポップアップウィンドウ等の作品名
        public static string UninstallName = "CaravanStorys";//プログラムと機能

        /// <summary>
        /// Main fills {0} with 1 or 2 to show which version check failed.
        /// </summary>
        public static string Msg_ConnectFaild = "接続に失敗しました\n{0}";
        public static string Msg_LuncherDownloading = "ランチャーのダウンロード中";
        public static string Msg_ClientDownliading = "クライアントのダウンロード中";
        public static string Msg_Installing = "インストール中";
        public static string Msg_DownloadFileBroken = "ファイルが破損しています";
        public static string Msg_SelectInstallFolder = "インストールするフォルダを選択してください";
        public static string Msg_UninstallSuccess = "CaravanStorys のアンインストールが終了しました";
        public static string Msg_LaunchClientFaild = "クライアントの更新が完了しました。";
    }
}
