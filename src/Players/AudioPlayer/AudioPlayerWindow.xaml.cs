using Tallenia.DAO.Model;
using Tallenia.Servers;
using Tallenia.Utils;
using Tallenia.Wrappers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Tallenia.Players.AudioPlayer
{
    /// <summary>
    /// The one audio player of the app. It plays the audio files of a folder in order: local files
    /// from their path, remote ones from the wrapper's streamable URL, which for most protocols is
    /// the player instance of StreamHttpServer. Closing the window only hides it; playback goes on.
    /// </summary>
    public partial class AudioPlayerWindow : Window
    {
        private static AudioPlayerWindow instance;

        private readonly MediaPlayer player = new MediaPlayer();
        private ServerInfo serverInfo;
        private List<Metadata> playList = new List<Metadata>();
        private int index = -1;
        private bool playing;
        /// <summary>
        /// Bumped for each track opened, so a slow stream set-up for an earlier track is dropped.
        /// </summary>
        private int openSerial;

        public static AudioPlayerWindow SharedInstance()
        {
            if (instance == null)
            {
                instance = new AudioPlayerWindow();
            }
            return instance;
        }

        internal static bool HasTrack => instance != null && instance.index >= 0;

        private AudioPlayerWindow()
        {
            InitializeComponent();
            player.MediaEnded += (s, e) =>
            {
                if (index < playList.Count - 1)
                {
                    Step(1);
                }
                else
                {
                    SetPlaying(false);
                }
            };
            player.MediaFailed += (s, e) =>
            {
                SetPlaying(false);
                CommonUtil.ShowError(e.ErrorException.Message);
            };
        }

        /// <summary>
        /// Plays start, which must be one of tracks, and then the tracks after it.
        /// </summary>
        public void Play(ServerInfo si, List<Metadata> tracks, Metadata start)
        {
            serverInfo = si;
            playList = tracks;
            index = Math.Max(0, tracks.IndexOf(start));
            OpenCurrent();
        }

        private async void OpenCurrent()
        {
            int serial = ++openSerial;
            Metadata meta = playList[index];
            TitleTextBlock.Text = meta.Name;
            player.Close();

            Uri uri = null;
            if (serverInfo.ProtocolType == ProtocolType.Local)
            {
                uri = new Uri(meta.Path);
            }
            else
            {
                // The stream server holds one file at a time, so it is restarted for each track.
                // S3 has no stream reader: its pre-signed URL is played instead.
                if (serverInfo.ProtocolType != ProtocolType.S3)
                {
                    StreamHttpServer server = StreamHttpServer.GetStreamHttpServerForPlayerInstance();
                    await server.StopServer();
                    server.SetStreamInfo(serverInfo, meta);
                    await Task.Run(server.StartServer);
                }
                ResultType result = await WrapperHelper.GetWrapper(serverInfo).LoadStreamableURLForFileAsync(meta);
                if (result.Success && result.Data is string url)
                {
                    uri = new Uri(url);
                }
            }

            if (serial != openSerial)
            {
                return;
            }
            if (uri == null)
            {
                SetPlaying(false);
                CommonUtil.ShowError(LocalizationUtil.GetString("wrapper_unknown_error"));
                return;
            }
            player.Open(uri);
            SetPlaying(true);
        }

        private void SetPlaying(bool value)
        {
            playing = value;
            if (value)
            {
                player.Play();
            }
            else
            {
                player.Pause();
            }
            PlayButton.Content = value ? "Pause" : "Play";
        }

        private void Step(int delta)
        {
            if (playList.Count == 0)
            {
                return;
            }
            index = (index + delta + playList.Count) % playList.Count;
            OpenCurrent();
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (index >= 0)
            {
                SetPlaying(!playing);
            }
        }

        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            Step(-1);
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            Step(1);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Kept alive as the shared instance; Now Playing shows it again.
            e.Cancel = true;
            Hide();
        }
    }
}
