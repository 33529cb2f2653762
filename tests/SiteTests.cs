using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MyWallpaper.Tests
{
    public class SiteTests
    {
        [Fact]
        public void ContentPageFillsTheMasterPagesTitleAndBody()
        {
            var webHost = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../001_MyWallpaperViewsShared/src/bin/WebHost.exe");
            var start = new ProcessStartInfo("mono", "\"" + webHost + "\" Default.aspx") { UseShellExecute = false, RedirectStandardOutput = true };
            var page = Process.Start(start).StandardOutput.ReadToEnd();
            Assert.Matches(@"<title>\s*MyWallpaper\s*</title>", page);
            Assert.Matches(@"<body>\s*<h1>Wallpapers for everyone</h1>\s*</body>", page);
        }
    }
}
