using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Microsoft.WindowsAPICodePack.Shell.Taskbar;
using Xunit;

// Mono's type loader can crash when two tests load Winfox's classes at once, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Winfox.Tests
{
    // Under Mono only code that names no WPF type runs, so the windows, Com and the profile
    // lookups of MRU are followed by reading them instead.
    public class StartTests
    {
        [Fact]
        public void PreviewIconLoadsFromTheResources()
        {
            PropertyInfo firefox = typeof(Win7Interop).Assembly.GetType("Winfox.Properties.Resources")
                .GetProperty("firefox", BindingFlags.NonPublic | BindingFlags.Static);
            System.Drawing.Icon icon = (System.Drawing.Icon)firefox.GetValue(null);
            Assert.Equal(32, icon.ToBitmap().Width);
        }
    }

    public class MruTests
    {
        [Fact]
        public void FrequentSitesSortByVisitCount()
        {
            ArrayList list = new ArrayList();
            foreach (int count in new[] { 5, 12, 1, 5 })
                list.Add(new ArrayList { count, "http://site" + count + "/", "Site " + count, "http://site" + count + "/favicon.ico" });

            list.Sort(new MRU.Comparer());

            Assert.Equal(new[] { 1, 5, 5, 12 }, list.Cast<ArrayList>().Select(items => (int)items[0]));
        }
    }

    // One class, so that no other test moves Taskbar.OwnerHandle while these read it back.
    public class Win7InteropTests
    {
        [Fact]
        public void DownloadProgressShowsBelowMaxAndClearsWhenValueReachesMax()
        {
            Win7Interop window = new Win7Interop(new IntPtr(0x1001));

            window.SetProgressValue(100, 1000);
            Assert.Equal(TaskbarButtonProgressState.Normal, Taskbar.ProgressBar.State);
            Assert.Equal(1000, Taskbar.ProgressBar.MaxValue);
            Assert.Equal(100, Taskbar.ProgressBar.CurrentValue);

            window.SetProgressValue(500, -1);
            Assert.Equal(TaskbarButtonProgressState.Normal, Taskbar.ProgressBar.State);
            Assert.Equal(100, Taskbar.ProgressBar.CurrentValue);

            window.SetProgressValue(1000, 1000);
            Assert.Equal(TaskbarButtonProgressState.NoProgress, Taskbar.ProgressBar.State);
        }

        [Fact]
        public void CustomDestinationsWithOneCategoryNameShareOneCategory()
        {
            Win7Interop window = new Win7Interop(new IntPtr(0x1002));
            window.CreateJumpList();

            window.AddCustomDest("A", "firefox.exe", "http://a/", "firefox.exe", 0, "Sites");
            window.AddCustomDest("B", "firefox.exe", "http://b/", "firefox.exe", 0, "Sites");

            JumpList jlist = (JumpList)typeof(Win7Interop).GetField("jlist", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
            CustomCategory category = Assert.Single(jlist.CustomCategories);
            Assert.Equal(new[] { "A", "B" }, category.JumpListItems.Select(item => item.Title));
        }
    }
}
