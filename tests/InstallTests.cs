/*
 * Runs the real installer under Mono with a throwaway HOME and install root, drives its dialogs
 * with keys and clicks, then reads the results back from the file system and from Mono's registry
 * folders. A test run first starts the wizard; after the wizard it starts the installed copy,
 * which shares the test's standard input and output, so every test ends by sending "restart" and
 * waiting for that output to close. Installed state is checked by file presence, write times and
 * byte equality of the exe, and by the Run, Uninstall and link-scheme values.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The installer runs here with TALKIE_INSTALL_ROOT (a test root; its registry names end in "-test").
public class InstallTests
{
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The test root makes the installer use registry names that end in "-test", so this key never
    /// matches a real install's key.
    /// </summary>
    const string Uninst = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lordanex-test";

    // Mono keeps HKCU as a folder per key under HOME, with the values in values.xml.
    static string RegFile(Temp t, string key) { return t.Path2(new[] { ".mono", "registry", "CurrentUser" }.Concat(key.ToLowerInvariant().Split('\\')).Concat(new[] { "values.xml" }).ToArray()); }

    /// <summary>
    /// Returns null both when the key's values.xml does not exist and when it has no value of that
    /// name; an empty name reads a key's default value.
    /// </summary>
    static string Reg(Temp t, string key, string name)
    {
        string f = RegFile(t, key);
        var v = File.Exists(f) ? XDocument.Load(f).Root.Elements("value").FirstOrDefault(e => (string)e.Attribute("name") == name) : null;
        return v == null ? null : v.Value;
    }

    /// <summary>
    /// A name and value pair, passed straight into App's env list so the installer uses the test
    /// root.
    /// </summary>
    static string[] Root(Temp t) { return new[] { "TALKIE_INSTALL_ROOT", t.Path2("root") }; }
    /// <summary>
    /// Where the installer puts the exe under the test root; the tests poll for it and compare its
    /// bytes.
    /// </summary>
    static string Exe(Temp t) { return t.Path2("root", "Programs", "Lordanex", "Lordanex.exe"); }

    // The installed copy shares this run's standard input and output: "restart" ends it as well.
    static void QuitInstalledCopy(App a)
    {
        // The installed copy ends on the same message as the wizard's process.
        a.Send("restart");
        // Waiting for the wizard's process to exit is not enough, because the installed copy still
        // holds the output open; output closing means every copy has ended.
        a.WaitClosed();
    }

    [Fact]
    public void First_run_wizard_installs_registers_and_opens_the_installed_copy()
    {
        // Both states of the first wizard option are covered, each in its own HOME.
        foreach (bool autostart in new[] { true, false })
            using (var t = new Temp())
            using (var a = new App(t, env: Root(t)))
            {
                // The first option, "start at login", sits 24 px in and 118 px down; it starts on.
                if (!autostart) { Thread.Sleep(2000); a.Click("Lordanex", 33, 132); }
                // The first Return starts the install; the window title stays the same, so success
                // is judged by the exe appearing rather than by the window going away.
                a.Key("Lordanex", "Return", () => File.Exists(Exe(t)));
                // The second Return closes the final page, which lets the installed copy start and
                // say hello.
                a.Key("Lordanex", "Return");
                // The installed copy's hello reports noAutostart as the opposite of the option:
                // with the option left on it reads false.
                Assert.Contains("\"installed\":true,\"noAutostart\":" + (!autostart).ToString().ToLowerInvariant(), a.Wait("\"t\":\"hello\""));
                // The Run value appears only when start at login was kept on, and then it starts
                // the exe with --tray.
                Assert.Equal(autostart ? "\"" + Exe(t) + "\" --tray" : null, Reg(t, Run, "Lordanex-test"));
                Assert.Equal("\"" + Exe(t) + "\" --uninstall", Reg(t, Uninst, "UninstallString"));
                QuitInstalledCopy(a);
            }
    }

    [Fact]
    public void Cancelling_the_wizard_writes_nothing()
    {
        using (var t = new Temp())
        {
            using (var a = new App(t, env: Root(t)))
            {
                // Escape on the first page cancels the wizard, which must then exit by itself.
                a.Key("Lordanex", "Escape");
                Assert.True(a.P.WaitForExit(10000));
            }
            // Nothing at all may remain in the temporary HOME: no install root, no data folder and
            // no Mono registry.
            Assert.Empty(Directory.GetFileSystemEntries(t.Dir));
        }
    }

    [Fact]
    public void An_older_install_is_replaced_and_an_equal_one_only_launched()
    {
        // With older true an old build is preinstalled and must be overwritten; with false the
        // same build is preinstalled and must be left untouched.
        foreach (bool older in new[] { true, false })
            using (var t = new Temp())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Exe(t)));
                File.Copy(older ? App.OldExe : Path.Combine(App.Bin, "Chatkie.exe"), Exe(t));
                // A fixed past write time marks the preinstalled file, so a rewrite shows up as a
                // changed time.
                var stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(Exe(t), stamp);
                using (var a = new App(t, env: Root(t)))
                {
                    // Either way the copy that says hello is installed and reports this build's
                    // version.
                    Assert.Contains("\"ver\":\"1.0.0\"", a.Wait("\"t\":\"hello\",", "\"installed\":true"));
                    QuitInstalledCopy(a);
                }
                // The write time changes exactly when the preinstalled build was older.
                Assert.Equal(older, File.GetLastWriteTimeUtc(Exe(t)) != stamp);
                // In both cases the installed file ends up byte for byte the same as this build.
                Assert.Equal(File.ReadAllBytes(Path.Combine(App.Bin, "Chatkie.exe")), File.ReadAllBytes(Exe(t)));
            }
    }

    [Fact]
    public void A_talkie_install_is_taken_over()
    {
        using (var t = new Temp())
        {
            // A legacy install under its own folder, plus a Run value in the same values.xml form
            // that Mono writes, stands for an install by the older name.
            string legacy = t.Path2("root", "Programs", "Talkie", "Talkie.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(legacy));
            File.Copy(App.OldExe, legacy);
            Directory.CreateDirectory(Path.GetDirectoryName(RegFile(t, Run)));
            new XElement("values", new XElement("value", new XAttribute("name", "Talkie-test"), new XAttribute("type", "string"), "\"" + legacy + "\" --tray")).Save(RegFile(t, Run));
            using (var a = new App(t, env: Root(t)))
            {
                a.Wait("\"t\":\"hello\",", "\"installed\":true");
                // The Run value is moved to the new name and points at the new exe with --tray.
                Assert.Equal("\"" + Exe(t) + "\" --tray", Reg(t, Run, "Lordanex-test"));
                Assert.Null(Reg(t, Run, "Talkie-test"));
                // The legacy folder may be deleted after hello, so this polls for it.
                Assert.True(App.Until(() => !Directory.Exists(Path.GetDirectoryName(legacy))), "Talkie folder stayed");
                QuitInstalledCopy(a);
            }
        }
    }

    [Fact]
    public void Uninstall_asks_twice_and_keeps_or_deletes_the_data()
    {
        // The second dialog answered with Escape keeps the data folder; answered with Return it
        // deletes it.
        foreach (bool deleteData in new[] { false, true })
            using (var t = new Temp())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Exe(t)));
                File.Copy(Path.Combine(App.Bin, "Chatkie.exe"), Exe(t));
                // A start of the installed copy registers it; the Run value is the one the wizard would write.
                using (var a = new App(t, exe: Exe(t), env: Root(t))) { a.Wait("\"t\":\"hello\""); a.Send("autostart|1"); a.Quit(); }
                // Both values must exist beforehand, or the checks after uninstalling would pass
                // without the uninstaller doing anything.
                Assert.NotNull(Reg(t, Uninst, "DisplayName"));
                Assert.NotNull(Reg(t, Run, "Lordanex-test"));
                using (var a = new App(t, new[] { "--uninstall" }, Exe(t), Root(t)))
                {
                    // The first Return confirms uninstalling.
                    a.Key("Lordanex", "Return");
                    a.Key("Lordanex", deleteData ? "Return" : "Escape");
                    // The running exe cannot delete itself: the last dialog offers its folder.
                    a.Key("Lordanex", "Escape");
                    Assert.True(a.P.WaitForExit(10000));
                }
                // Both registrations are gone whatever was chosen for the data.
                Assert.Null(Reg(t, Uninst, "DisplayName"));
                Assert.Null(Reg(t, Run, "Lordanex-test"));
                Assert.Equal(!deleteData, Directory.Exists(t.Data));
            }
    }

    [Fact]
    public void An_install_without_a_test_root_registers_the_chatkie_and_talkie_links()
    {
        // SOHBETCI_DATA is removed and no test root is set, so the installer uses its default
        // places under the temporary HOME; TALKIE_NO_UPDATE is set to 1.
        using (var t = new Temp())
        using (var a = new App(t, env: new[] { "SOHBETCI_DATA", null, "TALKIE_NO_UPDATE", "1" }))
        {
            string exe = t.Path2(".local", "share", "Programs", "Lordanex", "Lordanex.exe");
            a.Key("Lordanex", "Return", () => File.Exists(exe));
            a.Key("Lordanex", "Return");
            a.Wait("\"t\":\"hello\",", "\"installed\":true");
            // Both link schemes must open the installed exe with --link and the link as one quoted
            // argument, read from each command key's default value.
            foreach (string scheme in new[] { "chatkie", "talkie" })
                Assert.Equal("\"" + exe + "\" --link \"%1\"", Reg(t, @"Software\Classes\" + scheme + @"\shell\open\command", ""));
            QuitInstalledCopy(a);
        }
    }
}
