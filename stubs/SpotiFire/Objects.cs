// Stand-in for SpotiFire/libspotify (Spotify's sign-in and streaming service, which can't be had).
// It delivers no music and knows no catalogue: links carry only their ids, every object counts as
// loaded at once, and track metadata is empty.

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace SpotiFire
{
    /// <summary>
    /// An object whose metadata may still be loading. In the stand-in everything is loaded.
    /// </summary>
    public interface IAsyncLoaded
    {
        bool IsLoaded { get; }
    }

    public static class Extensions
    {
        /// <summary>Completes at once with the item, which is always loaded.</summary>
        public static Task<T> LoadAsync<T>(this T item) where T : IAsyncLoaded
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            return Task.FromResult(item);
        }
    }

    public static class LinkExtensions
    {
        /// <summary>
        /// Parses <c>spotify:track:ID</c>, <c>spotify:album:ID</c>, <c>spotify:artist:ID</c> and
        /// <c>spotify:user:NAME:playlist:ID</c>; any other text throws an
        /// <see cref="ArgumentException"/>.
        /// </summary>
        public static Link ParseLink(this Session session, string link)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));
            if (link == null)
                throw new ArgumentNullException(nameof(link));

            var text = link.Trim();
            var parts = text.Split(':');
            bool IsId(string s) => s.Length > 0 && s.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) < 0;

            if (parts.Length == 3 && parts[0] == "spotify" && IsId(parts[2]))
            {
                switch (parts[1])
                {
                    case "track":
                        return new Link(LinkType.Track, text, parts[2]);
                    case "album":
                        return new Link(LinkType.Album, text, parts[2]);
                    case "artist":
                        return new Link(LinkType.Artist, text, parts[2]);
                }
            }
            else if (parts.Length == 5 && parts[0] == "spotify" && parts[1] == "user" && IsId(parts[2])
                     && parts[3] == "playlist" && IsId(parts[4]))
            {
                return new Link(LinkType.Playlist, text, parts[4]);
            }

            throw new ArgumentException($"'{link}' is not a Spotify track, album, artist or playlist link.", nameof(link));
        }
    }

    internal enum LinkType
    {
        Track,
        Album,
        Artist,
        Playlist,
    }

    /// <summary>
    /// A Spotify link; <see cref="ToString"/> gives its text, e.g. <c>spotify:track:ID</c>.
    /// </summary>
    public sealed class Link : IDisposable
    {
        readonly LinkType type;
        readonly string text;
        readonly string id;

        internal Link(LinkType type, string text, string id)
        {
            this.type = type;
            this.text = text;
            this.id = id;
        }

        /// <summary>The track the link names, or null if it names something else.</summary>
        public Track AsTrack() => type == LinkType.Track ? new Track(id) : null;

        public override string ToString() => text;

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A track known only by its id: its name is empty, its duration zero, its album unknown
    /// (null) and its artist list empty.
    /// </summary>
    public sealed class Track : IAsyncLoaded, IDisposable
    {
        static readonly IList<Artist> noArtists = new ReadOnlyCollection<Artist>(new Artist[0]);

        internal Track(string id)
        {
            Id = id;
        }

        internal string Id { get; }

        public bool IsLoaded => true;

        public string Name => string.Empty;

        public TimeSpan Duration => TimeSpan.Zero;

        public Album Album => null;

        public IList<Artist> Artists => noArtists;

        public Link GetLink() => new Link(LinkType.Track, "spotify:track:" + Id, Id);

        public void Dispose()
        {
        }
    }

    /// <summary>An album known only by its id; its name is empty.</summary>
    public sealed class Album : IAsyncLoaded, IDisposable
    {
        readonly string id;

        internal Album(string id)
        {
            this.id = id;
        }

        public bool IsLoaded => true;

        public string Name => string.Empty;

        public Link GetLink() => new Link(LinkType.Album, "spotify:album:" + id, id);

        public void Dispose()
        {
        }
    }

    /// <summary>An artist known only by its id; its name is empty.</summary>
    public sealed class Artist : IAsyncLoaded, IDisposable
    {
        readonly string id;

        internal Artist(string id)
        {
            this.id = id;
        }

        public bool IsLoaded => true;

        public string Name => string.Empty;

        public Link GetLink() => new Link(LinkType.Artist, "spotify:artist:" + id, id);

        public void Dispose()
        {
        }
    }

    /// <summary>A Spotify user; the display name is the user name.</summary>
    public sealed class User
    {
        internal User(string userName)
        {
            DisplayName = userName;
        }

        public string DisplayName { get; }
    }

    /// <summary>
    /// A playlist kept in memory only: the starred tracks or a playlist created in
    /// <see cref="PlaylistList.Create"/>. Tracks added to it stay until the user logs out.
    /// </summary>
    public sealed class Playlist : IAsyncLoaded, IDisposable
    {
        readonly string link;

        internal Playlist(string name, User owner, string link)
        {
            Name = name;
            Owner = owner;
            this.link = link;
        }

        public bool IsLoaded => true;

        public string Name { get; }

        public User Owner { get; }

        public IList<Track> Tracks { get; } = new List<Track>();

        public Link GetLink() => new Link(LinkType.Playlist, link, link.Substring(link.LastIndexOf(':') + 1));

        public void Dispose()
        {
        }
    }

    /// <summary>The signed-in user's playlists; empty until one is created.</summary>
    public sealed class PlaylistContainer
    {
        internal PlaylistContainer(User owner)
        {
            Playlists = new PlaylistList(owner);
        }

        public bool IsLoaded => true;

        public PlaylistList Playlists { get; }
    }

    /// <summary>The playlists of a <see cref="PlaylistContainer"/>.</summary>
    public sealed class PlaylistList : ReadOnlyCollection<Playlist>
    {
        const string IdCharacters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        static readonly Random random = new Random();

        readonly User owner;

        internal PlaylistList(User owner)
            : base(new List<Playlist>())
        {
            this.owner = owner;
        }

        /// <summary>
        /// Creates an empty playlist of the user, with a new random id in its link
        /// <c>spotify:user:NAME:playlist:ID</c>, and adds it to the end of the list.
        /// </summary>
        public Playlist Create(string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            lock (random)
            {
                var id = new char[22];
                for (var i = 0; i < id.Length; i++)
                    id[i] = IdCharacters[random.Next(IdCharacters.Length)];

                var playlist = new Playlist(name, owner, $"spotify:user:{owner.DisplayName}:playlist:{new string(id)}");
                Items.Add(playlist);
                return playlist;
            }
        }
    }
}
