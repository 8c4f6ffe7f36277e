/*
 * Shows a list of photos as a timed, cross-fading slideshow. On load, a playlist is built, either
 * shuffled or rotated to begin at the chosen photo, and a DispatcherTimer advances it every
 * PhotoSlideInterval seconds. For non-local servers, a background thread downloads entries into
 * the local cache ahead of the current one, and a slide is shown only once its cached file exists.
 * A second timer hides the control bar and cursor every 10 seconds while playing, and mouse
 * activity brings them back. The UI thread and the download thread share currentPhotoMeta,
 * playList and stopDownloadFiles.
 */
using ModernWpf.Controls;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using Tallenia.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Tallenia.PhotoGallery
{
    /// <summary>
    /// SlideshowWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SlideshowWindow : Window
    {
        /// <summary>
        /// How far past the current playlist index the downloader may run. With the current photo
        /// at index 3, it fetches entries until preloadIndex reaches 23, then waits.
        /// </summary>
        private const int CACHE_SIZE = 20;

        /// <summary>
        /// Ended is set by ShowNextSlide when the list runs out without repeat; the following tick
        /// closes the window.
        /// </summary>
        private enum SlideshowState { Playing, Paused, Ended }

        private System.Windows.Threading.DispatcherTimer timer;
        private System.Windows.Threading.DispatcherTimer fullScreenTimer;
        private Metadata currentPhotoMeta;
        private List<Metadata> playList;
        private Thread downloadThread;
        /// <summary>
        /// Written on the UI thread and read by the download thread between steps.
        /// </summary>
        private bool stopDownloadFiles = false;
        /// <summary>
        /// False while the opening remote photo is still uncached; ticks then retry showing it
        /// instead of advancing.
        /// </summary>
        private bool firstPhotoShown = false;
        private IWrapper downloadWrapper;
        private SlideshowState state;
        private bool isFullScreen = false;
        /// <summary>
        /// Set by every control-bar button click so the next full-screen tick is swallowed and the
        /// bar stays visible after use.
        /// </summary>
        private bool skipNextFullScreen = false;
        private Point lastMousePosition;

        /// <summary>
        /// StartPhotoMeta, PhotoContents and ServerInfo are read when the window loads, so they are
        /// set before it is shown; an empty PhotoContents makes First() throw.
        /// </summary>
        public Metadata StartPhotoMeta { get; set; }
        public List<Metadata> PhotoContents { get; set; }
        public ServerInfo ServerInfo { get; set; }

        public SlideshowWindow()
        {
            // Paired with RemoveWindow in Window_Closed.
            WindowManager.SharedManager().AddWindow(this);
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            PlaySlideshow();
        }

        private void PlaySlideshow()
        {
            playList = GeneratePlayList();
            currentPhotoMeta = playList.First();

            if (ServerInfo.ProtocolType != ProtocolType.Local)
            {
                // A previous download thread is signalled to stop before a new one starts with a
                // fresh wrapper.
                if (downloadThread != null)
                {
                    StopDownloadThread();
                }
                StartDownloadThread();
            }

            // The photo opened is shown first: a remote one that isn't cached yet is shown by the
            // first tick after the download thread has cached it.
            firstPhotoShown = IsAvailable(currentPhotoMeta);
            DisplayImage(currentPhotoMeta);

            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += DispatcherTimer_Tick;
            // Whole seconds taken from the settings; the timer fires first after one full
            // interval.
            timer.Interval = new TimeSpan(0, 0, Properties.Settings.Default.PhotoSlideInterval);
            timer.Start();

            fullScreenTimer = new System.Windows.Threading.DispatcherTimer();
            fullScreenTimer.Tick += FullScreenTimer_Tick;
            fullScreenTimer.Interval = new TimeSpan(0, 0, 10);
            fullScreenTimer.Start();

            state = SlideshowState.Playing;
        }

        private void StopSlideshow()
        {
            // State is set to Ended first, so a tick that is already queued closes instead of
            // advancing.
            state = SlideshowState.Ended;
            if (downloadThread != null)
            {
                StopDownloadThread();
            }

            timer.Stop();
            fullScreenTimer.Stop();

            // Close raises Closed, and Window_Closed repeats the stop steps.
            Close();
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Paused needs no case, because the timer is stopped while paused.
            switch (state)
            {
                case SlideshowState.Playing:
                    if (firstPhotoShown)
                    {
                        ShowNextSlide();
                    }
                    else if (IsAvailable(currentPhotoMeta))
                    {
                        DisplayImage(currentPhotoMeta);
                        firstPhotoShown = true;
                    }
                    break;
                case SlideshowState.Ended:
                    StopSlideshow();
                    break;
            }
        }

        private void FullScreenTimer_Tick(object sender, EventArgs e)
        {
            // Pausing leaves this timer running, so the state check is what keeps the controls
            // visible while paused.
            if (state == SlideshowState.Playing && !isFullScreen)
            {
                SwitchToFullScreen();
            }
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            // Only a real change of position leaves full-screen mode, but the position is recorded
            // on every event.
            Point mousePosition = e.GetPosition(Container);
            if (mousePosition != lastMousePosition && isFullScreen)
            {
                SwitchToNormalScreen();
            }
            lastMousePosition = mousePosition;
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isFullScreen)
            {
                SwitchToNormalScreen();
            }
        }

        private void DisplayImage(Metadata metadata)
        {
            BitmapSource bitmapSource;
            if (ServerInfo.ProtocolType == ProtocolType.Local)
            {
                bitmapSource = ImageUtil.LoadBitmapSource(metadata.Path);
            }
            else
            {
                // Remote photos are always loaded from their local cache copy, never from the
                // server directly.
                string localPath = metadata.LocalCacheMeta.Path;
                bitmapSource = ImageUtil.LoadBitmapSource(localPath);
            }

            // A failed load leaves the current image on screen; callers still move
            // currentPhotoMeta forward.
            if (bitmapSource == null)
            {
                return;
            }

            Duration duration = new Duration(TimeSpan.FromSeconds(0.5));
            // The new image fades in from half to full opacity over 0.5 s.
            var fadeInAnimation = new DoubleAnimation(0.5, 1.0, duration);

            if (SlideImage.Source != null) // Fade out current image first, then start fadeIn animation.
            {
                var fadeOutAnimation = new DoubleAnimation(1.0, 0.0, duration);
                // The source is swapped only after the fade-out finishes, so the old image never
                // jumps to the new one at full opacity.
                fadeOutAnimation.Completed += (o, e) =>
                {
                    SlideImage.Source = bitmapSource;
                    SlideImage.BeginAnimation(OpacityProperty, fadeInAnimation);
                };

                SlideImage.BeginAnimation(OpacityProperty, fadeOutAnimation);
            }
            else
            {
                SlideImage.Source = bitmapSource;
                SlideImage.BeginAnimation(OpacityProperty, fadeInAnimation);
            }
        }

        private void ShowNextSlide()
        {
            bool repeat = Properties.Settings.Default.PhotoSlideRepeat;

            // The position is found by searching, so it stays correct after manual jumps. For
            // example, with 5 entries and the current photo at index 4, index becomes 5, which
            // wraps to the first entry when repeat is on and otherwise sets Ended and leaves
            // nextPhotoMeta null.
            int index = playList.IndexOf(currentPhotoMeta);
            index++;

            Metadata nextPhotoMeta = null;
            if (index < playList.Count)
            {
                nextPhotoMeta = playList[index];
            }
            else
            {
                if (repeat)
                {
                    nextPhotoMeta = playList.First();
                }
                else
                {
                    state = SlideshowState.Ended;
                }
            }

            // An uncached next photo leaves currentPhotoMeta unchanged, so every tick retries the
            // same photo and the slideshow waits for the download.
            if (IsAvailable(nextPhotoMeta))
            {
                DisplayImage(nextPhotoMeta);
                currentPhotoMeta = nextPhotoMeta;
            }
        }

        private void ShowPreviousSlide()
        {
            bool repeat = Properties.Settings.Default.PhotoSlideRepeat;

            int index = playList.IndexOf(currentPhotoMeta);
            index--;

            Metadata previousPhotoMeta = null;
            if (index >= 0)
            {
                previousPhotoMeta = playList[index];
            }
            else
            {
                // At the first photo without repeat, previousPhotoMeta stays null and the display
                // doesn't change.
                if (repeat)
                {
                    previousPhotoMeta = playList.Last();
                }
            }

            if (IsAvailable(previousPhotoMeta))
            {
                DisplayImage(previousPhotoMeta);
                currentPhotoMeta = previousPhotoMeta;
            }
        }

        /// <summary>
        /// Returns false for null, true for any local photo, and true for a remote one only when
        /// its cache file exists on disk.
        /// </summary>
        private bool IsAvailable(Metadata metadata)
        {
            bool isAvailable = false;
            if (metadata != null)
            {
                if (ServerInfo.ProtocolType == ProtocolType.Local)
                {
                    isAvailable = true;
                }
                else if (new System.IO.FileInfo(metadata.LocalCacheMeta.Path).Exists)
                {
                    isAvailable = true;
                }
            }

            return isAvailable;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            StopSlideshow();
        }

        private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            skipNextFullScreen = true;

            AppBarButton button = sender as AppBarButton;
            // Clicks while Ended change nothing.
            switch (state)
            {
                case SlideshowState.Playing:
                    timer.Stop();
                    state = SlideshowState.Paused;
                    button.Icon = new SymbolIcon(Symbol.Play);
                    break;
                case SlideshowState.Paused:
                    timer.Start();
                    state = SlideshowState.Playing;
                    button.Icon = new SymbolIcon(Symbol.Pause);
                    break;
            }
        }

        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            skipNextFullScreen = true;

            // Stopping and restarting the timer resets its interval, so a manually chosen photo is
            // shown for a full interval.
            timer.Stop();
            ShowPreviousSlide();
            timer.Start();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            skipNextFullScreen = true;

            timer.Stop();
            ShowNextSlide();
            timer.Start();
        }

        private List<Metadata> GeneratePlayList()
        {
            List<Metadata> retList;
            bool shuffle = Properties.Settings.Default.PhotoSlideShuffle;
            if (shuffle)
            {
                // Shuffling a copy leaves PhotoContents untouched, and the chosen start photo can
                // land anywhere.
                retList = new List<Metadata>(PhotoContents);
                CommonUtil.Shuffle(retList);
            }
            else
            {
                retList = new List<Metadata>();
                int count = PhotoContents.Count;
                // The list is rotated to begin at the start photo. For example, with 5 photos and
                // a start index of 2, the order is 2, 3, 4, 0, 1.
                int startIndex = PhotoContents.IndexOf(StartPhotoMeta);

                for (int i = startIndex; i < count; i++)
                {
                    retList.Add(PhotoContents[i]);
                }
                if (startIndex > 0)
                {
                    for (int i = 0; i < startIndex; i++)
                    {
                        retList.Add(PhotoContents[i]);
                    }
                }
            }

            return retList;
        }

        /// <summary>
        /// Runs on the background thread. It walks the playlist from index 0 in order, downloads
        /// entries whose cache is out of date, and stays at most CACHE_SIZE entries ahead of the
        /// current photo. While it is ahead, it polls once a second. It exits after the last entry
        /// or when asked to stop. A download that fails or throws is retried after a second (a
        /// throw is logged); any other exception is logged and ends the thread.
        /// </summary>
        private void DownloadFiles()
        {
            int preloadIndex = 0;
            try
            {
                do
                {
                    // Reads currentPhotoMeta set by the UI thread to decide how far ahead
                    // downloading may go.
                    int index = playList.IndexOf(currentPhotoMeta);

                    if (preloadIndex < index + CACHE_SIZE && preloadIndex < playList.Count)
                    {
                        Metadata preloadMeta = playList[preloadIndex];
                        // Entries whose cache is up to date are passed over without a download.
                        if (CacheUtil.CheckCacheOutOfDate(preloadMeta))
                        {
                            ResultType res;
                            try
                            {
                                // Result blocks this thread until the download finishes; a fault
                                // surfaces as an exception caught below.
                                res = downloadWrapper.DownloadServerFileToLocalFileAsync(preloadMeta, preloadMeta.LocalCacheMeta, null).Result;
                            }
                            catch (Exception e)
                            {
                                CommonUtil.LogDebug(e);
                                res = new ResultType(false, e);
                            }
                            // The slideshow waits at this photo until it is cached, so a failed
                            // download is tried again a second later instead of being passed over.
                            if (!res.Success)
                            {
                                // A wrapper's token cancels itself after 100 s without progress
                                // (e.g. while paused) and stays cancelled, so a fresh wrapper is
                                // taken unless a stop was asked for.
                                if (downloadWrapper.IsCancellationRequested && !stopDownloadFiles)
                                {
                                    downloadWrapper = WrapperHelper.GetWrapper(ServerInfo);
                                }
                                Thread.Sleep(1000);
                                // In a do-while, continue jumps to the condition, so a stop
                                // request still ends the loop at this point.
                                continue;
                            }
                        }

                        preloadIndex++;
                        // The stop flag is checked after each entry, so at most the current
                        // download finishes after a stop request.
                        if (stopDownloadFiles)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // When every entry has been handled, the thread exits; otherwise it is far
                        // enough ahead and waits for the slideshow to advance.
                        if (preloadIndex >= playList.Count)
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                } while (!stopDownloadFiles);
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
        }

        private void StartDownloadThread()
        {
            stopDownloadFiles = false;

            // Each thread gets its own wrapper, which StopDownloadThread cancels.
            downloadWrapper = WrapperHelper.GetWrapper(ServerInfo);
            downloadThread = new Thread(new ThreadStart(DownloadFiles));
            downloadThread.Start();
        }

        /// <summary>
        /// The flag is set and the in-flight download cancelled; the download loop then ends.
        /// </summary>
        private void StopDownloadThread()
        {
            stopDownloadFiles = true;
            downloadWrapper.CancelOperation();
        }

        private void SwitchToFullScreen()
        {
            // The flag is consumed here, so only one tick is skipped per button click.
            if (skipNextFullScreen)
            {
                skipNextFullScreen = false;
                return;
            }

            ControlBar.Visibility = Visibility.Collapsed;
            Cursor = Cursors.None;
            isFullScreen = true;
        }

        private void SwitchToNormalScreen()
        {
            // Restores the control bar and cursor hidden by SwitchToFullScreen; the next
            // full-screen tick can hide them again.
            ControlBar.Visibility = Visibility.Visible;
            Cursor = Cursors.Arrow;
            isFullScreen = false;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            WindowManager.SharedManager().RemoveWindow(this);
            // Closing by the title bar or a shortcut skips StopSlideshow, so downloads and timers
            // are stopped here too.
            if (downloadThread != null)
            {
                StopDownloadThread();
            }
            timer?.Stop();
            fullScreenTimer?.Stop();
        }
    }
}
