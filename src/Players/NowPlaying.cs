using Tallenia.Players.AudioPlayer;

namespace Tallenia.Players
{
    /// <summary>
    /// What the app is playing; MainWindow's Now Playing button asks it before showing the player.
    /// </summary>
    public static class NowPlaying
    {
        /// <summary>
        /// True once the audio player holds a track, playing or paused.
        /// </summary>
        public static bool IsPlayingAudio()
        {
            return AudioPlayerWindow.HasTrack;
        }
    }
}
