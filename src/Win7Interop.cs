/*
 * Drives Windows taskbar features for one window through the Windows API Code Pack: custom peek
 * and thumbnail bitmaps, a jump list, progress, tooltip and overlay icon. The constructor keeps
 * the handle only on Windows 6.1 or later, and the instance methods pass that handle to the
 * library. Run installs the preview handlers when OverridePreview is set and then builds and
 * commits the jump list. The Add and list methods dereference jlist, so CreateJumpList or Run must
 * come first, and CommitJumpList pushes the list to the taskbar. The preview handlers read the
 * resource and bitmap properties each time they fire, so those properties can change after Run.
 */
using System;
using System.Resources;
using System.Windows;
using Microsoft.WindowsAPICodePack.Shell.Taskbar;
using System.Windows.Interop;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Shell;

namespace Winfox
{
    public class Win7Interop
    {
        /// <summary>
        /// Each value matches the same value in the library's TaskbarButtonProgressState, which is
        /// what lets SetProgressState cast between the two.
        /// </summary>
        public enum ProgressState
        {
            NoProgress = 0,
            Indeterminate = 0x1,
            Normal = 0x2,
            Error = 0x4,
            Paused = 0x8
        }



        /// <summary>
        /// Stays IntPtr.Zero when the constructor returns early on an older Windows version, and
        /// every instance call below then passes zero.
        /// </summary>
        private readonly IntPtr WinHandle;
        /// <summary>
        /// Null unless OverridePreviews has run, which is why WndProc and the finalizer check it
        /// before use.
        /// </summary>
        private Microsoft.WindowsAPICodePack.Shell.Taskbar.WindowsManager _windowsManager;
        /// <summary>
        /// Null until CreateJumpList runs; each later call replaces it with a fresh list.
        /// </summary>
        private Microsoft.WindowsAPICodePack.Shell.Taskbar.JumpList jlist;


        /// <summary>
        /// The early return skips the assignment, so the readonly handle keeps its default of zero.
        /// </summary>
        public Win7Interop(IntPtr handle)
        {
            if (!IsWin7)
            {
                return;
            }
            WinHandle = handle;
        }

        public static bool IsWin7
        {
            get
            {
                // Windows 7 is version 6.1; any later major version counts whatever its minor.
                if (Environment.OSVersion.Version.Major > 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 1))
                {
                    return true;
                }
                return false;
            }
        }


        // The application id for windows 7 jump list and taskbar grouping
        public string AppId { 
            // Reads and writes the process-wide Taskbar.AppID, so every instance shares one value;
            // CreateJumpList builds its list under whatever id is current.
            get { return Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.AppID; } 
            set { SetAppId(value); }
        }

        public Boolean OverridePreview { get; set; }
        public Boolean UseResource { get; set; }
        public ResourceManager ResourceManager { get; set; }
        public String ResourceName { get; set; }
        public Bitmap PreviewBitmap { get; set; }
        public Boolean DisablePeek { get; set; }
        public Boolean DisableThumbnail { get; set; }
        public Boolean UseFrequent { get; set; }

        /// <summary>
        /// Previews are wired before the jump list is created and committed.
        /// </summary>
        public void Run()
        {
            if (OverridePreview)
            {
                OverridePreviews();
            }
            CreateJumpList();
        }

    #region Win7 Specific

        public static String GetAppId(IntPtr handle)
        {
            return Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.WindowAppId(handle);
        }



        public static void SetAppId(String appId)
        {
            Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.AppID = appId;
        }

        /// <summary>
        /// Sets the id for one window only, unlike the single-argument overload, which sets it for
        /// the process.
        /// </summary>
        public static void SetAppId(IntPtr handle, String appId)
        {
            Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.WindowAppId(handle, appId);
        }

        /// <summary>
        /// Wraps each raw message as a WinForms Message for the windows manager and returns zero
        /// without setting handled, so the window still processes the message as usual.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg,
                          IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            Message m = Message.Create(hwnd, msg, wParam, lParam);
            if (_windowsManager != null)
            {
                _windowsManager.DispatchMessage(ref m);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// HwndSource.FromHwnd returns null when the handle has no WPF source, and in that case no
        /// hook is added and this class forwards no messages to the manager.
        /// </summary>
        private void OverridePreviews()
        {
            Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.EnableCustomWindowPreview(WinHandle);
            _windowsManager = Microsoft.WindowsAPICodePack.Shell.Taskbar.WindowsManager.CreateWindowsManager(WinHandle, IntPtr.Zero);

            HwndSource source = HwndSource.FromHwnd(WinHandle);
            if (source != null)
            {
                source.AddHook(new HwndSourceHook(WndProc));
            }

            // The peek bitmap is passed as-is with no scaling; when UseResource is set,
            // ResourceManager is read afresh on every request.
            _windowsManager.PeekRequested += (o, e) =>
            {
                e.UseWindowScreenshot = false;
                e.DisplayFrameAroundBitmap = false;
                Bitmap bitmap = UseResource ?
                    (Bitmap)ResourceManager.GetObject(this.ResourceName)
                : this.PreviewBitmap;

                e.DoNotMirrorBitmap = true;
                e.Bitmap = bitmap;

            };

            _windowsManager.ThumbnailRequested += (o, e) =>
            {
                e.UseWindowScreenshot = false;
                e.DisplayFrameAroundBitmap = false;
                e.DoNotMirrorBitmap = true;
                Bitmap bitmap = UseResource ?
                    (Bitmap)ResourceManager.GetObject(this.ResourceName)
                : this.PreviewBitmap;

                // With DisableThumbnail, a 1x1 placeholder replaces any source; otherwise a null
                // source also falls back to 1x1, so the size math below never divides by a zero
                // width or height.
                bitmap = !this.DisableThumbnail ? bitmap ?? new Bitmap(1, 1) : new Bitmap(1, 1);

                if (DisableThumbnail)
                {
                    bitmap.MakeTransparent();
                }

                // Width is capped at the requested width but never enlarged, height follows the
                // aspect ratio, and if that is too tall the width is recomputed from the height
                // limit. For a 400x300 bitmap and a 200x100 request: width 200, height 300*200/400
                // = 150 > 100, so width becomes 400*100/300 = 133 (integer division) and height
                // 100.
                int width = e.Width;
                if (bitmap.Width <= width)
                {
                    width = bitmap.Width;
                }
                int height = (bitmap.Height * width) / bitmap.Width;
                if (height > e.Height)
                {
                    width = (bitmap.Width * e.Height) / bitmap.Height;
                    height = e.Height;
                }

                // The scaled copy is drawn onto a bitmap of the requested size; the resource or
                // placeholder it came from is released, PreviewBitmap is kept.
                Bitmap thumbnail = (Bitmap)bitmap.GetThumbnailImage(width, height, null, IntPtr.Zero);
                if (bitmap != this.PreviewBitmap)
                    bitmap.Dispose();
                // The canvas is the full requested size so the taskbar gets the dimensions it
                // asked for; the scaled image sits at its top-left corner.
                bitmap = new Bitmap(e.Width, e.Height);

                // draw transparent rectangle around it, otherwise the thumbnail has an odd aspect ratio
                using (Graphics g = Graphics.FromImage(bitmap))
                using (Pen pen = new Pen(Color.Transparent, e.Width))
                {
                    g.DrawRectangle(pen, 0, 0, e.Width, e.Height);
                    g.DrawImage(thumbnail, 0, 0);
                }
                thumbnail.Dispose();

                bitmap.MakeTransparent();

                e.Bitmap = bitmap;
            };
        }

        public void CreateJumpList()
        {
            // The list is tied to the current AppId, so AppId must be set before this call.
            jlist = new Microsoft.WindowsAPICodePack.Shell.Taskbar.JumpList(AppId);
            if (UseFrequent)
            {
                jlist.KnownCategoryToDisplay = Microsoft.WindowsAPICodePack.Shell.Taskbar.KnownCategoryType.Frequent;
            }
            // Removal notifications are subscribed to but ignored.
            jlist.JumpListItemsRemoved += (o, e) => { };
            CommitJumpList();
        }

        /// <summary>
        /// The task goes into the in-memory list and appears on the taskbar after the next
        /// CommitJumpList.
        /// </summary>
        public void AddUserTask(String title, String path, String arguments, String iconLocation, Int32 iconIndex)
        {
            jlist.UserTasks.Add(
                new Microsoft.WindowsAPICodePack.Shell.Taskbar.JumpListLink()
                {
                    Arguments = arguments,
                    Path = path,
                    Title = title,
                    IconReference = new Microsoft.WindowsAPICodePack.Shell.IconReference(iconLocation, iconIndex),
                }
            );
        }

        /// <summary>
        /// Category names are compared with ==, which is case-sensitive, so differently cased names
        /// give separate categories; the item shows after CommitJumpList.
        /// </summary>
        public void AddCustomDest(String title, String path, String arguments, String iconLocation, Int32 iconIndex, String category)
        {
            // The item goes into the listed category of that name; a new one is listed only when none is.
            Microsoft.WindowsAPICodePack.Shell.Taskbar.CustomCategory cat =
                jlist.CustomCategories.Find(listed => listed.Name == category);
            if (cat == null)
            {
                cat = new Microsoft.WindowsAPICodePack.Shell.Taskbar.CustomCategory(category);
                jlist.CustomCategories.Add(cat);
            }
            cat.JumpListItems.Add(
                new Microsoft.WindowsAPICodePack.Shell.Taskbar.JumpListLink()
                {
                    Arguments = arguments,
                    Path = path,
                    Title = title,
                    IconReference = new Microsoft.WindowsAPICodePack.Shell.IconReference(iconLocation, iconIndex),
                }
            );
        }

        public void AddToRecent(String title, String path, String arguments, String iconLocation, Int32 iconIndex)
        {
            jlist.AddToRecent(new Microsoft.WindowsAPICodePack.Shell.Taskbar.JumpListLink()
            {
                Arguments = arguments,
                Path = path,
                Title = title,
                IconReference = new Microsoft.WindowsAPICodePack.Shell.IconReference(iconLocation, iconIndex),
            });
        }

        /// <summary>
        /// Same as the other overload with the icon index fixed at 0.
        /// </summary>
        public void AddToRecent(String title, String path, String arguments, String iconLocation)
        {
            jlist.AddToRecent(new Microsoft.WindowsAPICodePack.Shell.Taskbar.JumpListLink()
            {
                Arguments = arguments,
                Path = path,
                Title = title,
                IconReference = new Microsoft.WindowsAPICodePack.Shell.IconReference(iconLocation, 0),
            });
        }

        /// <summary>
        /// Reads the library's maximum number of slots in the jump list; it needs jlist to exist.
        /// </summary>
        public UInt32 MaxRecent()
        {
            return jlist.MaxSlotsInList;
        }

        public void CommitJumpList()
        {
            jlist.RefreshTaskbarList();
        }

        /// <summary>
        /// Committing straight after clearing makes the taskbar list refresh right away.
        /// </summary>
        public void ClearRecentItems()
        {
            jlist.ClearApplicationDestinations();
            CommitJumpList();
        }

        /// <summary>
        /// The value is treated as a percentage: 42 shows the bar at 42 of 100. The state is set to
        /// Normal on every call, so an earlier Paused or Error state is overwritten.
        /// </summary>
        public void SetProgressValue(Int32 value)
        {
            Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.OwnerHandle = WinHandle;
            // A value of exactly 100 clears the bar instead of showing it full.
            if (value != 100)
            {
                Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.ProgressBar.State = Microsoft.WindowsAPICodePack.Shell.Taskbar.TaskbarButtonProgressState.Normal;
                Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.ProgressBar.MaxValue = 100;
                Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.ProgressBar.CurrentValue = value;
            }
            else
            {
                Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.ProgressBar.State = Microsoft.WindowsAPICodePack.Shell.Taskbar.TaskbarButtonProgressState.NoProgress;
            }
        }

        /// <summary>
        /// A max of -1 leaves the bar untouched. Otherwise 50 of 200 shows a quarter-full bar,
        /// while 200 of 200, or any value past max, clears it.
        /// </summary>
        public void SetProgressValue(Int32 value, Int32 max)
        {
            if (max == -1)
            {
                return;
            }
            Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.OwnerHandle = WinHandle;
            // The bar clears once value reaches max.
            if (value < max)
            {
                Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.ProgressBar.State = Microsoft.WindowsAPICodePack.Shell.Taskbar.TaskbarButtonProgressState.Normal;
                Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.ProgressBar.MaxValue = max;
                Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.ProgressBar.CurrentValue = value;
            }
            else
            {
                Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.ProgressBar.State = Microsoft.WindowsAPICodePack.Shell.Taskbar.TaskbarButtonProgressState.NoProgress;
            }
        }

        /// <summary>
        /// The cast works because the ProgressState values line up with TaskbarButtonProgressState.
        /// </summary>
        public void SetProgressState(Win7Interop.ProgressState progressState)
        {
            // OwnerHandle is static, so it is set again on each call in case another instance or
            // SetTakbarOverlay has pointed it at a different window.
            Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.OwnerHandle = WinHandle;
            Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.ProgressBar.State = (Microsoft.WindowsAPICodePack.Shell.Taskbar.TaskbarButtonProgressState) progressState;
        }

        /// <summary>
        /// Sets the tooltip shown over this window's taskbar thumbnail.
        /// </summary>
        public void SetTooltip(String msg)
        {
            Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.SetThumbnailTooltip(WinHandle, msg);
        }

        /// <summary>
        /// Runs on the finalizer thread when the object is collected, and tells the windows manager
        /// about the close only if previews were overridden.
        /// </summary>
        ~Win7Interop()
        {
            if (_windowsManager != null)
            {
                _windowsManager.WindowClosed();
            }
        }

        /// <summary>
        /// Static, so it can be called before any instance exists; it lets taskbar messages through
        /// UIPI filtering.
        /// </summary>
        public static void AllowWindowMessages()
        {
            Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.AllowTaskbarWindowMessagesThroughUIPI();
        }

        /// <summary>
        /// Points the static OwnerHandle at the given window, and it stays there until a later call
        /// resets it, which the progress methods do on each call.
        /// </summary>
        public static void SetTakbarOverlay(IntPtr hwnd, Icon overlay, String description)
        {
            Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.OwnerHandle = hwnd;
            Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.OverlayImage.Icon = overlay;
            Microsoft.WindowsAPICodePack.Shell.Taskbar.Taskbar.OverlayImage.Text = description;
        }
            

        #endregion
    }
}
