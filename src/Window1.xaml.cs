using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Interop;
using Winfox.Properties;
using System.Collections;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Media.Composition;
using System.Runtime.InteropServices;
using System.Windows.Resources;
using Microsoft.WindowsAPICodePack.Shell;
using System.Security.Principal;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Winfox
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Must match the id App sets at startup so that browser windows and this window group
        /// together.
        /// </summary>
        const string appId = "Mozilla Firefox";
        const int GWL_EXSTYLE = -20;
        public const int WS_DISABLED = 0x8;
        const int WS_EX_TOOLWINDOW = 0x0080;
        /// <summary>
        /// Created in Window_Loaded and shared with the frequent-list thread, which passes it to
        /// MRU.
        /// </summary>
        private Win7Interop win7;
        private string firefoxPath;
        private Thread processSearcher;
        private Thread frequentSearcher;

        [DllImport("user32", CharSet = CharSet.Auto)]
        private extern static int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32", CharSet = CharSet.Auto)]
        private extern static int GetWindowLong(IntPtr hWnd, int nIndex);

        public Window1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the default value of the App Paths key and throws when the key or that value is
        /// absent.
        /// </summary>
        private static string FindFirefox()
        {
            RegistryKey rKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe");
            if (rKey != null && rKey.GetValue("") != null)
                return (string)rKey.GetValue("");

            throw new Exception("Firefox not found! Please install Mozilla Firefox 3.0 or better.");
        }
        
        /// <summary>
        /// Points the current user's URL open command at this executable with "%1", so opened links
        /// arrive as App's one-argument case. Any failure, such as no write access, is ignored.
        /// </summary>
        private static void SetHTTP()
        {
            try
            {
                RegistryKey rKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\FirefoxURL\shell\open\command", true);
                if (rKey != null)
                {
                    rKey.SetValue("", System.Reflection.Assembly.GetExecutingAssembly().Location + " \"%1\"");
                    rKey.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The process list includes this one, so a count above one means another instance is
            // running.
            Process[] winfoxProcesses = Process.GetProcessesByName("winfox");
            if (winfoxProcesses.Length > 1)
            {
                Application.Current.Shutdown();
                return;
            }
            SetHTTP();

            firefoxPath = FindFirefox();
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Com receives this same handle through SetHwnd below, so remote badge and progress
            // updates target this window's taskbar button.
            win7 = new Win7Interop(hwnd);
            win7.DisablePeek = true;
            win7.OverridePreview = true;
            win7.PreviewBitmap = Properties.Resources.firefox.ToBitmap();
            win7.UseFrequent = true;
            win7.Run(); // we want to manually handle all jump list contents from here on... e.g. add, edit, remove
            // Two tasks launch the browser with a blank new tab or window, and CommitJumpList
            // publishes them.
            win7.AddUserTask("Open New Tab", firefoxPath, "-new-tab about:blank", firefoxPath, 0);
            win7.AddUserTask("Open New Window", firefoxPath, "-new-window about:blank", firefoxPath, 0);
            win7.CommitJumpList();

            LaunchFirefox();

            // here we start all the threads to keep track of everything
            processSearcher = new Thread(ScanForProcesses);
            processSearcher.Start();
            frequentSearcher = new Thread(ScanForFrequent);
            frequentSearcher.Start();

            SecurityIdentifier sid = WindowsIdentity.GetCurrent().User;
            NTAccount account = sid.Translate(typeof(NTAccount)) as NTAccount;
            IDictionary channelProperties = new Hashtable();
            channelProperties["portName"] = "Winfox";
            channelProperties["exclusiveAddressUse"] = false;
            // authorizedGroup limits channel access to the current user's account when the account
            // name resolves.
            if (account != null)
                channelProperties["authorizedGroup"] = account.Value;
            IpcChannel channel = new IpcChannel(channelProperties, null, null);
            ChannelServices.RegisterChannel(channel, false);
            // Registered as a Singleton, so every client call, including the local SetHwnd below,
            // reaches one Com instance.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(Com), "com.rem", WellKnownObjectMode.Singleton);
            Com com = (Com)Activator.GetObject(typeof(Com), "ipc://Winfox/com.rem");
            com.SetHwnd(hwnd);
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if( this.WindowState == WindowState.Minimized )
                return;
            // Restoring this window minimizes it again and starts the browser, so activating the
            // taskbar button opens a browser window.
            this.WindowState = WindowState.Minimized;
            LaunchFirefox();
        }

        public static void LaunchFirefox()
        {
            Process firefox = new Process();
            firefox.StartInfo.FileName = FindFirefox();
            firefox.Start();
        }

        public static void LaunchFirefox(string url)
        {
            Process firefox = new Process();
            firefox.StartInfo.FileName = FindFirefox();
            // Embedded quotes become %22 so that the URL stays one quoted argument.
            firefox.StartInfo.Arguments = "\"" + url.Replace("\"", "%22") + "\"";
            firefox.Start();
        }
        
        /// <summary>
        /// Every two seconds, gives the shared app id to each browser main window that lacks it.
        /// Processes with no main window yet are skipped, and an exception just restarts the loop.
        /// </summary>
        private static void ScanForProcesses(object state)
        {
            while (true)
            {
                try
                {
                    Process[] processes = Process.GetProcessesByName("firefox");
                    foreach (Process process in processes)
                    {
                        IntPtr hwnd = process.MainWindowHandle;
                        if (hwnd == IntPtr.Zero)
                            continue;
                        string currentAppId = Win7Interop.GetAppId(hwnd);
                        if( currentAppId != appId )
                            Win7Interop.SetAppId(hwnd, appId);
                    }
                    Thread.Sleep(2000);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// One MRU instance is reused while LoadFrequent runs once a minute. Exceptions are
        /// swallowed so that the loop continues.
        /// </summary>
        private void ScanForFrequent(object state)
        {
            MRU mru = new MRU();
            while (true)
            {
                try
                {
                    mru.LoadFrequent(firefoxPath, win7);
                    Thread.Sleep(60000);
                }
                catch (Exception)
                {
                }
            }
        }
    
        /// <summary>
        /// Stops both endless loops. If Window_Loaded shut down early the threads are null, and
        /// that exception is caught too.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                processSearcher.Abort();
                frequentSearcher.Abort();
            }
            catch (Exception)
            {
            }
        }
    }
}
