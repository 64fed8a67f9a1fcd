/*
 * Runs as a remote object served over IPC by the main instance. Helper processes call it to set
 * the taskbar tab-count badge, the download progress, or a tab preview image. SetHwnd must be
 * called first with the main window handle, because the badge and progress methods act on _hwnd,
 * which starts as IntPtr.Zero. Preview updates are moved onto the WPF dispatcher because they
 * create and show Tab windows. Each preview is one hidden Tab kept in _tabs at index tabNumber -
 * 1.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Security.Permissions;
using System.Drawing;
using System.Windows.Interop;
using System.Runtime.Remoting.Channels;
using System.Security.Principal;
using System.Runtime.Remoting.Channels.Ipc;
using System.IO;
using System.Windows;

namespace Winfox
{
    public class Com : MarshalByRefObject
    {
        /// <summary>
        /// Holds the hidden preview windows. An update for tab number n replaces the entry at index
        /// n - 1 when one exists.
        /// </summary>
        private List<Tab> _tabs = new List<Tab>();
        private IntPtr _hwnd = IntPtr.Zero;

        public void UpdateTabCount(Int32 count)
        {
            Bitmap bitmap;
            // Two or more digits need the wider canvas: a count of 9 draws on 32x40, and 10 draws
            // on 46x40. A count of zero gets a 1x1 bitmap with no digits, which clears the badge.
            if (count > 9)
                bitmap = new Bitmap(46, 40);
            else if (count == 0)
                bitmap = new Bitmap(1, 1);
            else
                bitmap = new Bitmap(32, 40);
            Graphics g = Graphics.FromImage(bitmap);
            if( count > 0 )
                using (Font font = new Font("Segoe UI", 26))
                    g.DrawString(count.ToString(), font, Brushes.Black, 0, 0);
            else
                g.DrawRectangle(Pens.Transparent, 0, 0, 1, 1);
            g.DrawImage(bitmap, 0, 0);
            g.Dispose();
            // The taskbar keeps its own copy of the overlay, so the icon handle is freed after the call.
            IntPtr hicon = bitmap.GetHicon();
            Win7Interop.SetTakbarOverlay(_hwnd, System.Drawing.Icon.FromHandle(hicon), count.ToString());
            DestroyIcon(hicon);
            bitmap.Dispose();
        }

        [System.Runtime.InteropServices.DllImport("user32")]
        private extern static bool DestroyIcon(IntPtr hIcon);

        public void UpdateDownloadProgress(Int32 value, Int32 max)
        {
            // A new Win7Interop is built for each call. value against max sets the main window's
            // taskbar progress, so 30 of 120 shows a quarter full.
            Win7Interop win7 = new Win7Interop(_hwnd);
            win7.SetProgressValue(value, max);
        }
        
        public void UpdateTabPreview(string path, Int32 tabNumber)
        {
            // Invoke blocks the remote caller until UpdateTab finishes on the UI thread. Both
            // arguments are packed into one object array because WaitCallback takes a single
            // parameter.
            Application.Current.Dispatcher.Invoke(new System.Threading.WaitCallback(UpdateTab), (object)new object[] { path, tabNumber });
        }

        private void UpdateTab(object state)
        {
            object[] parameters = (object[])state;

            string path = (string)parameters[0];
            Int32 tabNumber = (Int32)parameters[1];
            
            // tabNumber must be at least 1. For example, tabNumber 2 with three tabs closes and
            // removes _tabs[1] before the new preview is built.
            if (_tabs.Count >= tabNumber)
            {
                _tabs[tabNumber - 1].Close();
                _tabs.RemoveAt(tabNumber - 1);
            }
            
            Tab tab = new Tab();
            Bitmap bmp = new Bitmap(1, 1);
            // Quotes are stripped because the path may arrive quoted.
            path = path.Replace("\"", "");
            try
            {
                // The image is copied while the stream is open, as one read from a stream needs it for its lifetime.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (System.Drawing.Image image = System.Drawing.Image.FromStream(fs))
                    bmp = new Bitmap(image);
                // The image file is consumed once read. If opening or reading fails, the method
                // returns without adding a tab, and any tab removed above stays removed.
                File.Delete(path);
            }
            catch (Exception)
            {
                return;
            }

            // The window takes the image's size and is shown so that it has a handle to attach the
            // taskbar preview to.
            tab.Width = bmp.Width;
            tab.Height = bmp.Height;
            tab.Top = 0;
            tab.Left = 0;
            tab.Show();
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(tab).Handle;
            Win7Interop win7 = new Win7Interop(hwnd);
            win7.OverridePreview = true;
            win7.PreviewBitmap = bmp;
            win7.Run();
            // Math.Min clamps the insert position: with two tabs and tabNumber 5, the tab goes to
            // index 2, the end of the list.
            _tabs.Insert(Math.Min(tabNumber - 1, _tabs.Count), tab);
        }

        public void SetHwnd(IntPtr hwnd)
        {
            _hwnd = hwnd;
        }

        /// <summary>
        /// Returning null gives the remoting singleton no lease, so it is not collected between
        /// calls from helper processes.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
