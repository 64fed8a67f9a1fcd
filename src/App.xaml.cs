/*
 * Handles command-line arguments. With none, startup stops here and the application keeps running.
 * With one argument, it opens that URL in the browser. With the -tabcount and -download forms, it
 * sends numbers to the running instance's Com object over the IPC remoting channel. The app id is
 * set first, so this process uses the same taskbar identity that Window1 gives browser windows.
 */
using System;
using System.Security.Principal;
using System.Windows;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Winfox
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Win7Interop.SetAppId("Mozilla Firefox");
            if (e.Args.Length == 0)
                return;

            switch (e.Args.Length)
            {
                case 1:
                    // A single argument, such as the "%1" from the URL command that SetHTTP
                    // registers, is passed to the browser as the page to open.
                    Window1.LaunchFirefox(e.Args[0]);
                    break;
                case 2:
                    switch (e.Args[0])
                    {
                        case "-tabcount":
                            try
                            {
                                // The proxy points at the singleton Com registered by Window1. If
                                // no instance is listening, or an argument is not numeric and
                                // Convert.ToInt32 throws, the empty catch absorbs it.
                                Com com = (Com)Activator.GetObject(typeof(Com), "ipc://Winfox/com.rem");
                                if (com != null && e.Args[1] != null)
                                    com.UpdateTabCount(Convert.ToInt32(e.Args[1]));
                            }
                            catch (Exception)
                            {
                            }
                            break;
                    }
                    // Shutdown runs for any two-argument call, whether or not the first argument
                    // is -tabcount.
                    Shutdown();
                    break;
                case 3:
                    switch(e.Args[0])
                    {
                        case "-download":
                            try
                            {
                                Com com = (Com)Activator.GetObject(typeof(Com), "ipc://Winfox/com.rem");
                                if (com != null && e.Args[1] != null && e.Args[2] != null)
                                    com.UpdateDownloadProgress(Convert.ToInt32(e.Args[1]), Convert.ToInt32(e.Args[2]));
                            }
                            catch (Exception)
                            {
                            }
                            // Shutdown runs here only for -download, so other three-argument calls
                            // leave the process running.
                            Shutdown();
                            break;
                    }
                    break;
                default:
                    break;
            }
        
        }
    }
}
