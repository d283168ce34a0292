/*
 * Connects a running PowerPoint instance, reached through COM interop, with a remote host over
 * TCP, and shows the connection and slide state in a WPF window with a tray icon. A background
 * thread polls for an active PowerPoint application, caches its presentation and slides,
 * subscribes to its slide events, and reports slide position, click progress and state changes
 * through sendToUniverse as padded packets. The host address comes either from a UDP heartbeat on
 * port 15549 or from the configured IP through a retry thread. Once connected, a read loop passes
 * incoming command frames to performData, which drives navigation, loading, closing and
 * configuration changes. Timers send keep-alive pings and push watch-folder listings when they
 * change, and the configuration is stored as XML through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Clipboard = System.Windows.Clipboard;
using Form = System.Windows.Forms.Form;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Timers.Timer;

namespace USatellitePPT
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Members take consecutive values from 0 (Unknown) to 9 (END_REACED). sendPPTState casts
        /// the member to byte and sends that number as decimal text, so reordering or inserting
        /// members changes what the receiver gets.
        /// </summary>
        public enum PPTStateEnum
        {
            Unknown,
            PPT_Accessing,
            PPT_Loading,
            PPT_Loaded,
            Pesentation_Found,
            Ready,
            PPT_Closed,
            FNF,
            BEGIN_REACED,
            END_REACED
        }

        /// <summary>
        /// Used with Dispatcher.BeginInvoke to run showConnectionState on the UI thread from timer,
        /// socket and connection threads.
        /// </summary>
        private delegate void guiBoolDelegate(bool b1);

        private delegate void guiByteDelegate(byte[] bArr);
        /// <summary>
        /// COM references cached by tryToHookRunningPresentation. When a call on the cached slide
        /// throws, the navigation handlers refetch slides from presentation and slide by
        /// slideIndex.
        /// </summary>
        private Microsoft.Office.Interop.PowerPoint.Presentation presentation;

        private Microsoft.Office.Interop.PowerPoint.Slides slides;

        private Microsoft.Office.Interop.PowerPoint.Slide slide;

        /// <summary>
        /// Read only once, when hooking succeeds. nextSlice_Click and lastSlice_Click use it as the
        /// upper bound and sendDataToClients reports it, so it keeps the count from hook time.
        /// </summary>
        private int slidescount;

        /// <summary>
        /// One-based index of the slide last navigated to. The navigation handlers also use it to
        /// refetch slide after the cached COM object stops answering.
        /// </summary>
        private int slideIndex;
        private readonly NDISender ndiSender = new NDISender();

        /// <summary>
        /// Null while disconnected. connectToUniverse sets it, and resetConnection and
        /// stopConnectionThread clear it. It is read from timer, socket callback, connection and UI
        /// threads.
        /// </summary>
        TcpClient universeClient;

        /// <summary>
        /// Supplies the padding bytes that addRandomValues adds to every outgoing packet.
        /// </summary>
        private readonly Random rand = new Random();
        private Thread hookingThread;

        /// <summary>
        /// AutoReset is on, but PingTimer_Elapsed stops the timer on entry and restarts it only
        /// after a successful write, so ticks do not overlap. A failed ping leaves it stopped until
        /// connectToUniverse starts it again.
        /// </summary>
        private readonly Timer pingTimer = new Timer(5000) { AutoReset = true };

        /// <summary>
        /// ASCII is used both for outgoing message text and for paths in incoming command frames.
        /// Characters outside ASCII are replaced during encoding and decoding.
        /// </summary>
        private readonly ASCIIEncoding encoder = new ASCIIEncoding();

        /// <summary>
        /// Tray icon shown only while the window is minimized (see MainWindow_StateChanged).
        /// Clicking it restores the window.
        /// </summary>
        private System.Windows.Forms.NotifyIcon nIcon = new System.Windows.Forms.NotifyIcon();

        public USPPTConfig Config = new USPPTConfig();
        /// <summary>
        /// A bare file name here. The constructor prefixes it with the per-user folder, so every
        /// later load and save uses the full path.
        /// </summary>
        private string configPath = "USPPTConfig.xml";

        private Application pptApplication = null;

        /// <summary>
        /// False from startHooking until tryToHookRunningPresentation has cached the presentation
        /// and subscribed to its events. While false, performData rejects every command except 6
        /// (load) and 10 (watch folder).
        /// </summary>
        private bool presentationHookingIsReady = false;

        public MainWindow()
        {
            InitializeComponent();
            // Builds the folder path by plain concatenation and creates the folder if needed.
            // configPath then becomes the application-data folder followed by
            // "/UVSatellites/USPPTConfig.xml".
            var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/UVSatellites/";
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            configPath = path + configPath;

            Loaded += MainWindow_Loaded;
            this.Closing += MainWindow_Closing;
            this.StateChanged += MainWindow_StateChanged;

            // The icon comes from an embedded resource, so the manifest resource name must match
            // the project's default namespace and file name exactly.
            nIcon.Icon = new System.Drawing.Icon(Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("USatellitePPT.pptx_res.ico")
                );
            nIcon.Text = "LORVOTRO USatellite PPT 2021.02";
            nIcon.Click += nIcon_Click;

            pingTimer.Elapsed += PingTimer_Elapsed;

            inputTimer.Elapsed += InputTimer_Elapsed;

            // The count includes this process, so a value above 1 means another instance with the
            // same process name is running. Returning here also skips starting the watch-folder
            // timer and filling the sort list.
            if (System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                MessageBox.Show("Satellite Power Point is already running");
                Close();
                return;
            }

            // Starts the 3-second folder scan at construction, before MainWindow_Loaded replaces
            // Config with the loaded file.
            watchFolderTimer.Elapsed += WatchFolderTimer_Elapsed;
            watchFolderTimer.Start();

            versionTB.Text = "v. 2021.02";

            // These strings must match the literals compared in GetFiles character for character.
            // Any other SortRule makes GetFiles return an empty list.
            sortCB.Items.Add("Name");
            sortCB.Items.Add("Newest First");
            sortCB.Items.Add("Latest First");
            sortCB.Items.Add("Newest Changed First");
            sortCB.Items.Add("Latest Changed First");

        }

        /// <summary>
        /// Order matters here. The configuration is loaded and bound first, and PropertyChanged is
        /// subscribed only afterwards, so loading does not fire the reconnect logic. After that,
        /// connection handling, the heartbeat listener and the hook thread start.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // With createIfEmpty set, a missing file is written with defaults and the defaults are
            // returned. A file that cannot be parsed falls back to a fresh default object.
            Config = (USPPTConfig)LoadConfiguration(configPath,new USPPTConfig(),false,true);

            DataContext = Config;

            Config.PropertyChanged += Config_PropertyChanged;

            handleIPInput();
            // The heartbeat listener starts even when autodetect is off. Receive then ignores the
            // content but keeps re-arming itself.
            startListeningToHeartBeat();

            startHooking();

            if (Config.StartInTray) this.WindowState = WindowState.Minimized;
            // Passes null sender and args. loadPPT only reads Config, so this behaves like
            // pressing the load button.
            if (Config.LoadPPTOnStartUp) load_Click(null, null);

            checkNDIConditions();
        }

        /// <summary>
        /// Dispatches on property name strings, which must match the USPPTConfig property names.
        /// </summary>
        private void Config_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AutodetectUNIVERSE")
            {
                handleIPInput();
                if (Config.AutodetectUNIVERSE) startListeningToHeartBeat();
            } else if (e.PropertyName == "UniverseIP" && !Config.AutodetectUNIVERSE)
            {
                // Debounces manual IP typing: each change restarts the 1-second inputTimer, so the
                // connection thread restarts only once the value has stayed unchanged for a
                // second.
                inputTimer.Stop();
                inputTimer.Start();
            }
            else if (e.PropertyName == "StartNDIForPresentations") checkNDIConditions();
            else if(e.PropertyName == "SortRule") lastWatchFolderResult = "";
        }

        /// <summary>
        /// inputTimer is auto-resetting by default, so stopping it inside the handler makes each
        /// Start fire only once.
        /// </summary>
        private void InputTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            startConnectionThread();
            inputTimer.Stop();
        }

        /// <summary>
        /// In autodetect mode the IP box is greyed out and the retry thread is stopped, and the
        /// heartbeat decides the address. In manual mode the box is editable and the retry thread
        /// connects to Config.UniverseIP.
        /// </summary>
        private void handleIPInput()
        {
            if(Config.AutodetectUNIVERSE)
            {
                ipTB.IsEnabled = false;
                ipTB.Opacity = 0.5;
                stopConnectionThread();
            }
            else
            {
                ipTB.IsEnabled = true;
                ipTB.Opacity = 1;
                startConnectionThread();
            }
        }

        /// <summary>
        /// Saves the configuration first, so settings persist even if stopping the threads throws.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            SaveConfiguration(configPath, Config, false);
            if (hookingThread != null && hookingThread.IsAlive) hookingThread.Abort();
            stopConnectionThread();
        }

        #region GUI Buttons

        //click method for the "next" button
        private void nextSlice_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Next...");
            // Nothing can be done until tryToHookRunningPresentation has cached both the
            // application and the presentation.
            if (pptApplication == null || presentation == null) return;
            Console.WriteLine("Next...passed.");

            try
            {
                // Reading SlideIndex throws if the cached COM slide no longer responds. The catch
                // then refetches the slide by the stored slideIndex, and returns without sending
                // anything if that fails as well.
                slideIndex = slide.SlideIndex + 1;
            }
            catch (Exception ex)
            {
                try
                {
                    slides = presentation.Slides;
                    slide = slides[slideIndex];
                    slideIndex = slide.SlideIndex + 1;
                }
                catch (Exception ei)
                {
                    return;
                }
            }

            // Example: with slidescount 10, pressing next on slide 10 gives slideIndex 11.
            // END_REACED is reported and nothing moves.
            if (slideIndex > slidescount)
            {
                Console.WriteLine("It is already last page");
                sendPPTState(PPTStateEnum.END_REACED);
            }
            else
            {
                // Select works on the slide in the document window. If it throws, the first
                // slideshow window is advanced instead and its current slide is cached.
                try
                {
                    slide = slides[slideIndex];
                    slides[slideIndex].Select();
                }
                catch
                {
                    pptApplication.SlideShowWindows[1].View.Next();
                    slide = pptApplication.SlideShowWindows[1].View.Slide;
                }
                // Reports the index read back from the slide itself, which can differ from
                // slideIndex when the slideshow fallback moved the view.
                prepareDataForSending(slide.SlideIndex, slide.Application.ActivePresentation);

                // Moving onto the last slide also reports END_REACED, so the receiver learns about
                // the boundary one step early.
                if (slideIndex == slidescount) sendPPTState(PPTStateEnum.END_REACED);
            }
        }

        //click method for the "back" button
        private void prevSlice_Click(object sender, RoutedEventArgs e)
        {
            if (pptApplication == null || presentation == null) return;
            try
            {
                // Refetches slides and the slide when the cached COM slide fails, just as
                // nextSlice_Click does.
                slideIndex = slide.SlideIndex - 1;
            }
            catch (Exception ex)
            {
                try
                {
                    slides = presentation.Slides;
                    slide = slides[slideIndex];
                    slideIndex = slide.SlideIndex - 1;
                }
                catch (Exception ei)
                {
                    return;
                }
            }

            // Example: on slide 1, slideIndex becomes 0. BEGIN_REACED is sent and no slide is
            // selected.
            if (slideIndex >= 1)
            {
                try
                {
                    slide = slides[slideIndex];
                    slides[slideIndex].Select();
                }
                catch
                {
                    // Runs only when Select throws: the slideshow view steps back and its slide
                    // becomes the cached one.
                    pptApplication.SlideShowWindows[1].View.Previous();
                    slide = pptApplication.SlideShowWindows[1].View.Slide;
                }

                prepareDataForSending(slide.SlideIndex, slide.Application.ActivePresentation);
                // Arriving on slide 1 reports BEGIN_REACED together with the normal slide report.
                if (slideIndex == 1) sendPPTState(PPTStateEnum.BEGIN_REACED);
            }
            else
            {
                Console.WriteLine("It is already Fist Page");
                sendPPTState(PPTStateEnum.BEGIN_REACED);
            }
        }

        private void firstSlice_Click(object sender, RoutedEventArgs e)
        {
            if (pptApplication == null || presentation == null) return;
            try
            {
                // The sum is not used. The statement only tests whether the cached slide still
                // answers, so that the catch can refetch it.
                int i = slide.SlideIndex + 1;
            }
            catch (Exception ex)
            {
                try
                {
                    slides = presentation.Slides;
                    slide = slides[slideIndex];
                    slideIndex = 1;
                }
                catch (Exception ei)
                {
                    return;
                }
            }

            try
            {
                // Tries the document-window selection first and falls back to the slideshow view's
                // First when Select throws.
                slides[1].Select();
                slide = slides[1];
            }
            catch
            {
                pptApplication.SlideShowWindows[1].View.First();
                slide = pptApplication.SlideShowWindows[1].View.Slide;
            }

            prepareDataForSending(slide.SlideIndex, slide.Application.ActivePresentation);
        }

        //click method for the "last" button
        private void lastSlice_Click(object sender, RoutedEventArgs e)
        {
            if (pptApplication == null || presentation == null) return;
            try
            {
                // Same liveness probe as in firstSlice_Click. The fallback refetches slides and
                // slide but leaves slideIndex unchanged.
                int i = slide.SlideIndex + 1;
            }
            catch (Exception ex)
            {
                try
                {
                    slides = presentation.Slides;
                    slide = slides[slideIndex];
                }
                catch (Exception ei)
                {
                    return;
                }
            }

            try
            {
                // Uses slidescount from hook time as the index of the last slide.
                slides[slidescount].Select();
                slide = slides[slidescount];
            }
            catch
            {
                pptApplication.SlideShowWindows[1].View.Last();
                slide = pptApplication.SlideShowWindows[1].View.Slide;
            }

            prepareDataForSending(slide.SlideIndex, slide.Application.ActivePresentation);
        }

        private void goto_Click(object sender, RoutedEventArgs e)
        {
            if (pptApplication == null || presentation == null) return;
            try
            {
                int i = slide.SlideIndex + 1;
            }
            catch (Exception ex)
            {
                try
                {
                    slides = presentation.Slides;
                    slide = slides[slideIndex];
                }
                catch (Exception ei)
                {
                    return;
                }
            }

            int index = 0;
            try
            {
                // Reads the target from sliceTB. performData fills that box for command 5 before
                // calling this handler. Text that is not a number returns without any message.
                index = int.Parse(sliceTB.Text);
            }
            catch (Exception exc)
            {
                return;
            }

            // Unlike next and last, this checks against the live slides.Count instead of the
            // cached slidescount.
            if (index < 1 || index > slides.Count)
            {
                Console.WriteLine("Slide Index ungültig.");
                return;
            }

            slideIndex = index;
            try
            {
                slide = slides[slideIndex];
                try
                {
                    // GotoSlide needs a running slideshow window. Without one it throws and the
                    // slide is selected in the editing view instead.
                    presentation.SlideShowWindow.View.GotoSlide(slideIndex);
                }
                catch (Exception exf)
                {
                    slide.Select();
                }

                prepareDataForSending(slide.SlideIndex, slide.Application.ActivePresentation);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fehler beim Springen auf Slide " + index + ": " + ex.Message);
            }
        }

        // Loads the configured presentation file
        private void load_Click(object sender, RoutedEventArgs e)
        {
            loadPPT();
        }

        private void selectWatchfolder_Click(object sender, RoutedEventArgs e)
        {
            // The chosen folder is saved at once, so the next WatchFolderTimer tick scans it.
            System.Windows.Forms.FolderBrowserDialog fd = new System.Windows.Forms.FolderBrowserDialog();
            if (fd.ShowDialog()==System.Windows.Forms.DialogResult.OK)
            {
                Config.WatchfolderPath = fd.SelectedPath;
                SaveConfiguration(configPath, Config, false);
            }
        }

        #endregion

        #region PPT Handling

        /// <summary>
        /// Aborts any running hook thread until it is dead, then clears the ready flag before the
        /// new thread starts. performData therefore rejects commands for the whole search. The new
        /// thread is a background thread, so it does not keep the process alive.
        /// </summary>
        private void startHooking()
        {
            while (hookingThread != null && hookingThread.IsAlive)
                try
                {
                    hookingThread.Abort();
                }
                catch (Exception e)
                {
                }

            presentationHookingIsReady = false;
            hookingThread = new Thread(tryToHookRunningPresentation) { IsBackground = true };
            hookingThread.Start();
        }

        /// <summary>
        /// Polls every 500 ms until a PowerPoint instance with at least one open presentation is
        /// found, then returns, which ends the thread. While no instance is registered,
        /// GetActiveObject throws and the loop tries again. States go out in the order
        /// PPT_Accessing, PPT_Loaded, Pesentation_Found, Ready.
        /// </summary>
        private void tryToHookRunningPresentation()
        {
            Console.WriteLine("Suche laufende Präsentation..." + DateTime.Now.ToLongTimeString());
            sendPPTState(PPTStateEnum.PPT_Accessing);

            while (true)
            {
                try
                {
                    Application application = Marshal.GetActiveObject("PowerPoint.Application") as Application;
                    if (application != null && application.Presentations.Count > 0)
                    {
                        pptApplication = application;
                        sendPPTState(PPTStateEnum.PPT_Loaded);

                        presentation = pptApplication.ActivePresentation;
                        sendPPTState(PPTStateEnum.Pesentation_Found);

                        slides = presentation.Slides;
                        slidescount = slides.Count;
                        // SlideShowWindow throws when no slideshow is running. The catch then
                        // starts from slide 1 of the edit view.
                        try
                        {
                            slide = presentation.SlideShowWindow.View.Slide;
                        }
                        catch (Exception e)
                        {
                            slide = slides[1];
                        }
                        slideIndex = slide.SlideIndex;

                        // Handlers are added to whichever application object was found. They
                        // update the cached slide and report every slide change or build step
                        // without any UI action.
                        pptApplication.SlideShowNextSlide += PptApplication_SlideShowNextSlide;
                        pptApplication.SlideShowNextClick += PptApplication_SlideShowNextClick;
                        pptApplication.SlideSelectionChanged += pptApplication_SlideSelectionChanged;
                        pptApplication.PresentationOpen += pptApplication_PresentationOpen;
                        pptApplication.PresentationClose += PptApplication_PresentationClose;

                        // Set before Ready is sent, so commands arriving after the receiver sees
                        // Ready are accepted.
                        presentationHookingIsReady = true;
                        sendPPTState(PPTStateEnum.Ready);
                        Console.WriteLine("Präsentation verbunden..." + DateTime.Now.ToLongTimeString());

                        prepareDataForSending(slideIndex, presentation);
                        // Runs on the hook thread, so the slide box and the ndiSender check are
                        // marshalled to the UI thread.
                        this.Dispatcher.Invoke(() =>
                        {
                            showCurrentSlideIndex(slideIndex);
                            checkNDIConditions();
                        });
                        return;
                    }
                }
                catch (Exception e)
                {
                }

                Thread.Sleep(500);
            }
        }

        private void loadPPT()
        {
            // Rejects an empty path, a missing file or an extension that isPresentationFile does
            // not accept, and reports FNF instead of loading.
            if (Config.PPTFile.Length == 0 || !File.Exists(Config.PPTFile) || !isPresentationFile(Config.PPTFile))
            {
                sendPPTState(PPTStateEnum.FNF);
                Console.WriteLine("Datei nicht gefunden.");
                return;
            }

            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("Starte Ladevorgang..." + DateTime.Now.ToLongTimeString());
            sendPPTState(PPTStateEnum.PPT_Loading);
            Console.ResetColor();

            slideIndex = 1;

            // Stops any search in progress, because the PowerPoint processes are about to be
            // killed and the hook is restarted afterwards.
            if (hookingThread != null && hookingThread.IsAlive) hookingThread.Abort();

            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine("Hook überwunden...Schließe aktive Präsentation..." + DateTime.Now.ToLongTimeString());
            Console.ResetColor();
            //close any existing presentations
            try
            {
                try
                {
                    if (pptApplication != null)
                    {
                        string caption = pptApplication.Caption;
                        // killProcessIdByWindowTitle also kills every process whose name contains
                        // "POWERPNT". Even the placeholder title in the else branch therefore ends
                        // running PowerPoint processes.
                        killProcessIdByWindowTitle(caption);
                    }
                    else
                        killProcessIdByWindowTitle("novalidwindow");

                Console.ForegroundColor = ConsoleColor.White;
                    Console.WriteLine("Aktive Präsentation geschlossen..." + DateTime.Now.ToLongTimeString());
                    Console.ResetColor();
                }
                catch (Exception exd)
                {
                    pptApplication = null;
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Aktive Präsentation musste nicht gechlossen werden..." + exd.Message + " " +
                                      DateTime.Now.ToLongTimeString());
                    Console.ResetColor();
                }

                // Checks the file again, then opens it through the shell with a maximized window
                // style. The "Show" verb is added only when StartFullScreen is set.
                if (Config.PPTFile.Length > 0 && File.Exists(Config.PPTFile) && isPresentationFile(Config.PPTFile))
                {
                    Console.ForegroundColor = ConsoleColor.DarkGreen;
                    Console.WriteLine("PPT wird geladen..." + DateTime.Now.ToLongTimeString());
                    Console.ResetColor();
                    ProcessStartInfo info = new ProcessStartInfo(Config.PPTFile);
                    info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Maximized;
                    if (Config.StartFullScreen) info.Verb = "Show";
                    System.Diagnostics.Process.Start(info);
                }

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("PPT geladen..." + DateTime.Now.ToLongTimeString());
                Console.ResetColor();
                // Restarts hooking so the new instance is found. The search keeps polling until
                // the opened presentation is listed.
                startHooking();
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Starte Loading-Hook..." + DateTime.Now.ToLongTimeString());
                Console.ResetColor();
            }
            catch (Exception e)
            {
                Console.WriteLine("Fehler beim ausführen der PPT-Datei: " + e);
            }
        }

        /// <summary>
        /// Accepts any extension beginning with .ppt or .pps, ignoring case. For example, ".pptx"
        /// and ".PPSM" pass, while ".pdf" and a path with no extension fail. An ArgumentException
        /// from GetExtension, such as one caused by invalid path characters, also counts as not a
        /// presentation.
        /// </summary>
        private static bool isPresentationFile(string path)
        {
            string ext;
            try
            {
                ext = Path.GetExtension(path);
            }
            catch (ArgumentException)
            {
                return false;
            }

            if (string.IsNullOrEmpty(ext)) return false;
            return ext.StartsWith(".ppt", StringComparison.OrdinalIgnoreCase) ||
                   ext.StartsWith(".pps", StringComparison.OrdinalIgnoreCase);
        }

        #endregion


        #region ppApplication Events

        /// <summary>
        /// Reads the build-step position of the first slideshow window and forwards it. Without a
        /// slideshow these calls throw and nothing is sent. prepareDataForSending and others call
        /// this with null arguments only to push the current click state.
        /// </summary>
        private void PptApplication_SlideShowNextClick(SlideShowWindow Wn, Effect nEffect)
        {
            try
            {
                int clickCount = pptApplication.SlideShowWindows[1].View.GetClickCount();
                int clickIndex = pptApplication.SlideShowWindows[1].View.GetClickIndex();
                sendClicksToClients(clickIndex, clickCount);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Only stores the chosen path in Config and the text box. Loading happens through
        /// load_Click.
        /// </summary>
        private void selectPPT_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog fd = new System.Windows.Forms.OpenFileDialog();
            fd.Title = "Select a PowerPoint file";
            fd.Filter = "PPT Files(*.PPT;*.PPTX)|*.PPT;*.PPTX";
            if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Config.PPTFile = fd.FileName;
                pptTB.Text = fd.FileName;
            }
        }

        /// <summary>
        /// Quits and releases PowerPoint only when its Presentations collection is empty. The
        /// cached presentation, slides and slide fields are left as they are.
        /// </summary>
        private void PptApplication_PresentationClose(Presentation Pres)
        {
            if (pptApplication.Presentations.Count == 0)
            {
                pptApplication.Quit();
                Marshal.ReleaseComObject(pptApplication);
                pptApplication = null;
            }
        }

        private void pptApplication_PresentationOpen(Presentation pres)
        {
            // A newly opened presentation is reported by name with slide 1, followed by its click
            // state.
            sendDataToClients(pres.Name, 1);
            PptApplication_SlideShowNextClick(null, null);
        }

        private void pptApplication_SlideSelectionChanged(SlideRange sldRange)
        {
            // Takes the slide number from the active window's selection, then reports and displays
            // the index of the range PowerPoint passed in.
            slide = slides[pptApplication.ActiveWindow.Selection.SlideRange.SlideNumber];
            prepareDataForSending(sldRange.SlideIndex, sldRange.Application.ActivePresentation);
            this.Dispatcher.Invoke(() => showCurrentSlideIndex(sldRange.SlideIndex));
        }

        private void PptApplication_SlideShowNextSlide(SlideShowWindow Wn)
        {
            // Caches the first slideshow window's slide but reports the slide of the window that
            // raised the event.
            slide = pptApplication.SlideShowWindows[1].View.Slide;
            int currentSlide = Wn.View.Slide.SlideIndex;

            prepareDataForSending(currentSlide, Wn.Application.ActivePresentation);
            this.Dispatcher.Invoke(() => showCurrentSlideIndex(currentSlide));
        }

        /// <summary>
        /// Starts the slideshow with the presentation's own settings on a thread-pool task, so the
        /// calling dispatcher thread is not held while it starts.
        /// </summary>
        private void goFullScreen()
        {
            if (presentation != null)
                try
                {
                    Task.Run(() => presentation.SlideShowSettings.Run());
                }
                catch (Exception ex)
                {
                }
        }
        #endregion


        /// <summary>
        /// Must run on the UI thread. Callers on other threads go through Dispatcher.Invoke.
        /// </summary>
        private void showCurrentSlideIndex(int slideIndex)
        {
            currentSlideTB.Text = "" + slideIndex;
        }

        /// <summary>
        /// Sends the presentation's full path, or "- unknown -" when there is none, with the given
        /// index, then the current click state. Each slide report therefore produces two packets.
        /// </summary>
        private void prepareDataForSending(int slideIndex, Presentation presentation)
        {
            string fileData = "- unknown -";

            if (presentation != null) fileData = presentation.FullName;
            sendDataToClients(fileData, slideIndex);
            PptApplication_SlideShowNextClick(null, null);
        }
        #region Client stuff

        private UdpClient heartbeatClient = null;
        /// <summary>
        /// Target of the TCP BeginRead. ReadStreamCallback replaces it with a new array after each
        /// read.
        /// </summary>
        private byte[] clientReadBuffer = new byte[1024];
        /// <summary>
        /// Closes any earlier listener before binding UDP port 15549 again, and clears the send
        /// flag so a stuck sender cannot block later sends. If binding fails, the error is logged
        /// and no heartbeat is received until the next call.
        /// </summary>
        private void startListeningToHeartBeat()
        {
            if (heartbeatClient != null) heartbeatClient.Close();
            sendingInProgress = 0;
            Console.WriteLine("Empfange Heartbeat...");
            try
            {
                heartbeatClient = new UdpClient(15549);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Error connecting to UNIVERSE network: " + exc.Message);
                return;
            }

            try
            {
                heartbeatClient.BeginReceive(Receive, new object());
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Completes one datagram and re-arms itself at the end. EndReceive throws after
        /// startListeningToHeartBeat closes the client, and that return ends the old receive chain.
        /// </summary>
        private void Receive(IAsyncResult ar)
        {
            IPEndPoint sender = new IPEndPoint(IPAddress.Any, 15549);

            byte[] receiveBytes = null;
            try
            {
                receiveBytes = heartbeatClient.EndReceive(ar, ref sender);
            }
            catch (Exception e)
            {
                return;
            }

            // While connected, the listener is not re-armed, so heartbeats are ignored until
            // resetConnection starts a new listener.
            if (universeClient != null && universeClient.Connected) return;

            // Undoes the byte shift on the datagram: even positions get 21 added and odd positions
            // get 15 subtracted, with byte wrap-around. Example: 0x10, 0x20 becomes 0x25, 0x11.
            bool oddIndex = false;
            for (int i = 0; i < receiveBytes.Length; i++)
            {
                if (oddIndex) receiveBytes[i] -= 15;
                else receiveBytes[i] += 21;
                oddIndex = !oddIndex;
            }

            string receiveString = Encoding.ASCII.GetString(receiveBytes);

            if (Config.AutodetectUNIVERSE)
            {
                string[] splitted = receiveString.Split('.');
                if (splitted.Length == 5 && splitted[4].Contains("UV3"))
                {
                    string ip = splitted[0] + "." + splitted[1] + "." + splitted[2] + "." + splitted[3];
                    IPAddress ipAddress = null;
                    try
                    {
                        ipAddress = IPAddress.Parse(ip);
                        // Storing the IP raises PropertyChanged, but in autodetect mode the
                        // handler skips the UniverseIP branch, so no retry thread starts.
                        Config.UniverseIP = ip;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Connection to UNIVERSE not possible - invalid IP: " + ip);
                        return;
                    }


                    // Connects synchronously on the receive callback thread. Re-arming waits until
                    // the connection attempt returns.
                    connectToUniverse(ipAddress);
                }
            }


            try
            {
                heartbeatClient.BeginReceive(Receive, new object());
            }
            catch (Exception e)
            {

            }
        }
        

        /// <summary>
        /// Returns the UUID of the first Win32_ComputerSystemProduct instance from WMI, or an empty
        /// string when there is none. connectToUniverse adds "PPT" to it as this client's
        /// identifier.
        /// </summary>
        public static string GetUUID()
        {
            string uuid = string.Empty;
            ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct");
            ManagementObjectCollection instances = mc.GetInstances();
            foreach (ManagementObject mo in instances)
            {
                uuid = mo.Properties["UUID"].Value.ToString();
                break;
            }
            return uuid;
        }



        /// <summary>
        /// Takes the shared send flag by spinning on a compare-exchange from 0 to 1, then writes a
        /// single zero byte. On failure the flag is released, the connection is reset and the timer
        /// stays stopped.
        /// </summary>
        private void PingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            pingTimer.Stop();
            if (universeClient == null) return;
            while (Interlocked.CompareExchange(ref sendingInProgress, 1, 0) == 1) Thread.Sleep(10);
            try
            {
                universeClient.GetStream().Write(new byte[1] { 0}, 0, 1);
                sendingInProgress = 0;
            }
            catch (Exception ex)
            {
                sendingInProgress = 0;
                resetConnection();
                Console.WriteLine("Connection lost.");
                return;
            }

            pingTimer.Start();
        }

        /// <summary>
        /// After closing, universeClient is null, which makes runConnectToUV try again and makes
        /// sendToUniverse and the ping return early. The restarted listener lets autodetect find
        /// the host again.
        /// </summary>
        private void resetConnection()
        {
            universeClient?.Close();
            universeClient = null;
            this.Dispatcher.BeginInvoke(new guiBoolDelegate(showConnectionState), new object[] { false });

            startListeningToHeartBeat();
        }

        private void connectToUniverse(IPAddress universeIP)
        {
            Console.WriteLine("Preparing UNIVERSE connection...");
            var localIPs = GetLocalIPs();
            var uvParts = universeIP.ToString().Split('.');
            var myIP = "";
            foreach (var ip in localIPs)
            {
                var myParts = ip.ToString().Split('.');
                if (myParts[0] == uvParts[0] && myParts[1] == uvParts[1]) myIP = ip;
            }

            if (myIP.Length == 0)
            {
                Console.WriteLine("No matching ip range found.");
                return;
            }

            // Greeting text "<localIP>|<UUID>PPT|2|<Name>", encoded as UTF-8. It is sent as is,
            // without the type byte and 1024-byte padding that the other messages use.
            string msg = myIP + "|" + GetUUID()+"PPT"+"|" + 2 + "|" + this.Config.Name;

            byte[] data = new UTF8Encoding().GetBytes(msg);

            universeClient = new TcpClient();
            try
            {
                universeClient.Connect(universeIP, 15540);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error connecting to UNIVERSE: " + e.Message);
                universeClient.Close();
                universeClient = null;
                this.Dispatcher.BeginInvoke(new guiBoolDelegate(showConnectionState), new object[] { false });
                return;
            }

            // The greeting goes out before the read loop and the ping timer start.
            this.Dispatcher.BeginInvoke(new guiBoolDelegate(showConnectionState), new object[] { true });
            sendToUniverse(data);
            Console.WriteLine("Connection to UNIVERSE established.");

            try
            {
                // Passes universeClient as the async state, so ReadStreamCallback checks the
                // client that was connected here.
                universeClient.GetStream().BeginRead(clientReadBuffer, 0, clientReadBuffer.Length,
                    this.ReadStreamCallback, universeClient);
            }
            catch (Exception e)
            {

            }

            pingTimer.Start();
        }

        private Thread connectionThread = null;
        /// <summary>
        /// Stops any previous retry thread first, so only one loop is running after this call.
        /// </summary>
        private void startConnectionThread()
        {
            stopConnectionThread();
            connectionThread = new Thread(runConnectToUV);
            connectionThread.IsBackground = true;
            connectionThread.Start();
        }

        /// <summary>
        /// Checks every 5 seconds. It does nothing while connected and skips empty or unparsable
        /// IPs. Otherwise it tries connectToUniverse, which returns on failure and leaves the next
        /// pass to retry.
        /// </summary>
        private void runConnectToUV()
        {
            while (true)
            {
                if (universeClient != null && universeClient.Connected)
                {
                    Thread.Sleep(5000);
                    continue;
                }

                if (Config.UniverseIP.Length > 0)
                {
                    IPAddress ipAddress = null;
                    try
                    {
                        ipAddress = IPAddress.Parse(Config.UniverseIP);
                    }
                    catch (Exception e)
                    {
                        Thread.Sleep(5000);
                        continue;
                    }

                    connectToUniverse(ipAddress);
                }

                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Acts only while a retry thread is alive. In that case it also drops the TCP connection
        /// and shows the disconnected state.
        /// </summary>
        private void stopConnectionThread()
        {
            if (connectionThread != null && connectionThread.IsAlive)
            {
                try
                {
                    connectionThread.Abort();
                }
                catch (Exception eex) { }

                connectionThread = null;

                this.Dispatcher.BeginInvoke(new guiBoolDelegate(showConnectionState), new object[] { false });

                try
                {
                    // Also close if its not a thead but connection. Have to use this for catch of exception!
                    universeClient.Close();
                    universeClient = null;
                }
                catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// A new connection clears the last folder listing, so the next watch-folder tick sends the
        /// full list to the new peer.
        /// </summary>
        private void showConnectionState(bool isConnected)
        {
            if (isConnected)
            {
                spotConnected.Visibility = Visibility.Visible;
                spotConnecting.Visibility = Visibility.Hidden;
                lastWatchFolderResult = "";
            }
            else
            {
                spotConnected.Visibility = Visibility.Hidden;
                spotConnecting.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Collects the IPv4 unicast addresses of interfaces that are up, as strings, for the
        /// subnet match in connectToUniverse.
        /// </summary>
        public static List<string> GetLocalIPs()
        {
            var add = new List<string>();

            foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())

            {
                if (netInterface.OperationalStatus == OperationalStatus.Up)

                {
                    foreach (UnicastIPAddressInformation ip in netInterface.GetIPProperties().UnicastAddresses)

                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.Address.ToString().Length > 6)

                        {
                            try
                            {
                                IPAddress.Parse(ip.Address.ToString());
                                add.Add(ip.Address.ToString());
                            }
                            catch (Exception e)
                            {
                            }
                        }
                    }
                }
            }

            return add;
        }

        /// <summary>
        /// An exception while ending the read resets the connection. A read of 0 bytes starts no
        /// further read, so the connection is then only reset by a failing ping or send.
        /// </summary>
        protected void ReadStreamCallback(IAsyncResult ar)
        {
            TcpClient t = (TcpClient)ar.AsyncState;
            int read = 0;
            try
            {
                if (t.Connected) read = t.GetStream().EndRead(ar);
            }
            catch (Exception e)
            {
                resetConnection();
                Console.WriteLine("Connection lost.");
                return;
            }

            if (read > 0)
            {
                // Copies the received bytes before the buffer is replaced, because performData
                // runs later on the dispatcher thread.
                List<byte> rawBytes = new List<byte>();
                for (int i = 0; i < read; i++)
                    rawBytes.Add(clientReadBuffer[i]);
                this.Dispatcher.BeginInvoke(new Action(() => performData(rawBytes.ToArray())));

                clientReadBuffer = new byte[1024];
                try
                {
                    universeClient.GetStream().BeginRead(clientReadBuffer, 0, clientReadBuffer.Length,
                        this.ReadStreamCallback, universeClient);
                }
                catch (Exception e)
                {

                }
            }
        }

        /// <summary>
        /// A frame is three fixed header bytes, a command byte at index 3, an optional payload, and
        /// a final 0xff. For example, command 1 (next) is a 5-byte frame with no payload. Shorter
        /// frames and frames with a wrong header or end byte are dropped.
        /// </summary>
        private void performData(byte[] data)
        {
            if (data.Length < 5) return;

            if (data[0] != 0x22 || data[1] != 0x41 || data[2] != 0x80 || data[data.Length - 1] != 0xff ||
                data.Length < 5) return;
            
            if (data[3] == 10)
            {
                // Set new watch folder
                List<byte> nData = new List<byte>();
                // The payload between the command byte and the end byte is an ASCII folder path.
                // It is used only if it is not empty and Directory.Exists finds it.
                for (int i = 4; i < data.Length - 1; i++) nData.Add(data[i]);

                string watchPath = encoder.GetString(nData.ToArray());
                if (watchPath.Length == 0) return;
                try
                {
                    if (!Directory.Exists(watchPath)) return;
                }
                catch (Exception e)
                {

                }

                Config.WatchfolderPath = watchPath;

                lastWatchFolderResult = "";
                SaveConfiguration(configPath, Config, false);
                return;
            }

            // Command 7 clears the last folder listing even when rejected, so the listing is sent
            // again once a later sync is accepted.
            if (!presentationHookingIsReady && data[3] != 6)
            {
                Console.WriteLine("Hooking im Gange - breche ab.");
                if (data[3] == 7) lastWatchFolderResult = "";
                return;
            }

            if (data[3] == 1) // next
            {
                // performData is invoked through the dispatcher, so the navigation handlers run on
                // the UI thread.
                nextSlice_Click(this, null);
            }
            else if (data[3] == 2) // prev
            {
                prevSlice_Click(this, null);
            }
            else if (data[3] == 3) // first
            {
                firstSlice_Click(this, null);
            }
            else if (data[3] == 4) // end
            {
                lastSlice_Click(this, null);
            }
            else if (data[3] == 5) // slice
            {
                string sliceStr = "";
                // Each payload byte is appended as its decimal value. Bytes 1 and 2 give "12", and
                // a single byte 12 also gives "12".
                for (int i = 4; i < data.Length - 1; i++) sliceStr += data[i];

                if (sliceStr.Length == 0) return;
                this.Dispatcher.Invoke(new Action(() => { sliceTB.Text = sliceStr; }));
                goto_Click(this, null);
            }
            else if (data[3] == 6) // load new project
            {
                // Byte 4 is the full-screen flag (1 for on), and the ASCII project path starts at
                // byte 5.
                this.Dispatcher.Invoke(new Action(() => { fullScreenCB.IsChecked = data[4] == 1; }));

                List<byte> nData = new List<byte>();
                for (int i = 5; i < data.Length - 1; i++) nData.Add(data[i]);

                string projectStr = encoder.GetString(nData.ToArray());
                if (projectStr.Length == 0) return;
                this.Dispatcher.Invoke(new Action(() => { pptTB.Text = projectStr; }));
                // The load runs from Config.PPTFile, as loadPPT reads only that property.
                load_Click(this, null);
            }
            else if (data[3] == 7) // request a sync
            {
                // Sends a fresh slide report and click state on request, with a null presentation
                // ("- unknown -") when nothing is hooked.
                if (pptApplication != null)
                {
                    prepareDataForSending(slideIndex, pptApplication.ActivePresentation);
                    PptApplication_SlideShowNextClick(null, null);
                    lastWatchFolderResult = "";
                }
                else
                {
                    prepareDataForSending(slideIndex, null);
                    PptApplication_SlideShowNextClick(null, null);
                    lastWatchFolderResult = "";
                }
            }
            else if (data[3] == 8) // request pp close
            {
                // close old presentation. 
                if (pptApplication != null && presentation != null)
                {
                    // Forces a collection and runs pending finalizers before the processes are
                    // killed and the COM references released.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    Console.WriteLine("Schließe Präsentation..." + DateTime.Now.ToLongTimeString());
                    try
                    {
                        if (pptApplication != null)
                            killProcessIdByWindowTitle(pptApplication.Caption);
                        else
                            killProcessIdByWindowTitle("novalidtitle");
                        Marshal.FinalReleaseComObject(presentation);
                    }
                    catch (Exception ey)
                    {
                    }
                    if (pptApplication != null)
                    {
                        Marshal.FinalReleaseComObject(pptApplication);
                        pptApplication = null;
                    }

                    Console.WriteLine("Präsentation geschlossen..." + DateTime.Now.ToLongTimeString());
                    sendPPTState(PPTStateEnum.PPT_Closed);
                }

                // After that, it attaches to any PowerPoint instance that is still registered,
                // quits it and kills processes by its title. When none is running, the lookup
                // throws and only a message is logged.
                if (hookingThread != null && hookingThread.IsAlive) hookingThread.Abort();
                try
                {
                    pptApplication = Marshal.GetActiveObject("PowerPoint.Application") as Application;
                    string title = pptApplication.Caption;
                    pptApplication.Quit();
                    Marshal.FinalReleaseComObject(pptApplication);
                    pptApplication = null;

                    killProcessIdByWindowTitle(title);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error closing: " + e.Message);
                }
            }
            else if (data[3] == 9) // Enable / disable NDI
            {
                // Setting the property raises PropertyChanged, which runs checkNDIConditions, and
                // the value is then saved.
                if (data[4] == 0) Config.StartNDIForPresentations = false;
                else Config.StartNDIForPresentations = true;
                SaveConfiguration(configPath, Config, false);
            }
            else if (data[3] == 11) // full screen presentation
            {
                this.Dispatcher.Invoke(() => goFullScreen());
            }
        }

        #endregion

        #region Send Data to Universe and Clients

        /// <summary>
        /// Layout: type byte 0x47, the message length as 4 bytes in machine byte order, random
        /// padding up to 1024 bytes, then the message. Example: "5|C:\a.pptx" is 11 bytes, so the
        /// packet is 1035 bytes with the text starting at offset 1024.
        /// </summary>
        private void sendPPTState(PPTStateEnum pptState)
        {
            string msgStr = ((byte)pptState) + "|" + Config.PPTFile;
            byte[] msgBytes = encoder.GetBytes(msgStr);
            List<byte> buffer = new List<byte>();
            buffer.Add(0x47);
            buffer.AddRange(BitConverter.GetBytes(msgBytes.Length));
            addRandomValues(buffer);
            buffer.AddRange(msgBytes);

            sendToUniverse(buffer.ToArray());
        }

        private void sendDataToClients(string presName, int sliceIndex)
        {
            // Message "<name>|<slide index>|<slide count>", such as "C:\x.pptx|3|10", sent with
            // type byte 0x46.
            string msgStr = presName + "|" + sliceIndex+"|"+slidescount;
            byte[] msgBytes = encoder.GetBytes(msgStr);
            List<byte> buffer = new List<byte>();
            buffer.Add(0x46);
            buffer.AddRange(BitConverter.GetBytes(msgBytes.Length));
            addRandomValues(buffer);
            buffer.AddRange(msgBytes);

            sendToUniverse(buffer.ToArray());
        }

        private void sendClicksToClients(int clickIndex, int clickCount)
        {
            // Shares type 0x46 with slide reports. The "!CLICKS!" prefix tells the two apart.
            string msgStr = "!CLICKS!" + "|" + clickIndex + "|" + clickCount;
            byte[] msgBytes = encoder.GetBytes(msgStr);
            List<byte> buffer = new List<byte>();
            buffer.Add(0x46);
            buffer.AddRange(BitConverter.GetBytes(msgBytes.Length));
            addRandomValues(buffer);
            buffer.AddRange(msgBytes);

            sendToUniverse(buffer.ToArray());
        }

        private void sendFolderResultsToClients(string folderData)
        {
            // Also type 0x46, told apart by "!FOLDER!". folderData holds full paths separated by
            // '^', or is empty.
            string msgStr = "!FOLDER!" + "|" + folderData;
            byte[] msgBytes = encoder.GetBytes(msgStr);
            List<byte> buffer = new List<byte>();
            buffer.Add(0x46);
            buffer.AddRange(BitConverter.GetBytes(msgBytes.Length));
            addRandomValues(buffer);
            buffer.AddRange(msgBytes);

            sendToUniverse(buffer.ToArray());
        }

        /// <summary>
        /// Pads from the current count up to 1024 bytes, with values 0 to 254 because the upper
        /// bound of Next is exclusive. A buffer already at 1024 or more is left as it is.
        /// </summary>
        private void addRandomValues(List<byte> buffer)
        {
            for (int i = buffer.Count; i < 1024; i++)
                buffer.Add((byte)rand.Next(0, 255));
        }

        /// <summary>
        /// 0 means free and 1 means a write is in progress. PingTimer_Elapsed and sendToUniverse
        /// take the flag with Interlocked.CompareExchange, and every exit path sets it back to 0.
        /// </summary>
        private int sendingInProgress = 0;
        private Timer inputTimer = new Timer(1000);
        /// <summary>
        /// Returns silently when not connected, so states produced before a connection are dropped.
        /// Multi-byte sends pause the ping timer and restart it afterwards. After a failure,
        /// universeClient is null, so the restarted ping stops itself on its next tick.
        /// </summary>
        private void sendToUniverse(byte[] buffer)
        {
            if (universeClient == null) return;
            if (!universeClient.Connected) return;
            if (buffer.Length > 1) pingTimer.Stop();
            while (Interlocked.CompareExchange(ref sendingInProgress, 1, 0) == 1) Thread.Sleep(10);
            try
            {
                universeClient.GetStream().Flush();
                universeClient.GetStream()
                    .Write(buffer, 0, buffer.Length);
            }
            catch (Exception exc)
            {
                sendingInProgress = 0;
                Console.WriteLine("Error sending to UNIVERSE: " + exc.Message);
                resetConnection();
            }

            if (buffer.Length > 1) pingTimer.Start();
            sendingInProgress = 0;
        }
        #endregion
        #region Configuration

        /// <summary>
        /// The result type comes from defaultConfig. A missing file returns defaultConfig, after
        /// saving it, when createIfEmpty is set, and null otherwise. A parse failure returns
        /// defaultConfig or null by the same flag.
        /// </summary>
        public static object LoadConfiguration(string configPath, object defaultConfig, bool showError,
            bool createIfEmpty)
        {
            if (configPath.Length == 0 || !File.Exists(configPath))
            {
                if (createIfEmpty)
                {
                    if (showError) MessageBox.Show("Config file not existing - creating new by default.");
                    SaveConfiguration(configPath, defaultConfig, showError);
                    return defaultConfig;
                }

                return null;
            }

            var serializer = new XmlSerializer(defaultConfig.GetType());
            try
            {
                using (StreamReader reader = new StreamReader(configPath))
                {
                    var config = serializer.Deserialize(reader);
                    reader.Close();
                    return config;
                }
            }
            catch (Exception e)
            {
                if (showError) MessageBox.Show("Fehler beim Laden der Konfigurationdatei: " + e.Message);
                if (createIfEmpty) return defaultConfig;
            }

            return null;
        }

        /// <summary>
        /// Serializes to configPath plus "_" first. Only after a complete write is the old file
        /// deleted and the temporary file moved into place, so a failed write leaves the previous
        /// configuration untouched and returns false.
        /// </summary>
        public static bool SaveConfiguration(string configPath, object config, bool showError)
        {
            var serializer = new XmlSerializer(config.GetType());
            try
            {
                using (StreamWriter writer = new StreamWriter(configPath+"_"))
                {
                    serializer.Serialize(writer, config);
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                if (showError) MessageBox.Show("Error writing configuration: " + e.Message);
                try
                {
                    File.Delete(configPath + "_");
                }
                catch (Exception e2)
                {
                }

                return false;
            }

            if (File.Exists(configPath)) File.Delete(configPath);
            File.Move(configPath + "_", configPath);
            return true;
        }        

        #endregion


        /// <summary>
        /// Kills every process whose main window title equals windowTitle, and also every process
        /// whose name contains "POWERPNT" (case-sensitive), whatever title was passed. An exception
        /// from Kill reaches the caller.
        /// </summary>
        public void killProcessIdByWindowTitle(String windowTitle)
        {
            Process[] pList = Process.GetProcesses();
            for (int i = 0; i < pList.Length; i++)
            {
                if(pList[i].MainWindowTitle.Equals(windowTitle) || pList[i].ProcessName.Contains("POWERPNT"))
                {
                    pList[i].Kill();
                }
            }
        }

        /// <summary>
        /// Minimizing hides the taskbar entry and shows the tray icon. Any other state reverses
        /// this.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized)
            {
                this.ShowInTaskbar = false;
                nIcon.Visible = true;
            }
            else
            {
                this.ShowInTaskbar = true;
                nIcon.Visible = false;
            }
        }



        private void nIcon_Click(object sender, EventArgs e)
        {
            this.WindowState = WindowState.Normal;
        }

        /// <summary>
        /// Disables the autodetect checkbox for one second. The DispatcherTimer ticks on the UI
        /// thread and stops itself after the first tick.
        /// </summary>
        private void autodetect_Click(object sender, RoutedEventArgs e)
        {
            ((CheckBox)sender).IsEnabled = false;
            ((CheckBox)sender).Opacity = 0.5;

            DispatcherTimer dt = new DispatcherTimer();
            dt.Interval = TimeSpan.FromSeconds(1);
            dt.Tick += (s, e2) =>
            {
                dt.Stop();
                ((CheckBox)sender).IsEnabled = true;
                ((CheckBox)sender).Opacity = 1;
            };
            dt.Start();
            
        }

        /// <summary>
        /// The else-if condition is the exact opposite of the if, so each call either starts
        /// ndiSender, named after Config.Name and the host name, or stops it.
        /// </summary>
        private void checkNDIConditions()
        {
            if (Config.StartNDIForPresentations && presentation != null)
                ndiSender.startSendNDI("UV SatPPT-"+Config.Name, System.Net.Dns.GetHostName());
            else if(!Config.StartNDIForPresentations || presentation == null)
                ndiSender.stopSendingNDI();
        }

        /// <summary>
        /// Scans every 3 seconds. lastWatchFolderResult holds the last listing sent, and setting it
        /// to "" forces the next non-empty listing to be sent.
        /// </summary>
        private Timer watchFolderTimer = new Timer(3000) { AutoReset = true };
        private string lastWatchFolderResult = "";
        /// <summary>
        /// Joins the found full paths with '^' and sends them only when the text differs from the
        /// last one sent. When both are empty nothing is sent. When the folder empties after a
        /// listing was sent, an empty listing goes out once. Exceptions are ignored and the next
        /// tick tries again.
        /// </summary>
        private void WatchFolderTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (Config.WatchfolderPath.Length == 0 || !Directory.Exists(Config.WatchfolderPath)) return;
                string[] searchResult = GetFiles(Config.WatchfolderPath, "*.ppt*|*.pps*", SearchOption.AllDirectories);
                string resultString = "";
                foreach (var found in searchResult)
                    resultString += found + "^";

                if (resultString.Length > 0 || lastWatchFolderResult.Length > 0)
                {
                    if (resultString.Length > 0) resultString = resultString.Substring(0, resultString.Length - 1);
                    if (resultString == lastWatchFolderResult) return;
                    lastWatchFolderResult = resultString;
                    sendFolderResultsToClients(resultString);
                }
            }
            catch (Exception exc)
            {
            }
        }

        #region GetFolderContents
        private string[] GetFiles(string sourceFolder, string filters, System.IO.SearchOption searchOption)
        {
            // Runs one recursive Directory.GetFiles per '|'-separated pattern. "*.ppt*" also
            // matches .pptx, and hidden files are skipped below.
            var fileNames = filters.Split('|').SelectMany(filter => System.IO.Directory.GetFiles(sourceFolder, filter, searchOption)).ToArray();
            List<FileInfo> nFiles = new List<FileInfo>();
            for(int i=0;i<fileNames.Length;i++)
            {
                FileInfo fi = new FileInfo(fileNames[i]);
                if ((fi.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden) continue;
                nFiles.Add(fi);
            }

            // "Newest First" and "Newest Changed First" sort ascending by creation and last-write
            // time. The two "Latest" rules reverse those orders. Any other SortRule gives an empty
            // result.
            if (Config.SortRule == "Name") return nFiles.OrderBy(f => f.Name).Select(x => x.FullName).ToArray();
            else if (Config.SortRule == "Newest First") return nFiles.OrderBy(f => f.CreationTime).Select(x => x.FullName).ToArray();
            else if (Config.SortRule == "Latest First") return nFiles.OrderBy(f => f.CreationTime).Select(x => x.FullName).Reverse().ToArray();
            else if (Config.SortRule == "Newest Changed First") return nFiles.OrderBy(f => f.LastWriteTime).Select(x => x.FullName).ToArray();
            else if (Config.SortRule == "Latest Changed First") return nFiles.OrderBy(f => f.LastWriteTime).Select(x => x.FullName).Reverse().ToArray();

            return new string[0];
        }
        
        #endregion
        }
}
