/*
 * Runs a game launcher window that first checks whether the launcher itself has a newer build,
 * then fetches a patch list from the server and brings local game files in line with it before
 * enabling Play. The update check and the patch-list load run off the UI thread, so every control
 * change goes through Dispatcher.Invoke. The patch list gives a version marker, directories to
 * create and file|hash entries. Each entry is hashed locally, and only mismatched files are
 * downloaded, at most three at a time, through one shared HttpClient. Concurrent downloads share a
 * progress table under _displayLock, which picks the file shown on the single file bar, and a
 * counter under _lock, which drives the total bar. When every file verifies, an empty marker file
 * named after the version is written under maj so the next launch skips checking, and Repair
 * deletes that marker to start over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression; 
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using Patcher.Localization;


namespace Patcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Compared as a whole string with the version field of update.txt, so any difference, not
        /// only a higher one, leads to the launcher download. It is also shown in the version
        /// label.
        /// </summary>
        private const string Versionning = "h1n1-adwj3-1000";
        /// <summary>
        /// Shared settings source for the server base URL, the patch list path, the game binary and
        /// the links. Every request URL is built by appending to PatchURL.
        /// </summary>
        private static Config OConfig = new Config();
        /// <summary>
        /// Patch entries keyed by their position among the file lines of the patch list, starting
        /// at 0. Download tasks and the progress table refer to files by this key.
        /// </summary>
        private Dictionary<int, PatchList> LstPatchlist = new Dictionary<int, PatchList>();
        private static bool Patched { get; set; }
        /// <summary>
        /// Count of finished files, whether skipped as matching or downloaded and verified. It is
        /// incremented only inside a lock on _lock and fed to the total progress bar.
        /// </summary>
        private static int CurrentFile { get; set; }
        /// <summary>
        /// Byte count and time of the previous speed sample in EventDownloadProgres. The next
        /// sample measures the difference from these.
        /// </summary>
        private long lastBytes = 0;
        private DateTime lastSpeedCheck = DateTime.Now;
        /// <summary>
        /// Recent speed samples in bytes per second. EventDownloadProgres keeps at most ten of them
        /// and shows their average.
        /// </summary>
        private Queue<double> speedSamples = new Queue<double>();
        private const int SpeedAveragingSeconds = 3;
        /// <summary>
        /// First line of the last loaded patch list. It names the marker file under maj that
        /// StartGame writes and Repair deletes.
        /// </summary>
        private string CurrentVersion = "";
        /// <summary>
        /// Limits concurrent file downloads to three. Every download task waits here before doing
        /// any work and releases in its finally block.
        /// </summary>
        private readonly SemaphoreSlim _downloadSemaphore = new SemaphoreSlim(3, 3);
        /// <summary>
        /// Guards increments of CurrentFile so that concurrent completions each report a distinct
        /// count.
        /// </summary>
        private readonly object _lock = new object();
        private int _activeDownloads = 0;
        /// <summary>
        /// Key of the file currently drawn on the file progress bar, or -1 when none is drawn.
        /// </summary>
        private int _displayedFileIndex = -1;
        /// <summary>
        /// Guards _fileProgress and _displayedFileIndex. Every call to UpdateDisplayedFile is made
        /// while this lock is held.
        /// </summary>
        private readonly object _displayLock = new object();
        /// <summary>
        /// Progress of each file being downloaded: bytes received, expected total (0 until known)
        /// and the time of the last change. An entry is added when a download starts and removed
        /// when it succeeds or fails.
        /// </summary>
        private readonly Dictionary<int, (long Received, long Total, DateTime LastUpdate)> _fileProgress = 
            new Dictionary<int, (long Received, long Total, DateTime LastUpdate)>();
        /// <summary>
        /// One client serves all requests, created once in the static constructor so downloads
        /// reuse connections.
        /// </summary>
        private static readonly HttpClient _httpClient;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// True between opening the language popup and the next input-priority dispatcher pass;
        /// ToggleLangMenu ignores clicks while it is set.
        /// </summary>
        private bool _langPopupOpening = false;

        static MainWindow()
        {
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromMinutes(10);
            // No-cache asks intermediaries for fresh responses, matching the timestamp query
            // strings added to each URL.
            _httpClient.DefaultRequestHeaders.CacheControl = 
                new CacheControlHeaderValue() { NoCache = true };
        }

        public MainWindow()
        {
            InitializeComponent();

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Left and Top are also set explicitly, centring the window on the primary screen from
            // its designed size.
            this.Left = (SystemParameters.PrimaryScreenWidth - this.Width) / 2;
            this.Top = (SystemParameters.PrimaryScreenHeight - this.Height) / 2;
            // The launcher content stays hidden behind the loading animation until Window_Loaded
            // swaps them, unless the game is already running.
            launcher.Visibility = Visibility.Hidden;
            loading_gif.Visibility = Visibility.Visible;

            // The language is loaded before any text is set, so UpdateAllUIText and the flag use
            // the saved choice.
            Localization.Translations.LoadLanguage();
            UpdateAllUIText();
            
            UpdateLangButton();

            version.Content = "Ver. " + Versionning;

            Patched = false;
            CurrentFile = 0;

            // Restricts the process to TLS 1.2 before any request is sent.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // The maj folder holds the downloaded launcher and the per-version completion markers.
            if (!Directory.Exists("maj"))
            {
                Directory.CreateDirectory("maj");
            }

            // Both buttons stay disabled until StartGame, the repair-failure path or the
            // already-running branch enables them.
            BtnStartGame.IsEnabled = false;
            maj.IsEnabled = false;

            // When the game process is already running, no update check or file verification
            // happens at all. Only Play is enabled and no file is rewritten.
            if (IsGameAlreadyRunning())
            {
                Dispatcher.Invoke(() =>
                {
                    loading_gif.Visibility = Visibility.Hidden;
                    launcher.Visibility = Visibility.Visible;
                    BackgroundVideo.Play();
                    BtnStartGame.IsEnabled = true;
                    maj.IsEnabled = false;

                    ProgressTotal.Value = 100;
                    ProgressFile.Value = 100;
                    LblTotalPercent.Content = "100%";
                    LblPercentFile.Content = "100%";

                    LblTotalFiles.Content = Localization.Translations.Get("DownloadComplete");
                    LblFileName.Content = Localization.Translations.Get("CanStartGame");
                });
                return;
            }
            // The update check runs on the thread pool, so the constructor returns without
            // waiting. It continues to LoadPatchListAsync on every path except an accepted
            // launcher update.
            Task.Run(async () => await CheckForLauncherUpdateAsync());
        }

        /// <summary>
        /// Reads update.txt, which is expected to hold a labelled version field and an optional
        /// labelled hash field separated by '|'. A matching version goes straight to the patch
        /// list. Otherwise the new launcher is downloaded to maj/new_patcher.exe, checked against
        /// the hash when one is given, and offered to the user. Every failure shows a message and
        /// then still loads the patch list.
        /// </summary>
        private async Task CheckForLauncherUpdateAsync()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    LblFileName.Content = Localization.Translations.Get("CheckingLauncherUpdate");
                });

                // A millisecond timestamp in the query string makes each URL unique, so no cached
                // copy is returned.
                string rnd = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                string updateUrl = OConfig.PatchURL + "update/update.txt?v=" + rnd;

                using (var response = await _httpClient.GetAsync(updateUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    string updateInfo = await response.Content.ReadAsStringAsync();

                    string[] parts = updateInfo.Split('|');
                    if (parts.Length < 1)
                        throw new Exception("Format invalide dans update.txt");

                    // Example: 'version: 2.0 | hash:AB12' gives '2.0' here, and the hash step
                    // below gives 'ab12' after trimming and lowercasing.
                    string newVersion = parts[0].Replace("version:", "").Trim();

                    if (newVersion == Versionning)
                    {
                        await LoadPatchListAsync();
                        return;
                    }

                    // The full path is used so that the messages and the Updater arguments carry
                    // an absolute location.
                    string folderPath = Path.GetFullPath("maj");

                    if (!Directory.Exists(folderPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(folderPath);
                        }
                        catch (Exception dirEx)
                        {
                            Dispatcher.Invoke(() =>
                                MessageBox.Show($"Impossible de créer le dossier maj :\n{dirEx.Message}",
                                    "Erreur dossier", MessageBoxButton.OK, MessageBoxImage.Error));
                            await LoadPatchListAsync();
                            return;
                        }
                    }

                    string newPatcherPath = Path.Combine(folderPath, "new_patcher.exe");

                    string newPatcherUrl = OConfig.PatchURL + "update/Patcher.exe?v=" + rnd;

                    Dispatcher.Invoke(() =>
                    {
                        LblFileName.Content = Localization.Translations.Get("DownloadingUpdater");
                        LblPercentFile.Content = "0%";
                        ProgressFile.Value = 0;
                    });

                    // Téléchargement
                    try
                    {
                        // Progress callbacks arrive on a pool thread, so each one marshals to the
                        // UI thread before touching controls.
                        await DownloadFileWithProgressAsync(
                            newPatcherUrl,
                            newPatcherPath,
                            (bytesReceived, totalBytes) =>
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    if (totalBytes > 0)
                                    {
                                        int progress = (int)((bytesReceived * 100) / totalBytes);
                                        LblPercentFile.Content = $"{progress}%";
                                        ProgressFile.Value = progress;
                                    }
                                    else
                                    {
                                        LblPercentFile.Content = "En cours...";
                                    }
                                });
                            });
                    }
                    catch (Exception downloadEx)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(
                                $"ÉCHEC DU TÉLÉCHARGEMENT\n\n" +
                                $"URL : {newPatcherUrl}\n" +
                                $"Chemin cible : {newPatcherPath}\n" +
                                $"Erreur : {downloadEx.Message}\n" +
                                $"{(downloadEx.InnerException != null ? "Détail : " + downloadEx.InnerException.Message : "")}",
                                "Erreur téléchargement", MessageBoxButton.OK, MessageBoxImage.Error);
                        });
                        await LoadPatchListAsync();
                        return;
                    }

                    if (!File.Exists(newPatcherPath))
                    {
                        Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(
                                $"Le fichier n'a PAS été créé après téléchargement :\n{newPatcherPath}",
                                "Échec téléchargement", MessageBoxButton.OK, MessageBoxImage.Error);
                        });
                        await LoadPatchListAsync();
                        return;
                    }

                    // The size is read only to report it in the success message.
                    long fileSize = new FileInfo(newPatcherPath).Length;
                    Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(
                            $"Téléchargement réussi !\nFichier : {newPatcherPath}\nTaille : {fileSize} octets",
                            "Succès téléchargement", MessageBoxButton.OK, MessageBoxImage.Information);
                    });

                    // GetSHA256FromFile yields lowercase hex without dashes, or "0" if the file
                    // can't be read. The expected hash is lowercased below to the same form.
                    string actualHash = GetSHA256FromFile(newPatcherPath);

                    // With only a version field in update.txt, the download is accepted without a
                    // hash check.
                    if (parts.Length >= 2)
                    {
                        string expectedHash = parts[1].Replace("hash:", "").Trim().ToLowerInvariant();
                        if (actualHash != expectedHash)
                        {
                            // The mismatched file is removed before throwing. The outer catch
                            // reports the error and falls back to the patch list.
                            try { File.Delete(newPatcherPath); } catch { }
                            throw new Exception($"Hash mismatch !\nAttendu : {expectedHash}\nReçu : {actualHash}");
                        }
                    }
                    
                    // The dialog runs on the UI thread, so its answer comes back through this
                    // captured local.
                    bool updateNow = false;
                    Dispatcher.Invoke(() =>
                    {
                        var result = MessageBox.Show(
                            Localization.Translations.Get("LauncherUpdateAvailable"),
                            "Mise à jour disponible",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);
                        updateNow = result == MessageBoxResult.Yes;
                    });

                    if (updateNow)
                    {
                        // Updater.exe receives the new file and the running executable's path,
                        // each quoted so that paths with spaces stay single arguments. The window
                        // then closes and no patch list is loaded.
                        string currentPatcherPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                        System.Diagnostics.Process.Start("Updater.exe",
                            $"\"{newPatcherPath}\" \"{currentPatcherPath}\"");
                        Dispatcher.Invoke(() => Close());
                        return;
                    }
                    else
                    {
                        await LoadPatchListAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                    MessageBox.Show("Erreur lors de la vérification de mise à jour :\n" + ex.Message,
                        "Erreur", MessageBoxButton.OK, MessageBoxImage.Error));
                await LoadPatchListAsync(); // Continue quand même
            }
        }

        /// <summary>
        /// Matches processes by the game binary's file name without its extension, so any process
        /// with that name counts, wherever it was started from.
        /// </summary>
        private bool IsGameAlreadyRunning()
        {
            return System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(OConfig.GameBinary)).Length > 0;
        }

        /// <summary>
        /// Downloads patcher.txt, saves it to the configured patch list path and parses it with
        /// PatchListToArray, which in turn starts file checking. Network errors and other failures
        /// get separate messages. Either way nothing further runs, and Play and Repair keep their
        /// current state.
        /// </summary>
        private async Task LoadPatchListAsync()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    LblFileName.Content = Localization.Translations.Get("UpdateSearch");
                });

                string rnd = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                string patchListURL = OConfig.PatchURL + "patcher.txt?v=" + rnd;

                using (var response = await _httpClient.GetAsync(patchListURL, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();

                    string content = await response.Content.ReadAsStringAsync();
                    // The list goes through a file because PatchListToArray reads it twice from
                    // disk and deletes it afterwards.
                    File.WriteAllText(OConfig.PatchList, content);

                    PatchListToArray();
                }
            }
            catch (HttpRequestException httpEx)
            {
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show("Erreur de connexion: " + httpEx.Message, "Erreur",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show("Erreur: " + ex.Message, "Erreur",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        /// <summary>
        /// Streams a response body to disk in 8 KB chunks instead of buffering it, overwriting any
        /// existing file. The callback receives (bytes so far, total) at most once per 300 ms plus
        /// once at the end, and only when the server sent Content-Length. Errors from the status
        /// check or from I/O propagate to the caller.
        /// </summary>
        private async Task DownloadFileWithProgressAsync(
            string url, 
            string destinationPath, 
            Action<long, long> progressCallback = null,
            CancellationToken cancellationToken = default)
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read
            // incrementally.
            using (var response = await _httpClient.GetAsync(
                url, 
                HttpCompletionOption.ResponseHeadersRead, 
                cancellationToken))
            {
                response.EnsureSuccessStatusCode();

                // -1 marks an unknown length and turns off progress reporting.
                long totalBytes = response.Content.Headers.ContentLength ?? -1L;
                bool canReportProgress = totalBytes != -1 && progressCallback != null;

                // FileShare.None keeps other openers out while writing, and the last FileStream
                // argument enables asynchronous I/O.
                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(
                    destinationPath, 
                    FileMode.Create, 
                    FileAccess.Write, 
                    FileShare.None, 
                    8192, 
                    true))
                {
                    long totalRead = 0;
                    byte[] buffer = new byte[8192];
                    bool isMoreToRead = true;
                    DateTime lastUpdateTime = DateTime.Now;

                    do
                    {
                        // A read of 0 bytes signals the end of the stream.
                        int read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                        
                        if (read == 0)
                        {
                            isMoreToRead = false;
                        }
                        else
                        {
                            await fileStream.WriteAsync(buffer, 0, read);
                            totalRead += read;

                            if (canReportProgress)
                            {
                                var now = DateTime.Now;
                                // Example: with chunks arriving every 50 ms, a callback fires
                                // roughly every sixth chunk.
                                if ((now - lastUpdateTime).TotalMilliseconds >= 300)
                                {
                                    progressCallback?.Invoke(totalRead, totalBytes);
                                    lastUpdateTime = now;
                                }
                            }
                        }
                    }
                    while (isMoreToRead);

                    // The final call reports the finished count even when the last chunks fell
                    // inside a skipped 300 ms window.
                    if (canReportProgress)
                    {
                        progressCallback?.Invoke(totalRead, totalBytes);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the loading animation up for 2.8 seconds, then shows the launcher and starts the
        /// background video.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await Task.Delay(2800);
            loading_gif.Visibility = Visibility.Hidden;
            launcher.Visibility = Visibility.Visible;
            BackgroundVideo.Play();

            // Play is called again once the media opens and once more after 500 ms, so playback
            // starts even if the first call came before the media finished opening.
            BackgroundVideo.MediaOpened += (s, args) =>
            {
                BackgroundVideo.Play();
            };

            await Task.Delay(500);
            BackgroundVideo.Play();
        }



        /// <summary>
        /// Sets button captions and both status labels from the current language. It is called at
        /// startup and after each language change, so the status labels show the ready texts
        /// whatever they held before.
        /// </summary>
        private void UpdateAllUIText()
        {
            maj.Content = Localization.Translations.Get("RepairGame");
            config.Content = Localization.Translations.Get("Settings");
            site_web.Content = Localization.Translations.Get("Website");
            support1.Content = Localization.Translations.Get("Support");
            BtnStartGame.Content = Localization.Translations.Get("Play");
            
            LblTotalFiles.Content = Localization.Translations.Get("DownloadComplete");
            LblFileName.Content = Localization.Translations.Get("CanStartGame");
        }

        /// <summary>
        /// Rewinding and replaying loops the background video.
        /// </summary>
        private void BackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            BackgroundVideo.Position = TimeSpan.Zero;
            BackgroundVideo.Play();
        }

        private void WindowMove(object sender, MouseButtonEventArgs e) { this.DragMove(); }

        /// <summary>
        /// Starts the configured game binary and closes the launcher.
        /// </summary>
        private void ClickPlayGameBtn(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(OConfig.GameBinary);
            this.Close();
        }

        /// <summary>
        /// Updates the file bar from a progress event and shows a smoothed speed. A sample is taken
        /// at most every 300 ms: the byte difference since the last sample divided by the elapsed
        /// seconds, clamped at zero when the count goes backwards. Example: 600,000 bytes over 0.3
        /// s is 2,000,000 B/s, and ten such samples make the label read 1.9 MB/s.
        /// </summary>
        private void EventDownloadProgres(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            Dispatcher.Invoke(new Action(delegate ()
            {
                LblPercentFile.Content = string.Format("{0}%", e.ProgressPercentage);
                ProgressFile.Maximum = 100;
                ProgressFile.Value = e.ProgressPercentage;

                long currentBytes = e.BytesReceived;

                var now = DateTime.Now;
                var timeDiff = now - lastSpeedCheck;
                
                if (timeDiff.TotalMilliseconds >= 300)
                {
                    long bytesDiff = currentBytes - lastBytes;
                    
                    if (bytesDiff < 0) bytesDiff = 0;

                    double instantSpeed = bytesDiff / timeDiff.TotalSeconds;
                    
                    speedSamples.Enqueue(instantSpeed);
                    // Only the ten newest samples are averaged, about three seconds' worth at the
                    // 300 ms interval.
                    if (speedSamples.Count > 10)
                        speedSamples.Dequeue();

                    double averageSpeed = speedSamples.Average();
                    LblSpeed.Content = FormatSpeed(averageSpeed);

                    
                    lastBytes = currentBytes;
                    lastSpeedCheck = now;
                }
            }));
        }

        /// <summary>
        /// Divides by 1024 per unit until the value drops below 1024. Examples: 800 gives '800
        /// B/s', 1536 gives '1.5 KB/s' and 3,145,728 gives '3.0 MB/s'. Anything from 1024 MB/s up
        /// is shown in GB/s.
        /// </summary>
        private string FormatSpeed(double bytesPerSecond)
        {
            if (bytesPerSecond < 1024)
                return string.Format("{0:0} B/s", bytesPerSecond);
            
            double kilobytes = bytesPerSecond / 1024.0;
            if (kilobytes < 1024)
                return string.Format("{0:0.0} KB/s", kilobytes);
            
            double megabytes = kilobytes / 1024.0;
            if (megabytes < 1024)
                return string.Format("{0:0.0} MB/s", megabytes);
            
            double gigabytes = megabytes / 1024.0;
            return string.Format("{0:0.0} GB/s", gigabytes);
        }

        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters without dashes, the form that
        /// patch list and update.txt hashes are lowercased to. Any failure, including a missing
        /// file, returns "0". FileShare.ReadWrite lets it hash a file that another process has open
        /// for writing.
        /// </summary>
        public string GetSHA256FromFile(string fileName)
        {
            try
            {
                using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
            catch
            {
                return "0";
            }
        }

        /// <summary>
        /// Parses the saved patch list. The first line is the version; if its marker file already
        /// exists under maj, the game counts as up to date and checking is skipped. Later lines are
        /// either directory names between [DIRECTORY] and [/DIRECTORY], created when they stay
        /// inside the working folder, or name|hash entries added to LstPatchlist. The saved list is
        /// then deleted and verification starts without being awaited.
        /// </summary>
        private void PatchListToArray()
        {
            string firstLine = "";
            using (StreamReader r = new StreamReader(OConfig.PatchList))
            {
                firstLine = r.ReadLine()?.Trim();
            }

            CurrentVersion = firstLine;

            // The path check keeps a version line such as '../x' from pointing the marker lookup
            // outside maj.
            if (IsPathInsideFolder("maj", firstLine) && File.Exists("maj/" + firstLine))
            {
                StartGame();
                return;
            }

            bool insideDirectoryBlock = false;
            int index = 0;

            using (StreamReader readPatchList = new StreamReader(OConfig.PatchList))
            {
                // Skips the version line already read above.
                readPatchList.ReadLine();

                string line;
                while ((line = readPatchList.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    if (line == "[DIRECTORY]")
                    {
                        insideDirectoryBlock = true;
                        continue;
                    }
                    if (line == "[/DIRECTORY]")
                    {
                        insideDirectoryBlock = false;
                        continue;
                    }

                    if (insideDirectoryBlock)
                    {
                        // Directory lines that resolve outside the working folder are ignored
                        // silently.
                        if (!IsPathInsideFolder(".", line))
                            continue;
                        if (!Directory.Exists(line))
                            Directory.CreateDirectory(line);
                        continue;
                    }

                    try
                    {
                        string[] parts = line.Split('|');
                        // Lines with fewer than two fields are skipped, and fields after the hash
                        // are ignored. Only added entries advance the index, so keys stay
                        // consecutive from 0.
                        if (parts.Length >= 2)
                        {
                            // The hash is lowercased to match GetSHA256FromFile's output.
                            LstPatchlist.Add(index, new PatchList
                            {
                                FileName = parts[0],
                                HashValue = parts[1].Trim().ToLowerInvariant()
                            });
                            index++;
                        }
                    }
                    catch { }
                }
            }

            File.Delete(OConfig.PatchList);

            RefreshInterface(0);
            // Not awaited: PatchListToArray returns while the downloads run, and download failures
            // are handled inside CheckFilesParallelAsync.
            CheckFilesParallelAsync(0);
        }

        /// <summary>
        /// Shows the given count against the list size in the total label.
        /// </summary>
        private void RefreshInterface(int FileNr)
        {
            Dispatcher.Invoke(() =>
            {
                LblTotalFiles.Content = Localization.Translations.Get("ProgressFiles", FileNr, LstPatchlist.Count);
            });
        }

        private void RefreshFileInterface(String filename )
        {
            Dispatcher.Invoke(() =>
            {
                LblFileName.Content = Localization.Translations.Get("Downloading", filename);
                LblPercentFile.Content = "0%";
                ProgressFile.Value = 0;
            });
        }

        /// <summary>
        /// Updates the total label and bar for FileNumber completed files. Integer division
        /// truncates, so 3 of 8 gives 37%. Once the count reaches the list size, the file label
        /// switches to the ready text.
        /// </summary>
        public void RefreshCurrentInterface(int FileNumber)
        {
            Dispatcher.Invoke(() =>
            {
            
                LblTotalFiles.Content = Localization.Translations.Get("ProgressFiles", FileNumber, LstPatchlist.Count);
            
                int progress = Math.Min(100, (FileNumber * 100) / LstPatchlist.Count);
            
                LblTotalPercent.Content = progress.ToString() + "%";
                ProgressTotal.Maximum = 100;
                ProgressTotal.Value = progress;
                if (FileNumber >= LstPatchlist.Count)
                {
                    LblFileName.Content = Localization.Translations.Get("CanStartGame");
                }
            });
        }

        /// <summary>
        /// Starts one task per entry from startFileNumber on, all at once, and the semaphore lets
        /// three of them proceed. If all succeed, StartGame writes the version marker. An empty
        /// range calls StartGame immediately.
        /// </summary>
        private async Task CheckFilesParallelAsync(int startFileNumber = 0)
        {
            if (LstPatchlist.Count <= startFileNumber)
            {
                StartGame();
                return;
            }

            var downloadTasks = new List<Task>();
            
            for (int i = startFileNumber; i < LstPatchlist.Count; i++)
            {
                downloadTasks.Add(DownloadSingleFileWithHttpClientAsync(i));
            }

            try
            {
                await Task.WhenAll(downloadTasks);
            }
            catch
            {
                // Each failed file has shown its error: the version is not marked as done, and
                // Repair is enabled to try again.
                Dispatcher.Invoke(() => maj.IsEnabled = true);
                return;
            }
            StartGame();
        }

        /// <summary>
        /// Checks one patch entry and downloads it when the local hash differs. A file whose
        /// SHA-256 already matches is only counted. Otherwise it is fetched from the client folder
        /// under PatchURL, hashed again and rejected on a mismatch. Every exit clears the file's
        /// progress entry, and a failure shows a message and rethrows so that Task.WhenAll sees it.
        /// </summary>
        private async Task DownloadSingleFileWithHttpClientAsync(int fileNumber)
        {
            await _downloadSemaphore.WaitAsync();
            
            try
            {
                var patch = LstPatchlist[fileNumber];
                string filePath = patch.FileName;

                // Rejects entry names that resolve outside the working folder, such as ones
                // climbing with '..' or absolute paths elsewhere.
                if (!IsPathInsideFolder(".", filePath))
                {
                    throw new Exception($"Invalid path for {patch.FileName}");
                }

                string localHash = GetSHA256FromFile(filePath);

                // Requiring a hash other than "0" keeps a missing or unreadable file from counting
                // as up to date.
                if (patch.HashValue == localHash && localHash != "0")
                {
                    lock (_displayLock)
                    {
                        _fileProgress.Remove(fileNumber);
                        UpdateDisplayedFile();
                    }
                    lock (_lock) RefreshCurrentInterface(++CurrentFile);
                    return;
                }

                string timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                // The file name goes into the URL as written in the patch list, subfolders
                // included.
                string downloadUrl = OConfig.PatchURL + "client/" + patch.FileName + "?cache=" + timestamp;

                // Creates missing parent folders. A bare file name has an empty directory part and
                // needs none.
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                lock (_displayLock)
                {
                    // Registering with a total of 0 makes the file eligible for display before any
                    // bytes arrive, where it shows as '...'.
                    _fileProgress[fileNumber] = (0, 0, DateTime.Now);
                    UpdateDisplayedFile();
                }

                await DownloadFileWithProgressAsync(
                    downloadUrl,
                    filePath,
                    (bytesReceived, totalBytes) =>
                    {
                        lock (_displayLock)
                        {
                            _fileProgress[fileNumber] = (bytesReceived, totalBytes, DateTime.Now);

                            // Only the displayed file updates the bar directly. Other files rerun
                            // the selection, which can switch the bar to them when they pull
                            // ahead.
                            if (fileNumber == _displayedFileIndex)
                            {
                                UpdateFileProgressUI(bytesReceived, totalBytes, patch.FileName);
                            }
                            else
                            {
                                UpdateDisplayedFile();
                            }
                        }
                    },
                    CancellationToken.None);

                // Hashing the written file again catches truncated or altered downloads, and a
                // file that can't be read hashes to "0" and fails as well.
                if (GetSHA256FromFile(filePath) != patch.HashValue)
                {
                    throw new Exception($"Hash mismatch for {patch.FileName}");
                }

                lock (_displayLock)
                {
                    _fileProgress.Remove(fileNumber);
                    if (fileNumber == _displayedFileIndex)
                    {
                        // Resetting to -1 makes UpdateDisplayedFile draw whichever file it picks
                        // next. With no downloads left, that call changes nothing.
                        _displayedFileIndex = -1;
                        UpdateDisplayedFile();
                    }
                }

                lock (_lock) RefreshCurrentInterface(++CurrentFile);
            }
            catch (Exception ex)
            {
                lock (_displayLock)
                {
                    _fileProgress.Remove(fileNumber);
                    if (fileNumber == _displayedFileIndex)
                    {
                        _displayedFileIndex = -1;
                        UpdateDisplayedFile();
                    }
                }
                
                Dispatcher.Invoke(() =>
                    MessageBox.Show($"Erreur sur {LstPatchlist[fileNumber].FileName}: {ex.Message}",
                        "Download failed", MessageBoxButton.OK, MessageBoxImage.Error));
                
                // Rethrowing faults this task, so CheckFilesParallelAsync enables Repair and skips
                // StartGame.
                throw;
            }
            finally
            {
                // Released on every path, including the early return for matching files.
                _downloadSemaphore.Release();
            }
        }

        /// <summary>
        /// Resolves relativePath against baseFolder and accepts it only if the result stays inside.
        /// A separator is appended to the base so that 'maj' does not accept a sibling such as
        /// 'maj2'. With base 'maj', 'v1' is accepted and '../v1' is refused. An absolute path
        /// replaces the base in Path.Combine, so it passes only if it points inside. The comparison
        /// ignores case, and any path error returns false.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string relativePath)
        {
            try
            {
                string basePath = Path.GetFullPath(baseFolder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath ?? string.Empty));
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Picks the download shown on the file bar: the entry with the highest percentage among
        /// those with a known total. A file within one percentage point of the current best that
        /// was updated more recently also takes over. If no entry has a total yet, the first key is
        /// used. The bar is redrawn only when the choice changes. When no downloads remain and a
        /// file was shown, the bar is set to 100% with the processing text.
        /// </summary>
        private void UpdateDisplayedFile()
        {
            if (_fileProgress.Count == 0)
            {
                if (_displayedFileIndex != -1)
                {
                    _displayedFileIndex = -1;
                    Dispatcher.Invoke(() =>
                    {
                        ProgressFile.Value = 100;
                        LblPercentFile.Content = "100%";
                        LblFileName.Content = Localization.Translations.Get("Processing");
                    });
                }
                return;
            }

            int bestFileIndex = -1;
            double bestPercentage = -1;

            foreach (var kvp in _fileProgress)
            {
                var (received, total, lastUpdate) = kvp.Value;
                
                if (total > 0)
                {
                    double percentage = (received * 100.0) / total;
                    
                    // Example: the best so far is 50.0% updated earlier and the next is 49.5%
                    // updated later, so the second clause picks the later one. While bestFileIndex
                    // is -1 the first clause is always true, so the lookup is never reached.
                    if (percentage > bestPercentage || (Math.Abs(percentage - bestPercentage) < 1 && lastUpdate > _fileProgress[bestFileIndex].LastUpdate))
                    {
                        bestPercentage = percentage;
                        bestFileIndex = kvp.Key;
                    }
                }
            }

            if (bestFileIndex == -1 && _fileProgress.Count > 0)
            {
                bestFileIndex = _fileProgress.Keys.First();
            }

            if (bestFileIndex != _displayedFileIndex)
            {
                _displayedFileIndex = bestFileIndex;
                var patch = LstPatchlist[bestFileIndex];
                var (received, total, _) = _fileProgress[bestFileIndex];
                
                UpdateFileProgressUI(received, total, patch.FileName);
            }
        }

        /// <summary>
        /// Draws one file's progress on the UI thread. Names over 20 characters are cut to 20 plus
        /// '...'. With a known total the percentage is an integer: 512,000 of 2,048,000 bytes gives
        /// 25%.
        /// </summary>
        private void UpdateFileProgressUI(long bytesReceived, long totalBytes, string fileName)
        {
            Dispatcher.Invoke(() =>
            {
                string displayName = fileName.Length > 20 
                    ? fileName.Substring(0, 20) + "..." 
                    : fileName;
                
                LblFileName.Content = Localization.Translations.Get("Downloading", displayName);
                
                if (totalBytes > 0)
                {
                    int progress = (int)((bytesReceived * 100) / totalBytes);
                    LblPercentFile.Content = $"{progress}%";
                    ProgressFile.Value = progress;
                }
                else
                {
                    LblPercentFile.Content = "...";
                    ProgressFile.Value = 0;
                }
            });
        }

        /// <summary>
        /// Cancels and disposes the token source when one exists. The null-conditional calls make
        /// this a no-op otherwise.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
        }

        /// <summary>
        /// Marks the current version complete: enables Play and Repair, fills both bars, writes an
        /// empty marker file named after the version under maj and sets the ready texts.
        /// PatchListToArray looks for this marker to skip checking next time.
        /// </summary>
        private void StartGame()
        {
            Dispatcher.Invoke(new Action(delegate ()
            {
                BtnStartGame.IsEnabled = true;
                maj.IsEnabled = true;

                ProgressTotal.Value = 100;
                ProgressFile.Value = 100;

                LblTotalPercent.Content = "100%";
                LblPercentFile.Content = "100%";
            }));

            // Nothing is written when no version line was read or when the marker would land
            // outside maj.
            if (!string.IsNullOrEmpty(CurrentVersion) && IsPathInsideFolder("maj", CurrentVersion))
            {
                File.WriteAllText("maj/" + CurrentVersion, string.Empty);
            }

            Dispatcher.Invoke(() =>
            {
                LblTotalFiles.Content = Localization.Translations.Get("DownloadComplete");
                LblFileName.Content = Localization.Translations.Get("CanStartGame");
            });
        }

        /// <summary>
        /// Launches config.exe, and any failure to start it shows the not-found message.
        /// </summary>
        private void config_new(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("config.exe");
            }
            catch
            {
                MessageBox.Show("config.exe introuvable.",
                    "Erreur",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void site_new(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(OConfig.HomepageURL);
        }

        /// <summary>
        /// Repair: clears the entries and the completion counter, deletes the current version's
        /// marker, reloads the patch list in the background and resets the buttons and bars.
        /// </summary>
        private void majforce(object sender, RoutedEventArgs e)
        {
            // Clearing is needed because PatchListToArray adds keys from 0 again.
            LstPatchlist.Clear();
            CurrentFile = 0;
            Patched = false;

            if (IsPathInsideFolder("maj", CurrentVersion) && File.Exists("maj/" + CurrentVersion))
            {
                // Without deleting the marker, PatchListToArray would treat the version as done
                // and skip verification.
                File.Delete("maj/" + CurrentVersion);
            }

            Task.Run(async () =>
            {
                await LoadPatchListAsync();
            });

            Dispatcher.Invoke(() =>
            {
                BtnStartGame.IsEnabled = false;
                maj.IsEnabled = false;
                LblFileName.Content = Localization.Translations.Get("RepairInProgress");
                ProgressTotal.Value = 0;
                ProgressFile.Value = 0;
                LblTotalPercent.Content = "0%";
            });
        }

        private void quit_Click(object sender, RoutedEventArgs e) { this.Close(); }

        /// <summary>
        /// Shows the current language code and its flag. Codes without a case here, French
        /// included, get fr.png from the application's resources.
        /// </summary>
        private void UpdateLangButton()
        {
            string langName = Translations.Current.ToString();
            LangText.Text = langName;

            // Choix du drapeau
            string flagFile;
            switch (langName.ToLowerInvariant())
            {
                case "en": flagFile = "anglais.png"; break;
                case "es": flagFile = "espagne.png"; break;
                case "it": flagFile = "italie.png"; break;
                case "ro": flagFile = "rome.png"; break;
                case "de": flagFile = "all.png"; break;
                case "tr": flagFile = "tr.png"; break;
                default: flagFile = "fr.png"; break;
            }

            LangFlag.Source = new BitmapImage(new Uri("pack://application:,,,/" + flagFile));
        }

        /// <summary>
        /// Opens or closes the language popup. The flag blocks another toggle until input-priority
        /// work queued now has run, so one click can't close a popup it has just opened.
        /// </summary>
        private void ToggleLangMenu(object sender, RoutedEventArgs e)
        {
            if (_langPopupOpening)
                return;

            if (LangPopup.IsOpen)
            {
                LangPopup.IsOpen = false;
                return;
            }

            _langPopupOpening = true;
            LangPopup.IsOpen = true;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                _langPopupOpening = false;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void CloseLangPopup(object sender, MouseButtonEventArgs e)
        {
            if (LangPopup.IsOpen)
                LangPopup.IsOpen = false;
        }

        /// <summary>
        /// Each language handler follows the same order: set the language, redraw the texts and the
        /// flag, then close the popup. UpdateAllUIText also resets the status labels to the ready
        /// texts.
        /// </summary>
        private void SetLangFR(object sender, RoutedEventArgs e)
        {
            Translations.SetLanguage(AppLanguage.FR);
            UpdateAllUIText();
            UpdateLangButton();
            LangPopup.IsOpen = false;
        }

        private void SetLangEN(object sender, RoutedEventArgs e)
        {
            Translations.SetLanguage(AppLanguage.EN);
            UpdateAllUIText();
            UpdateLangButton();
            LangPopup.IsOpen = false;
        }

        private void SetLangES(object sender, RoutedEventArgs e)
        {
            Translations.SetLanguage(AppLanguage.ES);
            UpdateAllUIText();
            UpdateLangButton();
            LangPopup.IsOpen = false;
        }

        private void SetLangIT(object sender, RoutedEventArgs e)
        {
            Translations.SetLanguage(AppLanguage.IT);
            UpdateAllUIText();
            UpdateLangButton();
            LangPopup.IsOpen = false;
        }

        private void SetLangRO(object sender, RoutedEventArgs e)
        {
            Translations.SetLanguage(AppLanguage.RO);
            UpdateAllUIText();
            UpdateLangButton();
            LangPopup.IsOpen = false;
        }

        private void SetLangDE(object sender, RoutedEventArgs e)
        {
            Translations.SetLanguage(AppLanguage.DE);
            UpdateAllUIText();
            UpdateLangButton();
            LangPopup.IsOpen = false;
        }

        private void SetLangTR(object sender, RoutedEventArgs e)
        {
            Translations.SetLanguage(AppLanguage.TR);
            UpdateAllUIText();
            UpdateLangButton();
            LangPopup.IsOpen = false;
        }

        private void support(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(OConfig.discord);
        }
    }
}
