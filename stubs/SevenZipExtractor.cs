// Stand-in for SevenZipExtractor, which is not served here: unpacks 7z archives with SharpCompress.
using System;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;

namespace SevenZipExtractor
{
    public class ArchiveFile : IDisposable
    {
        private readonly SevenZipArchive Archive;

        public ArchiveFile(string Path)
        {
            Archive = SevenZipArchive.Open(Path, null);
        }

        public void Extract(string Folder, bool Overwrite)
        {
            foreach (var Entry in Archive.Entries)
            {
                // keep the archive's folders; skip files that exist unless told to overwrite
                if (Entry.IsDirectory || (!Overwrite && File.Exists(Path.Combine(Folder, Entry.Key)))) continue;
                Entry.WriteToDirectory(Folder, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
            }
        }

        public void Dispose()
        {
            Archive.Dispose();
        }
    }
}
