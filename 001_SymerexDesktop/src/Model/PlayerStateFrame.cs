using System;
using System.Diagnostics.Contracts;
using NAudio.Wave;

namespace Symerex.Desktop.Model
{
    /// <summary>
    /// Provides a stack frame for modifying the state of a player.
    /// </summary>
    public struct PlayerStateFrame : IDisposable
    {
        private readonly PlayerModel player;
        private readonly PlaybackState previousPlayingState;

        private PlayerStateFrame(PlayerModel player)
        {
            Contract.Requires<ArgumentNullException>(player != null);
            this.player = player;
            // Only the playback state is captured; other player changes made during the frame are
            // not undone.
            this.previousPlayingState = player.PlaybackState;
        }

        /// <summary>
        /// Implemented explicitly so the frame can be used with using, while callers still see
        /// Revert as the public name.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Revert();
        }

        /// <summary>
        /// Restores the state of the <see cref="MainModel.Player"/> to the state it was in when
        /// this <see cref="PlayerStateFrame"/> was pushed.
        /// </summary>
        public void Revert()
        {
            // May be called more than once; each call moves the player back to the same captured
            // state.
            this.player.GoToPlayState(previousPlayingState);
        }

        /// <summary>
        /// Takes a snapshot of the state <paramref name="player"/> is in and uses it to revert the
        /// state after this <see cref="PlayerStateFrame"/>'s lifetime.
        /// </summary>
        /// <param name="player">The player state to preserve.</param>
        /// <returns>A new <see cref="PlayerStateFrame"/>.</returns>
        public static PlayerStateFrame Capture(PlayerModel player)
        {
            Contract.Requires<ArgumentNullException>(player != null);
            return new PlayerStateFrame(player);
        }
    }
}
