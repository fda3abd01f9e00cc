/*
 * Tests start the program through App and check its windows from outside. The snapshot test points
 * a snapshot variable at a PNG path, waits for exit, checks the picture's size and colours, and
 * checks that the install root is never created. The tray test runs a standalone tray and finds
 * the program's 24x24 icon inside it with xwininfo. It then right-clicks the icon with xdotool,
 * picks the menu's last item by keyboard, and checks that the program exits and logs its closing
 * line.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class SmallWindowTests
{
    // h = 0: the height follows the text.
    [Theory]
    [InlineData("TALKIE_TRAYMENU_SNAPSHOT", "", 200, 80)]
    [InlineData("TALKIE_NOTIFY_SNAPSHOT", "", 340, 0)]
    [InlineData("TALKIE_GLOW_SNAPSHOT", "|0", 480, 270)]
    [InlineData("TALKIE_SETUP_SNAPSHOT", "", 500, 300)]
    [InlineData("TALKIE_SETUP_SNAPSHOT", "|done", 500, 300)]
    public void Snapshot_variable_writes_a_picture_of_the_window(string variable, string suffix, int w, int h)
    {
        using (var t = new Temp())
        {
            string png = t.Path2("shot.png");
            using (var a = new App(t, env: new[] { variable, png + suffix, "TALKIE_INSTALL_ROOT", t.Path2("root") }))
                Assert.True(a.P.WaitForExit(20000));
            using (var bmp = new Bitmap(png))
            {
                Assert.Equal(w, bmp.Width);
                if (h > 0) Assert.Equal(h, bmp.Height);
                // Samples every fourth pixel each way, so a 200x80 picture gives 50x20 = 1000
                // samples.
                var colours = Enumerable.Range(0, bmp.Height / 4).SelectMany(y => Enumerable.Range(0, bmp.Width / 4).Select(x => bmp.GetPixel(x * 4, y * 4))).Distinct();
                Assert.True(colours.Count() > 1, "one flat colour");
            }
            Assert.False(Directory.Exists(t.Path2("root")));
        }
    }

    [Fact]
    public void Tray_menu_quit_item_ends_the_program()
    {
        int[] s = App.ScreenSize();
        // A standalone system tray at the top right: without one the tray icon has nowhere to appear.
        using (var tray = Process.Start(new ProcessStartInfo("trayer", "--edge top --align right --widthtype pixel --width 120 --heighttype pixel --height 32") { UseShellExecute = false }))
        using (var t = new Temp())
        using (var a = new App(t))
            try
            {
                a.Wait("\"t\":\"hello\"");
                Match icon = null;
                // xwininfo prints an offset and then an absolute position, and the groups take the
                // absolute one. The x value must lie within the tray's 120 pixels at the right
                // edge of the screen.
                Assert.True(App.Until(() => (icon = Regex.Matches(App.Tool("xwininfo", "-root -tree"), @" 24x24\+0\+0 +\+(\d+)\+(\d+)").Cast<Match>()
                    .FirstOrDefault(m => int.Parse(m.Groups[1].Value) >= s[0] - 120)) != null), "no tray icon");
                // Adding 12 aims at the icon's centre, and click 3 is the right button.
                App.Tool("xdotool", "mousemove " + (int.Parse(icon.Groups[1].Value) + 12) + " " + (int.Parse(icon.Groups[2].Value) + 12) + " click 3");
                Assert.True(App.Until(() => App.Tool("xwininfo", "-root -tree").Contains(" 200x80+")), "no menu");
                // The menu has the keyboard: Up goes round to its last item, Çık.
                App.Tool("xdotool", "key Up Return");
                Assert.True(a.P.WaitForExit(15000));
                Assert.EndsWith("kapanış", File.ReadAllLines(Path.Combine(t.Data, "gunluk.txt")).Last());
            }
            finally { tray.Kill(); }
    }
}
