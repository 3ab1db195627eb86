// Stand-in for SpotiFire/libspotify (Spotify's sign-in and streaming service, which can't be had).
// It delivers no music. This file holds the error codes and the exceptions that carry them.

using System;

namespace SpotiFire
{
    /// <summary>
    /// The error codes the desktop reads. The desktop spells some of them in two ways
    /// (<c>TrackNotPlayable</c> and <c>TRACKNOTPLAYABLE</c>, <c>PermissionDenied</c> and
    /// <c>PERMISSIONDENIED</c>); both spellings name the same value.
    /// </summary>
    public enum Error
    {
        OK = 0,
        TRACKNOTPLAYABLE,
        BADUSERNAMEORPASSWORD,
        USERBANNED,
        CANTCONTACTSERVERS,
        USERNEEDSPREMIUM,
        PERMISSIONDENIED,
        NOSUCHUSER,

        TrackNotPlayable = TRACKNOTPLAYABLE,
        PermissionDenied = PERMISSIONDENIED,
    }

    /// <summary>
    /// An error reported by the Spotify session.
    /// </summary>
    public class SpotifyException : Exception
    {
        public SpotifyException(Error error)
            : this(error, $"Spotify reported the error {error}.")
        {
        }

        public SpotifyException(Error error, string message)
            : base(message)
        {
            this.Error = error;
        }

        public Error Error { get; }
    }

    /// <summary>
    /// A refused sign-in, e.g. with <see cref="SpotiFire.Error.BADUSERNAMEORPASSWORD"/>.
    /// </summary>
    public class LoginException : SpotifyException
    {
        public LoginException(Error error)
            : base(error, $"Signing in to Spotify failed ({error}).")
        {
        }
    }
}
