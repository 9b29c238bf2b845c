// Stand-in for SevenZipSharp, which no registry here serves: the event data and entry type
// that SevenZipExtractor hands to its callers.
using System;

namespace SevenZip
{
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(int percentDone)
        {
            PercentDone = percentDone;
        }

        public int PercentDone { get; }
    }

    public class FileOverwriteEventArgs : EventArgs
    {
    }

    public class ArchiveFileInfo
    {
        public ArchiveFileInfo(string fileName)
        {
            FileName = fileName;
        }

        // The name as stored in the archive, folders included.
        public string FileName { get; }
    }
}
