// Stand-in for SevenZipSharp, which no registry here serves: it reads zip archives through
// System.IO.Compression, and only checks that 7z.dll is there.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SevenZip
{
    public class SevenZipExtractor : IDisposable
    {
        private readonly ZipArchive archive;

        public SevenZipExtractor(string archiveFullName)
        {
            archive = new ZipArchive(File.OpenRead(archiveFullName), ZipArchiveMode.Read);
        }

        public event EventHandler<ProgressEventArgs> Extracting;

        public event EventHandler<FileOverwriteEventArgs> FileExists;

        public event EventHandler<EventArgs> ExtractionFinished;

        public bool PreserveDirectoryStructure { get; set; }

        public IEnumerable<ArchiveFileInfo> ArchiveFileData
        {
            get { return archive.Entries.Select(entry => new ArchiveFileInfo(entry.FullName)); }
        }

        public static void SetLibraryPath(string libraryPath)
        {
            // Nothing is loaded: the zip work needs no native code, but a missing library still fails.
            if (!File.Exists(libraryPath))
                throw new FileNotFoundException("7z library not found: " + libraryPath, libraryPath);
        }

        public void ExtractArchive(string directory)
        {
            var entries = archive.Entries;
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                var target = Path.Combine(directory, PreserveDirectoryStructure ? entry.FullName : entry.Name);

                // A folder entry ends in a separator, so this creates the folder itself.
                Directory.CreateDirectory(Path.GetDirectoryName(target));

                if (entry.Name.Length > 0)
                {
                    if (File.Exists(target))
                        FileExists?.Invoke(this, new FileOverwriteEventArgs());

                    using (var source = entry.Open())
                    using (var file = File.Create(target))
                    {
                        source.CopyTo(file);
                    }
                }

                Extracting?.Invoke(this, new ProgressEventArgs((i + 1) * 100 / entries.Count));
            }

            // Raised only after every entry is written: the caller relaunches the program on it.
            ExtractionFinished?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
