/*
 * Shows a looping video and a percentage bar while a cz or sk installer downloads to the temp
 * folder, then starts it. The constructor reads the language choice and an optional code from a
 * params file into static fields, which the download task and the error dialog both read later.
 * After the window loads, a background task runs Downloader and sends progress back to the UI
 * through the dispatcher. It then launches the installer with the code as its arguments and shuts
 * the application down. On any failure it shows an error dialog with a direct download address and
 * exits with code 1.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace S3Downloader
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This is set only by GetParams. It is true unless the first token in the params file is
        /// /SK, and it selects every UI string and the cz/sk suffix.
        /// </summary>
        static bool IsCzVerze;
        static string ZkratkaStatu;
        /// <summary>
        /// This is empty when no code was given; otherwise it is passed as the installer's
        /// command-line arguments.
        /// </summary>
        static string ParamWithCode;

        public MainWindow()
        {
            InitializeComponent();
            // This must run before the title and heading are set, since both read IsCzVerze.
            GetParams();

            Title = IsCzVerze ? "Instalace Money S3 START" : "Inštalácia Money S3 ŠTART";
            Nadpis.Text = IsCzVerze ? "Počkejte prosím, než se Money S3 stáhne do vašeho počítače" : "Počkajte prosím, kým sa Money S3 stiahne do vášho počítača";
            this.Loaded += Window_Loaded;
            VideoPlayer.MediaEnded += VideoPlayer_MediaEnded;
        }

        /// <summary>
        /// Reads space-separated tokens from params.txt under the roaming application data folder;
        /// with no file, the args stay empty. For example, "/SK ABC" gives false, "sk" and code
        /// ABC, while "ABC" gives true, "cz" and ABC. "/SK" alone gives "sk" and an empty code, and
        /// no file gives "cz" and an empty code.
        /// </summary>
        public void GetParams()
        {
            string[] args = new string[] { };
            var paramsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "S3Downloader\\params.txt");

            if (File.Exists(paramsPath))
            {
                args = File.ReadAllText(paramsPath).Split(' ');
            }

            IsCzVerze = !(args.Length > 0 && args[0] == "/SK");
            ZkratkaStatu = IsCzVerze ? "cz" : "sk";

            if (IsCzVerze && args.Length > 0)
                ParamWithCode = args[0];
            else if (!IsCzVerze && args.Length>1)
                ParamWithCode = args[1];
            else
                ParamWithCode = "";
        }

        /// <summary>
        /// Rewinds and restarts the video so it keeps looping for as long as the download runs.
        /// </summary>
        private void VideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            VideoPlayer.Position = TimeSpan.Zero;
            VideoPlayer.Play();
        }


        /// <summary>
        /// This is called from the download's worker thread, so each control is updated through its
        /// Dispatcher. Convert.ToInt32 rounds halves to even, so 42.5 shows 42% and 42.51 shows
        /// 43%. Nothing is shown when the size is unknown. It always returns false, so the download
        /// is never cancelled from here.
        /// </summary>
        private bool DownloadProgress(long? totalDownloadSize, long totalBytesRead, double? progressPercentage)
        {
            if (progressPercentage != null)
            {
                int cele = Convert.ToInt32(progressPercentage);

                ProcentoText.Dispatcher.Invoke(() =>
                {
                    ProcentoText.Text = String.Format("{0}%", cele);
                });
                ProcentoBar.Dispatcher.Invoke(() =>
                {
                    ProcentoBar.Value = cele;
                });

            }

            return false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            VideoPlayer.Play();

            var downloader = new Downloader();

            // Must be done in background
            Task.Run(() =>
            {
                // The file name, and therefore the URL, differ only by ZkratkaStatu, so this
                // fetches the cz or the sk installer.
                string URLFile = "money_s3_start_" + ZkratkaStatu + ".exe";
                
                string url = "https://downloads.example/wp-content/uploads/" + URLFile;
                
                var path = Path.Combine(Path.GetTempPath(), "Downloader");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // An existing file with this name is overwritten, because Downloader opens it with
                // FileMode.Create.
                var filename = path + Path.DirectorySeparatorChar + URLFile ;

                try
                {
                    // .Result blocks this worker thread, not the UI thread. Any failure, including
                    // the HTTP status check, reaches the catch wrapped in an AggregateException.
                    var result = downloader.Download(url, filename, DownloadProgress).Result;

                    if (result)
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo(filename);
                        // Arguments are set only for a non-empty code; otherwise the installer
                        // starts with none.
                        if (ParamWithCode!=string.Empty)
                            startInfo.Arguments = ParamWithCode;

                        // Process.Start does not wait for the installer, so the application shuts
                        // down right after launching it.
                        Process.Start(startInfo);
                    }
                }
                catch(Exception)
                {
                    // Exiting with code 1 right after the dialog means the Shutdown call below is
                    // never reached on failure.
                    ShowErrDlg();
                    Environment.Exit(1);
                }
                  

                // Must be called from UI Thread
                App.Current.Dispatcher.Invoke(() =>
                {
                    // Shutdown goes through the dispatcher because this code runs on the
                    // background task, not the UI thread.
                    Application.Current.Shutdown();
                });
            });
        }

        /// <summary>
        /// Shows the error text in the matching language together with a direct download address
        /// built from ZkratkaStatu. Choosing OK opens that address with the executable from
        /// GetEdgeExe, but only when IsEdgeInstalled finds its package; Cancel does nothing
        /// further.
        /// </summary>
        static void ShowErrDlg()
        {
            var msgErr1 = IsCzVerze ? "Nastala chyba spojení se serverem, instalační soubor si můžete přímo stáhnout na adrese" : "Nastala chyba spojenia so serverom, inštalačný súbor si môžete priamo stiahnuť na adrese";
            var msgErr2 = "https://downloads-"+ ZkratkaStatu + ".example/start-download";
            if(MessageBox.Show(msgErr1 +"\r\n"+msgErr2, "Chyba", MessageBoxButton.OKCancel, MessageBoxImage.Error, MessageBoxResult.OK) == MessageBoxResult.OK)
            {
                if (IsEdgeInstalled())
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(GetEdgeExe(), msgErr2);
                    Process.Start(startInfo);
                }
            }
        }

        static bool IsEdgeInstalled()
        {
            var edgeIsInstalled = false;
            // Looks for any installed app package whose name begins with the given prefix; if the
            // key is missing, the result stays false.
            using (var key = Registry.ClassesRoot.OpenSubKey(@"Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\PackageRepository\Packages\"))
            {
                if (key != null)
                {
                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        if (subKeyName.StartsWith("Microsoft.MicrosoftEdge_"))
                        {
                            edgeIsInstalled = true;
                            break;
                        }
                    }
                }
            }
            return edgeIsInstalled;
        }

        static string GetEdgeExe()
        {
            string edgeExe = "";
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\MSEdgeHTM\Application"))
            {
                // The ApplicationIcon value holds a path followed by a comma and an index, so the
                // part before the first comma is the executable path. A missing key or value
                // leaves an empty string.
                var applicationIcon = key?.GetValue("ApplicationIcon")?.ToString();
                if (applicationIcon != null)
                {
                    edgeExe = applicationIcon.Split(',')[0];
                }
            }
            return edgeExe;
        }
    }
}
