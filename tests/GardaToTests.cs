using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldeFen.Common.Devices.Usb.Windows;
using GardaTo.Properties;
using Ionic.Zip;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace GardaTo.Tests
{
    /// <summary>
    /// GardaTo's window, licence, update checker and collar updater, with the update web server
    /// and collar stand-ins. Dialogs are answered by clicking their buttons, as a user would.
    /// </summary>
    [TestCaseOrderer("GardaTo.Tests.GardaToTests+EndingTheProgramLast", "GardaTo.Tests")]
    public class GardaToTests
    {
        /// <summary>
        /// Done ends every message loop (Application.Exit), and Mono posts the downloads' events
        /// to the first UI thread only: the test that clicks Done runs last.
        /// </summary>
        public class EndingTheProgramLast : ITestCaseOrderer
        {
            /// <summary>
            /// OrderBy on a bool puts false before true and is stable. Other tests keep their
            /// order, and only a method ending in "DoneEndsIt" moves to the end.
            /// </summary>
            public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
            {
                return testCases.OrderBy(t => t.TestMethod.Method.Name.EndsWith("DoneEndsIt"));
            }
        }

        static GardaToTests()
        {
            // The test host is not GardaTo.exe, whose config raises Mono's limit of two
            // connections a host.
            ServicePointManager.DefaultConnectionLimit = 16;
        }

        /// <summary>
        /// The update web server with its packages, and Debug.Config in a new download folder.
        /// </summary>
        static StandIn Web(string program = "1.0.0", int rate = 0, string debugConfig = null)
        {
            // Each call uses a new random folder, so packages downloaded by earlier tests are
            // never counted as already present.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var web = new StandIn("python3", Path.Combine(StandIn.Root, "stubs/web/server.py"), "serving", new[] { Path.Combine(folder, "web"), "--rate", rate.ToString() });
            // The served versions are collar 1.5, handheld firmware 2.1.0, handheld app 1.4.2 and
            // the given program version. Each argument is quoted so paths with spaces stay whole.
            // WaitForExit ensures the packages exist before the program asks for them.
            Process.Start("python3", string.Join(" ", new[] { Path.Combine(StandIn.Root, "stubs/web/packages.py"), Path.Combine(folder, "web"), web.Port.ToString(),
                "1.5", "2.1.0", "1.4.2", program, StandIn.Data("collar-1.5.hex") }.Select(a => "\"" + a + "\""))).WaitForExit();
            VersionCheck.DownloadHome = folder;
            string url = "http://127.0.0.1:" + web.Port + "/";
            File.WriteAllText(Path.Combine(folder, "Debug.Config"), debugConfig ?? "<configuration><appSettings>" +
                "<add key='CollarURL' value='" + url + "CollarVersion.txt'/><add key='FirmwareURL' value='" + url + "Tek20Version.txt'/>" +
                "<add key='AppURL' value='" + url + "ApplicationVersion.txt'/><add key='LodgeURL' value='" + url + "LodgeVersion.txt'/>" +
                "<add key='FileBrowser' value='False'/></appSettings></configuration>");
            // With 0.0.0 as the last downloaded version, every served package counts as new and is
            // downloaded.
            Settings.Default.LastDLAppVersion = Settings.Default.LastDLFirmwareVersion = Settings.Default.LastDLCollarVersion = "0.0.0";
            return web;
        }

        /// <summary>
        /// Clicks the button with that text on the first open window that shows it; returns the
        /// window's texts.
        /// </summary>
        static Task<string> Click(string button)
        {
            // The search runs off the test thread so that thread can keep waiting while a modal
            // dialog blocks the UI thread. It polls every 100 ms and gives up after 30 s with a
            // TimeoutException.
            return Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 30000)
                {
                    // The window list is copied first because clicking can close forms while the
                    // loop is still going over them.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        string texts = null;
                        try
                        {
                            // Controls are read and clicked on the form's own thread. Any
                            // exception from one window only skips it for this pass, and the next
                            // pass tries again.
                            form.Invoke((Action)(() =>
                            {
                                var all = Controls(form).ToList();
                                var b = all.OfType<Button>().FirstOrDefault(x => x.Text == button && x.Visible && x.Enabled);
                                if (b == null) return;
                                // Texts are gathered before the click, while the dialog still
                                // exists. The window title comes first, then every control's text,
                                // joined by "|", which is what the tests' StartsWith checks match.
                                texts = string.Join("|", new[] { form.Text }.Concat(all.Select(c => c.Text)));
                                b.PerformClick();
                            }));
                        }
                        catch (Exception) { }
                        if (texts != null) return texts;
                    }
                    Thread.Sleep(100);
                }
                throw new TimeoutException("no window shows " + button);
            });
        }

        /// <summary>
        /// Walks the whole control tree depth first, parent before children, so buttons inside
        /// panels are found too.
        /// </summary>
        static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (var d in Controls(c)) yield return d;
            }
        }

        static Form _ui;
        static Thread _uiThread;

        /// <summary>
        /// A window on the tests' one UI thread, where the program's own windows run too; started
        /// again after the program ends it.
        /// </summary>
        static Form Ui
        {
            get
            {
                // Done ends every message loop, which ends this thread. The next access therefore
                // starts a new thread with a new form.
                if (_uiThread == null || !_uiThread.IsAlive)
                {
                    var ready = new ManualResetEventSlim();
                    _uiThread = new Thread(() =>
                    {
                        _ui = new Form();
                        // The wait is released only once the form has a handle, because Invoke and
                        // BeginInvoke need one.
                        _ui.HandleCreated += (s, e) => ready.Set();
                        Application.Run(_ui);
                    });
                    _uiThread.SetApartmentState(ApartmentState.STA);
                    // As a background thread, it cannot keep the test host running after the tests
                    // end.
                    _uiThread.IsBackground = true;
                    _uiThread.Start();
                    Assert.True(ready.Wait(30000));
                }
                return _ui;
            }
        }

        static T OnUi<T>(Func<T> read)
        {
            // Invoke blocks until the delegate has run on the UI thread and returns its result as
            // object, which is cast back here.
            return (T)Ui.Invoke(read);
        }

        /// <summary>
        /// Polls every 100 ms and fails the test if the condition is still false after 30 s.
        /// </summary>
        static void WaitUntil(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < 30000, "timed out");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void DecliningTheLicenceEndsTheProgram()
        {
            // Clearing the flag makes the window show the licence dialog.
            Settings.Default.AgreedToLicense = false;
            LodgeAppNoMap window = null;
            // BeginInvoke leaves the test thread free, so Click can answer the licence dialog
            // while the UI thread waits in it.
            var shown = Ui.BeginInvoke((Action)(() => { window = new LodgeAppNoMap(); window.Show(); }));
            Assert.Contains(Strings.LicenseText, Click(Strings.DeclineButtonText).Result);
            WaitUntil(() => OnUi(() => window.IsDisposed));
            // EndInvoke returns only after the posted delegate has finished, and it rethrows
            // anything that delegate threw.
            Ui.EndInvoke(shown);
            Assert.False(Settings.Default.AgreedToLicense);
        }

        [Fact]
        public void AgreeingShowsTheWindowWhichDownloadsTheUpdatesAndDoneEndsIt()
        {
            using (Web())
            {
                Settings.Default.AgreedToLicense = false;
                LodgeAppNoMap window = null;
                Ui.BeginInvoke((Action)(() => { window = new LodgeAppNoMap(); window.Show(); }));
                Click(Strings.AgreeButtonText).Wait();
                Assert.True(Settings.Default.AgreedToLicense);
                Assert.StartsWith(Strings.NoInternetTitle + "|" + Strings.NoInternetText, Click(Strings.OkButtonText).Result);

                WaitUntil(() => OnUi(() => window.DeviceTableTek2Update.Text + window.DeviceTableCollarUpdate.Text) ==
                    Strings.DeviceTableDownloadComplete + Strings.DeviceTableDownloadComplete);
                Assert.Equal("SelbeLio™ Companion App v1.0.0", OnUi(() => window.Text));
                Assert.NotNull(OnUi(() => window.Icon));
                Assert.Equal("1.4.2/2.1.0", OnUi(() => window.DeviceTableTek2Available.Text));
                Assert.Equal("1.5", OnUi(() => window.DeviceTableCollarAvailable.Text));
                // No handheld is plugged in, so its current version shows the empty marker.
                Assert.Equal(Strings.DeviceTableEmpty, OnUi(() => window.DeviceTableTek2Current.Text));
                Assert.Equal("1.4.2", Settings.Default.LastDLAppVersion);
                Assert.True(File.Exists(VersionCheck.GetDLPath(VersionCheck.Type.Firmware)));

                // The thread is kept before clicking Done, because reading Ui afterwards would
                // start a new one.
                var ui = _uiThread;
                Click(Strings.DoneButtonLabel).Wait();
                // Done must end the UI thread's message loop, so the old thread exits.
                Assert.True(ui.Join(10000));
            }
        }

        /// <summary>
        /// Makes a VersionCheck on a UI thread and runs Check there, as the window does, answering
        /// the no-internet box.
        /// </summary>
        static VersionCheck Check(List<string> changes)
        {
            // Check shows the no-internet box, which the Click below answers. By the time Click
            // returns, checker has been assigned on the UI thread.
            VersionCheck checker = null;
            Ui.BeginInvoke((Action)(() =>
            {
                checker = new VersionCheck();
                // The lock is needed because the test thread reads the list while events add to
                // it.
                checker.DLVersionsChanged += (type, update) => { lock (changes) changes.Add(type + ":" + update); };
                checker.Check();
            }));
            Click(Strings.OkButtonText).Wait();
            return checker;
        }

        static bool Seen(List<string> changes, string change)
        {
            lock (changes) return changes.Contains(change);
        }

        [Fact]
        public void DownloadedVersionsAreKeptAndNotDownloadedAgain()
        {
            using (var web = Web())
            {
                var changes = new List<string>();
                Check(changes);
                // Both the collar download and the handheld downloads must have finished before
                // the stored versions are checked.
                WaitUntil(() => Seen(changes, "CollarUpdate:" + Strings.DeviceTableDownloadComplete) && Seen(changes, "TekCancelDL:False"));
                Assert.Equal("1.5", Settings.Default.LastDLCollarVersion);
                Assert.Equal("2.1.0", Settings.Default.LastDLFirmwareVersion);
                Assert.Equal("1.4.2", VersionCheck.GetDLVersion(VersionCheck.Type.App, true).ToString());

                // .NET's limit for a host other than this machine: the four version reads give
                // their connections back.
                ServicePointManager.FindServicePoint(new Uri("http://127.0.0.1:" + web.Port + "/")).ConnectionLimit = 2;
                changes.Clear();
                Check(changes);
                WaitUntil(() => Seen(changes, "CollarCancelDL:False"));
                // The pause gives any late download events time to arrive before checking that
                // none started.
                Thread.Sleep(500);
                lock (changes) Assert.DoesNotContain(changes, c => c.Contains("Downloading"));
                // Versions already downloaded are still shown as available.
                Assert.Contains("TekAvailable:1.4.2/2.1.0", changes);

                // A package that is gone is downloaded again, though its version is the same.
                File.Delete(VersionCheck.GetDLPath(VersionCheck.Type.Collar));
                changes.Clear();
                Check(changes);
                WaitUntil(() => Seen(changes, "CollarUpdate:" + Strings.DeviceTableDownloadComplete) && Seen(changes, "CollarCancelDL:False"));

                // A download that fails is not kept as the downloaded version.
                Settings.Default.LastDLCollarVersion = "1.4";
                // Removing the package from the server makes the collar download fail.
                File.Delete(Path.Combine(VersionCheck.DownloadHome, "web/collar-1.5.zip"));
                changes.Clear();
                Check(changes);
                WaitUntil(() => Seen(changes, "CollarCancelDL:False"));
                Assert.Equal("1.4", Settings.Default.LastDLCollarVersion);
                lock (changes) Assert.DoesNotContain("CollarUpdate:" + Strings.DeviceTableDownloadComplete, changes);
            }
        }

        [Fact]
        public void ACancelledDownloadLeavesNoFile()
        {
            // This is the only caller that passes a --rate other than 0. That value lets the test
            // catch the download while it is still running.
            using (Web(rate: 20000))
            {
                var changes = new List<string>();
                var checker = Check(changes);
                // Cancelling only means something once a handheld download has started.
                WaitUntil(() => changes.Any(c => c.StartsWith("TekUpdate:Downloading")));
                // The app and firmware are the two handheld packages, so both are cancelled.
                checker.CancelDownload(VersionCheck.Type.App, true);
                checker.CancelDownload(VersionCheck.Type.Firmware, true);
                WaitUntil(() => Seen(changes, "TekUpdate:" + Strings.DeviceTableDownloadCanceled) && Seen(changes, "TekCancelDL:False"));
                Assert.Empty(Directory.GetFiles(Path.Combine(VersionCheck.DownloadHome, "ApplicationVersions")));
                Assert.Empty(Directory.GetFiles(Path.Combine(VersionCheck.DownloadHome, "Tek20FirmwareVersions")));
                Assert.Equal("0.0.0", Settings.Default.LastDLAppVersion);
                // With true, GetDLVersion gives display text, here the empty marker. With false,
                // it gives a Version, here 0.0.0.
                Assert.Equal(Strings.DeviceTableEmpty, VersionCheck.GetDLVersion(VersionCheck.Type.App, true));
                Assert.Equal(new Version(0, 0, 0), VersionCheck.GetDLVersion(VersionCheck.Type.App, false));
            }
        }

        [Fact]
        public void ANewerProgramIsOffered()
        {
            // A served program version of 1.1.0 instead of 1.0.0 makes the checker offer the
            // update, which the test accepts with Yes.
            using (Web(program: "1.1.0"))
            {
                Check(new List<string>());
                Assert.StartsWith(Strings.LodgeUpdateAvailableCaption + "|" + Strings.LodgeUpdateAvailableText, Click(Strings.YesButtonText).Result);
            }
        }

        [Fact]
        public void ABadDebugConfigIsReportedAndTheBuiltInAddressesAreUsed()
        {
            using (Web(debugConfig: "<configuration><appSettings><add key='CollarURL' value='x'/></appSettings></configuration>"))
            {
                // Constructing a VersionCheck is enough to read Debug.Config and report the faulty
                // URL.
                Ui.BeginInvoke((Action)(() => new VersionCheck()));
                Assert.StartsWith("Error in Debug.Config|Error reading URL settings from Config file.", Click(Strings.OkButtonText).Result);
            }
        }

        [Fact]
        public void TheCollarUpdaterInstallsTheDownloadedPackage()
        {
            using (var web = Web())
            using (var collar = CollarTests.Collar())
            {
                // The stored version matches the package built below, so the updater uses it.
                Settings.Default.LastDLCollarVersion = "1.5";
                Directory.CreateDirectory(Path.GetDirectoryName(VersionCheck.GetDLPath(VersionCheck.Type.Collar)));
                using (var zip = new ZipFile())
                {
                    // The empty path puts the hex file at the root of the zip.
                    zip.AddFile(StandIn.Data("collar-1.5.hex"), "");
                    zip.Save(VersionCheck.GetDLPath(VersionCheck.Type.Collar));
                }

                var updater = new CollarFirmwareUpdater(Ui);
                var changes = new List<string>();
                updater.CollarChanged += (type, update) => { lock (changes) changes.Add(type + ":" + update); };
                updater.ApplyUpdate();

                // CollarInstall:False marks the end of the install, after the current version has
                // been reported.
                WaitUntil(() => Seen(changes, "CollarInstall:False"));
                Assert.Contains("CollarCurrent:1.5", changes);
                collar.WaitFor("reset, version 1.5");
                var dialog = Click(Strings.DoneButtonLabel).Result;
                Assert.StartsWith(Strings.CollarUpdaterCaption, dialog);
            }
        }

        static readonly string Handheld = Path.Combine(StandIn.Root, "stubs/out/handheld");

        /// <summary>Plugs the handheld stand-in in, or takes it out, in this process's WMI file.</summary>
        static void Plug(params string[] args)
        {
            // UseShellExecute is false so bash inherits this process's environment, including
            // WMI_DESCRIPTION and HANDHELD_ROOT.
            var info = new ProcessStartInfo("bash", Path.Combine(StandIn.Root, "stubs/handheld.sh") + " " + string.Join(" ", args)) { UseShellExecute = false };
            Process.Start(info).WaitForExit();
        }

        static string[] StatusFiles()
        {
            // Files are ordered by write time, with name as a tiebreak, so Last() is the newest
            // status.
            return Directory.GetFiles(Path.Combine(Handheld, "userdata/.sync/status")).OrderBy(f => File.GetLastWriteTimeUtc(f)).ThenBy(f => f).ToArray();
        }

        [Fact]
        public void PluggingInTheHandheldShowsItsVersionsEnablesUpdateAndWritesDontDisconnect()
        {
            // A new WMI file gives this test its own plug state.
            Environment.SetEnvironmentVariable("WMI_DESCRIPTION", Path.GetTempFileName());
            Plug("unplug");
            Directory.CreateDirectory(Path.Combine(Handheld, "userdata/.sync/status"));
            // Old status files are removed, so the last one read below was written by this test.
            Array.ForEach(StatusFiles(), File.Delete);
            // These match the served versions, so only the handheld's own versions decide what to
            // install.
            Settings.Default.LastDLAppVersion = "1.4.2";
            Settings.Default.LastDLFirmwareVersion = "2.1.0";
            var changes = new List<string>();
            var tek = Tek2DeviceChange.GetInstance();
            tek.TekChanged += (type, update) => { lock (changes) changes.Add(type + ":" + update); };
            tek.TekInstallTypeChanged += type => { lock (changes) changes.Add("Type:" + type); };
            tek.StartListening();

            // A handheld taken out before its versions file appears ends the wait for it.
            var stdout = Console.Out;
            var console = new StringWriter();
            Console.SetOut(console);
            string other = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // HANDHELD_ROOT sends the next plug to a different folder. Its versions file is
            // deleted, so the program is left waiting for it.
            Environment.SetEnvironmentVariable("HANDHELD_ROOT", other);
            Plug("plug");
            File.Delete(Path.Combine(other, "userdata/.sync/versions"));
            // Waiting until the program has picked up the other folder ensures the unplug below
            // interrupts that wait.
            WaitUntil(() => Tek2DeviceChange.Tek != null && Tek2DeviceChange.Tek._UserdataPath.StartsWith(other));
            Plug("unplug");
            Environment.SetEnvironmentVariable("HANDHELD_ROOT", null);
            // This line is printed once the interrupted wait gives up. Standard output is restored
            // only afterwards.
            WaitUntil(() => console.ToString().Contains("Found userdata folder."));
            Console.SetOut(stdout);
            // The WMI stand-in polls every 2 s: it sees the handheld gone before it comes back.
            Thread.Sleep(3000);

            // Firmware 2.0.0 is older than the served 2.1.0, so a firmware install is offered. The
            // versions are shown as app/firmware.
            Plug("plug", "2.0.0", "1.4.0");
            WaitUntil(() => Seen(changes, "TekCurrent:1.4.0/2.0.0"));
            Assert.Contains("TekInstall:True", changes);
            Assert.Contains("Type:Firmware", changes);
            // Device paths end in a backslash.
            Assert.Equal(Path.Combine(Handheld, "tek2") + "\\", Tek2DeviceChange.Tek._Tek2Path);
            // The newest status file holds 1, which is what DontDisconnect writes.
            Assert.Equal("1", File.ReadAllText(StatusFiles().Last()).Trim());
            Plug("unplug");
        }

        [Fact]
        public void UpdateCopiesTheDownloadedPackageOntoTheHandheld()
        {
            using (Web())
            {
                Settings.Default.LastDLAppVersion = "1.4.2";
                string package = VersionCheck.GetDLPath(VersionCheck.Type.App);
                Directory.CreateDirectory(Path.GetDirectoryName(package));
                // The package is 3,000,000 bytes of repeating 0–255, so a partial or shifted copy
                // would not compare equal.
                File.WriteAllBytes(package, Enumerable.Range(0, 3000000).Select(i => (byte)i).ToArray());
                Plug("plug");
                string target = Path.Combine(Handheld, "tek2/updateApp1.4.2.zip");
                // A stale file already at the target must be overwritten by the new package.
                File.WriteAllText(target, "an older package");
                // The device is set directly instead of waiting for plug detection.
                Tek2DeviceChange.Tek = new Tek2Device(Path.Combine(Handheld, "tek2") + "\\", Path.Combine(Handheld, "userdata") + "\\");

                var updater = new Tek20Updater(Ui);
                updater.TekInstallTypeChanged(Tek20Updater.UpdateType.App);
                updater.ApplyUpdate();
                var dialog = Click(Strings.DoneButtonLabel).Result;
                Assert.StartsWith(Strings.TekFirmwareUpdaterCaption, dialog);
                Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(target));
                // The temporary package name must not remain anywhere on the handheld.
                Assert.Empty(Directory.GetFiles(Handheld, "_tmp_file_update_pkg.zip", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void TheInstalledVersionsChooseTheUpdateFirmwareFirst()
        {
            Settings.Default.LastDLAppVersion = "1.4.2";
            Settings.Default.LastDLFirmwareVersion = "2.1.0";
            var tek = Tek2DeviceChange.GetInstance();
            var changes = new List<string>();
            tek.TekChanged += (type, update) => { if (type == Tek2DeviceChange.TekRefreshType.TekInstall) changes.Add(update.ToString()); };
            tek.TekInstallTypeChanged += type => changes.Add(type.ToString());
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
            Directory.CreateDirectory(folder + ".sync");

            // With no versions file, or one holding only blanks, the result is the unknown-version
            // text.
            Assert.Equal(Strings.UnknownVersion, tek.readVersion(folder));
            File.WriteAllText(folder + ".sync/versions", " \n");
            Assert.Equal(Strings.UnknownVersion, tek.readVersion(folder));
            File.WriteAllText(folder + ".sync/versions", "2.0.0\r\n1.4.0\r\n");
            // CRLF line endings are accepted. The first line is firmware and the second is app,
            // and they are returned as app/firmware.
            Assert.Equal("1.4.0/2.0.0", tek.readVersion(folder));
            File.WriteAllText(folder + ".sync/versions", "2.1.0\n1.4.0\n");
            Assert.Equal("1.4.0/2.1.0", tek.readVersion(folder));
            File.WriteAllText(folder + ".sync/versions", "2.1.0\n1.4.2\n");
            Assert.Equal("1.4.2/2.1.0", tek.readVersion(folder));
            // Each read raises TekInstall and, when an install is needed, an install type. Unknown
            // versions and 2.0.0 both count as firmware. With firmware 2.1.0 and app 1.4.0, app is
            // chosen. With 2.1.0 and 1.4.2, only False is raised, with no install type.
            Assert.Equal(new[] { "True", "Firmware", "True", "Firmware", "True", "Firmware", "True", "App", "False" }, changes);
        }

        [Fact]
        public void StatusFilesAreNumberedInTurn()
        {
            Plug("plug");
            Array.ForEach(StatusFiles(), File.Delete);
            Tek2DeviceChange.Tek = new Tek2Device(Path.Combine(Handheld, "tek2") + "\\", Path.Combine(Handheld, "userdata") + "\\");
            var tek = Tek2DeviceChange.GetInstance();
            // DontDisconnect then SafeToDisconnect are written, and their contents "1" and "2" are
            // checked in write order.
            tek.WriteToStatus(Tek2DeviceChange.TekStatus.DontDisconnect);
            tek.WriteToStatus(Tek2DeviceChange.TekStatus.SafeToDisconnect);

            var files = StatusFiles().Select(Path.GetFileName).ToArray();
            Assert.Equal(2, files.Length);
            // Each name is a 36-character hex-and-dash prefix, a dash, a number and ".ssf". The
            // numbers must count up by one.
            var numbers = files.Select(f => System.Text.RegularExpressions.Regex.Match(f, @"^[0-9a-f-]{36}-(\d+)\.ssf$")).ToArray();
            Assert.All(numbers, m => Assert.True(m.Success));
            Assert.Equal(int.Parse(numbers[0].Groups[1].Value) + 1, int.Parse(numbers[1].Groups[1].Value));
            Assert.Equal(new[] { "1", "2" }, StatusFiles().Select(f => File.ReadAllText(f).Trim()));
        }
    }
}
