/*
 * xUnit tests that drive the launcher through JavascriptCallback._RemoteActivity as the page
 * would, then check the output, the registry and the game folder. Output meant for the page is
 * captured per test in a StringWriter, and progress states are read from post_progress_state calls
 * with a regex. Download tests run a local HttpListener and poll until a given state appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CefSharp.Wpf;
using Microsoft.Win32;
using Xunit;

// the console and the game folder are shared by all tests
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace samp_online.components.classes.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own capture and its own
        /// callback.
        /// </summary>
        private readonly StringWriter Page = new StringWriter();
        private readonly JavascriptCallback Callback = new JavascriptCallback(new ChromiumActivity(new ChromiumWebBrowser()));
        private readonly string GamePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GTASA");

        public LauncherTests()
        {
            // the page's scripts go to standard output
            Console.SetOut(Page);
            if (Directory.Exists(GamePath)) Directory.Delete(GamePath, true);
        }

        private void Send(params string[] Values)
        {
            // Arguments become a dictionary keyed by position, so ("config-read") gives {"0":
            // "config-read"}.
            Callback._RemoteActivity(Enumerable.Range(0, Values.Length).ToDictionary(i => i.ToString(), i => (object)Values[i]));
        }

        private string[] States()
        {
            // Matches come in output order, and since . stops at a line end, each script line
            // yields one state, so post_progress_state('work') gives work.
            return Regex.Matches(Page.ToString(), @"post_progress_state\('(.*)'\)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        private void WaitFor(string State)
        {
            // After 30 seconds it returns anyway, so a missing state fails the asserts instead of
            // hanging.
            var Until = DateTime.Now.AddSeconds(30);
            while (!States().Contains(State) && DateTime.Now < Until) Thread.Sleep(50);
        }

        // the game-files server: the list at /gamefiles.json, Body at any other address
        private static HttpListener Serve(string List, byte[] Body)
        {
            var Listener = new HttpListener();
            Listener.Prefixes.Add("http://127.0.0.1:18731/");
            Listener.Start();
            Task.Run(() =>
            {
                while (Listener.IsListening)
                {
                    // GetContext blocks until a request arrives, and disposing the listener at the
                    // end of a test's using block ends the loop.
                    var Context = Listener.GetContext();
                    // Every path except /gamefiles.json, such as /build.7z or /new, gets the same
                    // Body.
                    var Bytes = Context.Request.Url.AbsolutePath == "/gamefiles.json" ? Encoding.UTF8.GetBytes(List) : Body;
                    Context.Response.OutputStream.Write(Bytes, 0, Bytes.Length);
                    Context.Response.Close();
                }
            });
            return Listener;
        }

        private static string Entry(string Name, string Directory, int Size, bool Checksum, string Hash)
        {
            // Builds one single-quoted JSON entry. ToLower turns True into the literal true, and
            // ADDRESS points back at Serve's listener.
            return $"{{'NAME': '{Name}', 'DIRECTORY': '{Directory}', 'SIZE': {Size}, 'ADDRESS': 'http://127.0.0.1:18731/{Name}', 'CHECKSUM': {Checksum.ToString().ToLower()}, 'HASH': '{Hash}'}}";
        }

        [Fact]
        public void ConfigReadSendsWhatConfigWriteStored()
        {
            // Passing false means no error when the key is absent, and with nothing stored,
            // config-read sends nothing.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\SampMobile", false);
            Send("config-read");
            Assert.Equal("", Page.ToString());

            Send("config-write", @"O'Neil\x", @"host\'1");
            Send("config-read");
            // Backslashes are doubled and quotes are escaped, so O'Neil\x becomes O\'Neil\\x and
            // host\'1 becomes host\\\'1.
            Assert.Equal(@"config_read('O\'Neil\\x', 'host\\\'1')", Page.ToString().Trim());
        }

        [Fact]
        public void PlayStoresThePlayerAndStartsTheClient()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\SAMP", false);
            Directory.CreateDirectory(GamePath);
            var Client = Path.Combine(GamePath, "samp.exe");
            // The client is a shell script that writes its arguments to a file named arguments,
            // which is read back from the game folder below.
            File.WriteAllText(Client, "#!/bin/sh\necho \"$@\" > arguments\n");
            Process.Start("chmod", $"+x \"{Client}\"").WaitForExit();

            // the closing shutdown can't load WPF under Mono
            Assert.Throws<FileNotFoundException>(() => Send("play", "127.0.0.1", "Player"));
            var Key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SAMP");
            Assert.Equal("Player", Key.GetValue("PlayerName"));
            Assert.Equal(Path.Combine(GamePath, "gta_sa.exe"), Key.GetValue("gta_sa_exe"));
            Assert.Equal("127.0.0.1:7777", File.ReadAllText(Path.Combine(GamePath, "arguments")).Trim());
        }

        [Fact]
        public void FirstDownloadUnpacksTheArchive()
        {
            var Archive = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "build.7z"));
            // GAMESIZE 8 with an empty FILES list leaves the archive as the only download.
            using (Serve("{'GAMESIZE': 8, 'FILES': [], 'ARCHIVE': [" + Entry("build.7z", "", Archive.Length, false, "") + "]}", Archive))
            {
                Send("download");
                WaitFor("end");
            }
            Assert.Equal("unpacked", File.ReadAllText(Path.Combine(GamePath, "data", "readme.txt")));
            Assert.False(File.Exists(Path.Combine(GamePath, "build.7z")));
            // The exact sequence is checked, so adding or reordering a state breaks this test.
            Assert.Equal(new[] { "preparation", "work", "zip", "end" }, States());
        }

        [Fact]
        public void UpdateDownloadsOnlyFilesThatDiffer()
        {
            Directory.CreateDirectory(GamePath);
            foreach (var Name in new[] { "1", "2", "3", "kept", "same", "changed" }) File.WriteAllText(Path.Combine(GamePath, Name), "aaaa");
            // the server's copies hold "bbbb"; HASH is the MD5 of "aaaa" or of "bbbb"
            var List = "{'GAMESIZE': 16, 'ARCHIVE': [], 'FILES': [" + Entry("kept", "", 4, false, "") + ", " + Entry("same", "", 4, true, "74b87337454200d4d33f80c4663dc5e5") + ", "
                + Entry("changed", "", 4, true, "65ba841e01d6db7733e90a5b7f9e6f80") + ", " + Entry("new", "data", 4, false, "") + "]}";
            using (Serve(List, Encoding.UTF8.GetBytes("bbbb")))
            {
                Send("download");
                WaitFor("end");
            }
            // An existing file without a checksum is kept, and a matching hash keeps the local
            // copy. A differing hash fetches the server copy, and a missing file is written under
            // its DIRECTORY.
            Assert.Equal("aaaa", File.ReadAllText(Path.Combine(GamePath, "kept")));
            Assert.Equal("aaaa", File.ReadAllText(Path.Combine(GamePath, "same")));
            Assert.Equal("bbbb", File.ReadAllText(Path.Combine(GamePath, "changed")));
            Assert.Equal("bbbb", File.ReadAllText(Path.Combine(GamePath, "data", "new")));
        }

        [Fact]
        public void DownloadFailuresReachThePage()
        {
            // No listener runs yet, so the reachability probe fails and nothing else is posted.
            Send("download");
            WaitFor("no-internet");
            Assert.Equal(new[] { "no-internet" }, States());

            // a list that can't be read ends in the error state
            Page.GetStringBuilder().Clear();
            using (Serve("not json", new byte[0]))
            {
                Send("download");
                WaitFor("error");
            }
            // The probe succeeds here, so preparation is posted before the unreadable list leads
            // to error.
            Assert.Equal(new[] { "preparation", "error" }, States());
        }
    }
}
