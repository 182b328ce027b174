/*
 * Turns commands from the embedded Chromium page into native actions: entry 0 of the received
 * object picks the action and later entries carry its arguments. Window actions go through the
 * shared ChromiumActivity, and settings are read from and written to keys under HKCU\SOFTWARE.
 * Results go back to the page by running its JavaScript functions, such as config_read,
 * post_progress and post_progress_state. The play action stores the executable path and player
 * name, then starts the client and waits for it to exit. The download action runs on a background
 * task that checks connectivity, fetches a file list, then downloads or verifies each file while
 * reporting throttled progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using MessageBox = System.Windows.Forms.MessageBox;

using Microsoft.Win32;
using SevenZipExtractor;

namespace samp_online.components.classes
{
    public class JavascriptCallback
    {
        /// <summary>
        /// Shared with the rest of the window code; every action that talks to the page or the
        /// window goes through it.
        /// </summary>
        private readonly ChromiumActivity Chromium;

        public JavascriptCallback(ChromiumActivity Chromium)
        {
            this.Chromium = Chromium;
        }

        public void _RemoteActivity(Dictionary<string, object> ReceivedObject)
        {
            if (ReceivedObject is null) return;
            var ReceivedVariables = ReceivedObject.ToDictionary(k => int.Parse(k.Key), k => k.Value is null ? "" : k.Value.ToString());

            // A command that matches no case falls through and does nothing.
            switch (ReceivedVariables[0])
            {
                /// Title Bar Buttons
                case "close":
                    {
                        // close the main window
                        Chromium.ShutdownChromium();
                        break;
                    }
                case "initialize":
                    {
                        // initialize the main window
                        Chromium.InitializeWindow();
                        break;
                    }

                /// Client Methods
                case "config-read":
                    {
                        // read stored game client data from the registry
                        var RootKey = Registry.CurrentUser.OpenSubKey("SOFTWARE");
                        // Both opens use ?. so a missing key leads to the break below, and the
                        // page then gets no config_read call.
                        RootKey = RootKey?.OpenSubKey("SampMobile");
                        if (RootKey is null) break;

                        // Backslashes are doubled and single quotes escaped so each value fits
                        // inside a single-quoted JavaScript string. For example C:\Games becomes
                        // C:\\Games. If NAME is missing, Name is null and the interpolation
                        // inserts an empty string.
                        var Name = ((string)RootKey.GetValue("NAME"))?.Replace(@"\", @"\\").Replace("'", @"\'");
                        var Path = ((string)RootKey.GetValue("PATH")).Replace(@"\", @"\\").Replace("'", @"\'");
                        Chromium.GetBrowser().ExecuteScriptAsync($@"config_read('{Name}', '{Path}')");
                        RootKey.Close();
                        break;
                    }
                case "config-write":
                    {
                        // write game client data to the registry
                        var RootKey = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
                        // CreateSubKey makes sure the subkey exists before it is reopened writable
                        // on the next line; Close releases the handle CreateSubKey returns.
                        RootKey.CreateSubKey("SampMobile").Close();
                        var SubKey = RootKey.OpenSubKey("SampMobile", true);
                        // Entry 1 is stored as NAME and entry 2 as PATH, the same pair config-read
                        // sends back.
                        SubKey.SetValue("NAME", ReceivedVariables[1], RegistryValueKind.String);
                        SubKey.SetValue("PATH", ReceivedVariables[2], RegistryValueKind.String);
                        SubKey.Close();
                        RootKey.Close();
                        break;
                    }
                case "collapse":
                    {
                        // minimize the main window
                        Chromium.CollapseWindow();
                        break;
                    }
                case "browser":
                    {
                        // open a default browser with a url
                        Process.Start(ReceivedVariables[1]);
                        break;
                    }
                case "play":
                    {
                        // set the values in the registry and direct connect
                        var gta_sa = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GTASA");
                        // Both values are written before the process starts, so the launched
                        // executable can read them from this key.
                        var RootKey = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
                        RootKey.CreateSubKey("SAMP").Close();
                        var SubKey = RootKey.OpenSubKey("SAMP", true);
                        SubKey.SetValue("gta_sa_exe", Path.Combine(gta_sa, "gta_sa.exe"), RegistryValueKind.String);
                        SubKey.SetValue("PlayerName", ReceivedVariables[2], RegistryValueKind.String);
                        SubKey.Close();
                        RootKey.Close();
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = Path.Combine(gta_sa, "samp.exe"),
                            Arguments = ReceivedVariables[1] + ":7777",
                            WorkingDirectory = gta_sa,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        })?.WaitForExit();
                        Chromium.ShutdownChromium();
                        break;
                    }
                
                /// Download Methods
                case "download":
                    {
                        // download the game assets and extract them
                        var Client = new HttpClient();
                        // The task is not awaited, so the handler returns at once; success,
                        // failure and cleanup are all handled inside the task and its
                        // continuation.
                        _ = Task.Run(
                            async delegate
                            {
                                if (!await DownloadActivity.GetInternetStatus(Client))
                                {
                                   Chromium.GetBrowser().ExecuteScriptAsync("post_progress_state('no-internet')");
                                   return;
                                }
                                Chromium.GetBrowser().ExecuteScriptAsync("post_progress_state('preparation')");
                                dynamic GameData = await DownloadActivity.GetParsedJSON(Client, new Uri(System.Configuration.ConfigurationManager.AppSettings["GameFiles"]));
                                var AppPath = AppDomain.CurrentDomain.BaseDirectory;
                                var ClientPath = Path.Combine(AppPath, "GTASA");
                                // The total size from the manifest is the progress denominator
                                // while verifying individual files.
                                long GameSize = (long)GameData["GAMESIZE"];
                                long BytesRead = 0;
                                // A warm start needs the client folder to hold more than five
                                // files at its top level. It then walks FILES to check each file
                                // one by one; otherwise it downloads the ARCHIVE entries.
                                bool WarmStart = Directory.Exists(ClientPath) && new DirectoryInfo(ClientPath).GetFiles().Length > 5;
                                Chromium.GetBrowser().ExecuteScriptAsync("post_progress_state('work')");
                                foreach (var GameFile in WarmStart ? GameData["FILES"]: GameData["ARCHIVE"])
                                {
                                    // On a cold start the denominator becomes the current archive
                                    // entry's size.
                                    if (!WarmStart) GameSize = (long)GameFile["SIZE"];
                                    string FileDirectory = Path.Combine(ClientPath, GameFile["DIRECTORY"]);
                                    string FilePath = Path.Combine(FileDirectory, GameFile["NAME"]);
                                    if (!Directory.Exists(FileDirectory))
                                    {
                                        Directory.CreateDirectory(FileDirectory);
                                    }

                                    // Each file gets its own reporter. BytesRead is shared by all
                                    // of them and updated with Interlocked because the callbacks
                                    // can run on other threads.
                                    var Progress = new Progress<long>();
                                    var ProgressEventDelay = DateTime.Now;
                                    Progress.ProgressChanged += (s, e) =>
                                    {
                                        Interlocked.Add(ref BytesRead, e);
                                        // Progress reaches the page at most once every 250 ms. For
                                        // example, with 52428800 of 104857600 bytes read, it sends
                                        // '50', '50', '100': percent, MiB done and MiB total.
                                        if (ProgressEventDelay < DateTime.Now)
                                        {
                                            Chromium.GetBrowser().ExecuteScriptAsync(String.Format("post_progress('{0}', '{1}', '{2}')",
                                                ((float)BytesRead / GameSize * 100).ToString("n0"), (BytesRead / 1024 / 1024), (GameSize / 1024 / 1024)));
                                            ProgressEventDelay = DateTime.Now + TimeSpan.FromMilliseconds(250);
                                        }
                                    };

                                    var FileInfo = new FileInfo(FilePath);
                                    if (FileInfo.Exists)
                                    {
                                        // An existing file is skipped when its size matches and
                                        // either no checksum is required or its MD5 equals HASH.
                                        // Its bytes are still reported so the percentage counts
                                        // them.
                                        if (FileInfo.Length == GameFile["SIZE"])
                                        {
                                            if (!GameFile["CHECKSUM"])
                                            {
                                                ((IProgress<long>)Progress).Report(FileInfo.Length);
                                                continue;
                                            }
                                            else if (GameFile["HASH"] == DownloadActivity.GetFileMD5Hash(Client, FilePath))
                                            {
                                                ((IProgress<long>)Progress).Report(FileInfo.Length);
                                                continue;
                                            }
                                        }
                                    }
                                    // Any other file is downloaded again; FileMode.Create
                                    // truncates a partial or mismatched copy.
                                    await DownloadActivity.DownloadTaskAsync(Client, (string)GameFile["ADDRESS"], new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.None), Progress);
                                }

                                // Only a cold start extracts the downloaded archive into the
                                // client folder, and the archive is deleted afterwards.
                                if (!WarmStart && File.Exists(Path.Combine(ClientPath, "build.7z")))
                                {
                                    Chromium.GetBrowser().ExecuteScriptAsync("post_progress_state('zip')");
                                    using (var arch = new ArchiveFile(Path.Combine(ClientPath, "build.7z")))
                                    {
                                        arch.Extract(ClientPath, false);
                                    }
                                    File.Delete(Path.Combine(ClientPath, "build.7z"));
                                }
                                Chromium.GetBrowser().ExecuteScriptAsync("post_progress_state('end')");
                            }
                        ).ContinueWith(Download =>
                        {
                            // release the client, and tell the page when the download failed
                            Client.Dispose();
                            // Exception is set when any step in the task threw, such as the
                            // manifest request, a download or the extraction, and the page is then
                            // told the download failed.
                            if (Download.Exception != null) Chromium.GetBrowser().ExecuteScriptAsync("post_progress_state('error')");
                        });
                        break;
                    }
            }
        }
    }
}
