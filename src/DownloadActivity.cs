/*
 * Network and file helpers for game downloads: probe the configured game-files host, fetch and
 * deserialize JSON, hash a local file, and stream a URL into a destination with progress. Each
 * method takes the caller's HttpClient.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace samp_online.components.classes
{
    public static class DownloadActivity
    {
        public static async Task<bool> GetInternetStatus(HttpClient Client)
        {
            // whether the game-files host replies
            try
            {
                (await Client.GetAsync(ConfigurationManager.AppSettings["GameFiles"], HttpCompletionOption.ResponseHeadersRead)).Dispose();
                // Only the headers are read, so no body is fetched, and any status, even an error
                // code, counts as reachable.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static async Task<object> GetParsedJSON(HttpClient Client, Uri Address)
        {
            return new JavaScriptSerializer().DeserializeObject(await Client.GetStringAsync(Address));
        }

        public static string GetFileMD5Hash(HttpClient Client, string File)
        {
            // lowercase hex, as md5sum prints it
            using (var Hash = MD5.Create())
            using (var Stream = System.IO.File.OpenRead(File))
            {
                // Dropping BitConverter's dashes leaves 32 hex digits for the 16 hash bytes.
                return BitConverter.ToString(Hash.ComputeHash(Stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static async Task DownloadTaskAsync(HttpClient Client, string Address, Stream Destination, IProgress<long> Progress)
        {
            // Disposing Destination here means the caller hands the stream over.
            using (Destination)
            using (var Source = await Client.GetStreamAsync(Address))
            {
                var Buffer = new byte[81920];
                int Read;
                while ((Read = await Source.ReadAsync(Buffer, 0, Buffer.Length)) > 0)
                {
                    await Destination.WriteAsync(Buffer, 0, Read);
                    // Each report is one chunk's size, not a running total. For example, 200000
                    // bytes might report 81920, 81920 and 36160.
                    Progress.Report(Read);
                }
            }
        }
    }
}
