/*
 * Waits on a background task, polling every 800 ms, until no process named "OneCommander" is
 * running. It then swaps the waiting message for a progress bar and extracts update.zip from the
 * updater's own folder into that same folder, using the 7z.dll found there. Extraction runs on a
 * separate thread only after every archive entry is checked to resolve inside that folder.
 * Progress and completion events are sent back to the UI thread, which restarts onecommander.exe
 * and closes the window. Failures show a message box and close the window.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using SevenZip;
using System.Windows.Threading;

namespace OneCommanderUpdater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // WaitAndUpdate is async void, so the constructor returns at its first await and the
            // window appears while the wait continues.
            WaitAndUpdate();
        }

        async void WaitAndUpdate()
        {
            await Task.Run(() => WaitForOCToClose());

            // The continuation after the await resumes on the WPF UI thread, so the controls can
            // be changed directly here.
            WaitingMessage.Visibility = Visibility.Collapsed;
            pb.Visibility = Visibility.Visible;

            Unpack();
        }

        async Task WaitForOCToClose()
        {
            Process[] proc = null;

            // proc starts as null so the loop always queries at least once, and it exits only when
            // the query returns an empty array.
            while (proc == null || proc.Length > 0)
            {
                proc = Process.GetProcessesByName("OneCommander");

                if (proc.Length > 0)
                    await Task.Delay(800);
            }
        }

        void Unpack()
        {
            var location = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            var archiveFullPath
                = Path.Combine(location, "update.zip");

            var sevenZipLib = Path.Combine(
                location,
                "7z.dll");

            try
            {
                SevenZipExtractor.SetLibraryPath(sevenZipLib);
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to set 7z library path. Is 7z.dll missing?");
                Close();
                return;
            }

            Thread t = new Thread(() => {
                try
                {
                    using (var sze = new SevenZipExtractor(archiveFullPath))
                    {
                        sze.PreserveDirectoryStructure = true;
                        sze.Extracting += sze_Extracting;
                        sze.FileExists += Sze_FileExists;
                        sze.ExtractionFinished += sze_ExtractionFinished;

                        // All entries are checked before anything is written, so one bad entry
                        // aborts the update without partially extracting it.
                        foreach (var entry in sze.ArchiveFileData)
                        {
                            if (!IsInsideFolder(location, entry.FileName))
                                throw new InvalidDataException("Update archive contains an entry outside the install folder: " + entry.FileName);
                        }

                        sze.ExtractArchive(location);
                    }
                }
                catch(Exception e)
                {
                    Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(e.Message);
                        Close();
                    }));
                }
            });
            // This is a foreground thread, so it keeps the process alive until extraction ends
            // even if the window closes.
            t.IsBackground = false;
            t.Start();
        }

        private static bool IsInsideFolder(string folder, string entryName)
        {
            // The trailing separator stops a sibling such as C:\AppOld from matching C:\App. An
            // entry such as ..\x.dll under C:\App\ resolves to C:\x.dll and fails the prefix test.
            var basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(Path.Combine(basePath, entryName ?? string.Empty));
            return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private void Sze_FileExists(object sender, FileOverwriteEventArgs e)
        {
        }

        void sze_ExtractionFinished(object sender, EventArgs e)
        {
            // Invoke blocks the extraction thread until the program has been started and the
            // window has closed.
            Dispatcher.Invoke(new Action(() =>
            {
                StartOC();
                Close();
            }));
        }

        void sze_Extracting(object sender, ProgressEventArgs e)
        {
            // BeginInvoke at Background priority lets extraction continue without waiting for each
            // progress-bar update to be drawn.
            Dispatcher?.BeginInvoke(new Action(() =>
            {
                pb.Value = e.PercentDone;
            }), DispatcherPriority.Background);
        }

        void StartOC()
        {
            try
            {
                Process.Start(
                    Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "onecommander.exe"));
            }
            catch (Exception error)
            {
                MessageBox.Show("Couldn't automatically start One Commander." + Environment.NewLine + error.Message + Environment.NewLine + "Run it manually.");
            }
        }
    }
}
