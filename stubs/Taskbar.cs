// A plain stand-in for the Windows 7 taskbar and jump list API (the Windows API Code Pack), whose
// host, the Windows 7 taskbar, these machines lack. It holds only the members that Winfox calls,
// written from those calls. It keeps what the project sets in memory, so that it can be read back
// through the same members; nothing reaches a real taskbar.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class IconReference
    {
        public IconReference(string path, int index)
        {
            Path = path;
            Index = index;
        }

        public string Path { get; private set; }
        public int Index { get; private set; }
    }
}

namespace Microsoft.WindowsAPICodePack.Shell.Taskbar
{
    public enum TaskbarButtonProgressState
    {
        NoProgress = 0,
        Indeterminate = 0x1,
        Normal = 0x2,
        Error = 0x4,
        Paused = 0x8
    }

    public class TaskbarProgressBar
    {
        public TaskbarButtonProgressState State { get; set; }
        public int MaxValue { get; set; }
        public int CurrentValue { get; set; }
    }

    public class TaskbarOverlayImage
    {
        public Icon Icon { get; set; }
        public string Text { get; set; }
    }

    public static class Taskbar
    {
        private static readonly Dictionary<IntPtr, string> windowAppIds = new Dictionary<IntPtr, string>();
        private static readonly Dictionary<IntPtr, TaskbarProgressBar> progressBars = new Dictionary<IntPtr, TaskbarProgressBar>();
        private static readonly Dictionary<IntPtr, TaskbarOverlayImage> overlayImages = new Dictionary<IntPtr, TaskbarOverlayImage>();

        // The application id of this process's windows.
        public static string AppID { get; set; }

        // The window whose taskbar button ProgressBar and OverlayImage stand for.
        public static IntPtr OwnerHandle { get; set; }

        public static TaskbarProgressBar ProgressBar
        {
            get { return ForOwner(progressBars); }
        }

        public static TaskbarOverlayImage OverlayImage
        {
            get { return ForOwner(overlayImages); }
        }

        private static T ForOwner<T>(Dictionary<IntPtr, T> buttons) where T : new()
        {
            lock (buttons)
            {
                T button;
                if (!buttons.TryGetValue(OwnerHandle, out button))
                {
                    button = new T();
                    buttons[OwnerHandle] = button;
                }
                return button;
            }
        }

        // The id set on the window itself, or null where none was set.
        public static string WindowAppId(IntPtr handle)
        {
            lock (windowAppIds)
            {
                string appId;
                return windowAppIds.TryGetValue(handle, out appId) ? appId : null;
            }
        }

        public static void WindowAppId(IntPtr handle, string appId)
        {
            lock (windowAppIds)
            {
                windowAppIds[handle] = appId;
            }
        }

        // There is no shell here to draw previews, tooltips or to filter messages, so these
        // three have nothing to do.
        public static void EnableCustomWindowPreview(IntPtr handle)
        {
        }

        public static void SetThumbnailTooltip(IntPtr handle, string tooltip)
        {
        }

        public static void AllowTaskbarWindowMessagesThroughUIPI()
        {
        }
    }

    public class PreviewRequestedEventArgs : EventArgs
    {
        public PreviewRequestedEventArgs(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool UseWindowScreenshot { get; set; }
        public bool DisplayFrameAroundBitmap { get; set; }
        public bool DoNotMirrorBitmap { get; set; }
        public Bitmap Bitmap { get; set; }
    }

    // Turns the window manager's preview messages of one window into events.
    public class WindowsManager
    {
        private const int WM_DWMSENDICONICTHUMBNAIL = 0x0323;
        private const int WM_DWMSENDICONICLIVEPREVIEWBITMAP = 0x0326;
        private bool closed;

        public event EventHandler<PreviewRequestedEventArgs> PeekRequested;
        public event EventHandler<PreviewRequestedEventArgs> ThumbnailRequested;

        public static WindowsManager CreateWindowsManager(IntPtr windowHandle, IntPtr parentHandle)
        {
            return new WindowsManager();
        }

        public void DispatchMessage(ref System.Windows.Forms.Message m)
        {
            EventHandler<PreviewRequestedEventArgs> handler = null;
            if (m.Msg == WM_DWMSENDICONICTHUMBNAIL)
                handler = ThumbnailRequested;
            else if (m.Msg == WM_DWMSENDICONICLIVEPREVIEWBITMAP)
                handler = PeekRequested;
            if (closed || handler == null)
                return;
            // The thumbnail's largest size: width in the high word of lParam, height in the low word.
            long size = m.LParam.ToInt64();
            handler(this, new PreviewRequestedEventArgs((int)((size >> 16) & 0xFFFF), (int)(size & 0xFFFF)));
        }

        public void WindowClosed()
        {
            closed = true;
        }
    }

    public enum KnownCategoryType
    {
        Frequent
    }

    public class JumpListLink
    {
        public string Title { get; set; }
        public string Path { get; set; }
        public string Arguments { get; set; }
        public IconReference IconReference { get; set; }
    }

    public class CustomCategory
    {
        public CustomCategory(string name)
        {
            Name = name;
            JumpListItems = new List<JumpListLink>();
        }

        public string Name { get; private set; }
        public List<JumpListLink> JumpListItems { get; private set; }
    }

    public class JumpList
    {
        private readonly List<JumpListLink> destinations = new List<JumpListLink>();

        public JumpList(string appId)
        {
            UserTasks = new List<JumpListLink>();
            CustomCategories = new List<CustomCategory>();
        }

        public KnownCategoryType KnownCategoryToDisplay { get; set; }
        public List<JumpListLink> UserTasks { get; private set; }
        public List<CustomCategory> CustomCategories { get; private set; }

        // The shell's default number of slots.
        public uint MaxSlotsInList
        {
            get { return 10; }
        }

        // Raised for the items that the user took off the list; with no user here, none are.
        public event EventHandler JumpListItemsRemoved
        {
            add { }
            remove { }
        }

        public void AddToRecent(JumpListLink link)
        {
            lock (destinations)
            {
                destinations.Add(link);
            }
        }

        public void ClearApplicationDestinations()
        {
            lock (destinations)
            {
                destinations.Clear();
            }
        }

        // Shows the list on the taskbar button; there is no taskbar here to show it on.
        public void RefreshTaskbarList()
        {
        }
    }
}
