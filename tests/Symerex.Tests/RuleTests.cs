using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Symerex.Collections;
using Symerex.Core;
using Symerex.Web;
using Xunit;

namespace Symerex.Tests
{
    public class RuleTests
    {
        [Fact]
        public void LinkBuilderBuildsAndStripsLinks()
        {
            Assert.Equal("spotify:track:abc", LinkBuilder.TrackIdToLink("abc"));
            Assert.Equal("spotify:artist:abc", LinkBuilder.ArtistIdToLink("abc"));
            Assert.Equal("abc", LinkBuilder.LinkToId("spotify:track:abc"));
            Assert.Equal("abc", LinkBuilder.LinkToId("abc"));
            Assert.Throws<ArgumentException>(() => LinkBuilder.TrackIdToLink("spotify:track:abc"));
            Assert.Throws<ArgumentNullException>(() => LinkBuilder.LinkToId(" "));
        }

        [Fact]
        public void TrackFromTheServerLosesItsLinkPrefix()
        {
            Track track = new RestTrack { Name = "Song", SpotifyId = "spotify:track:abc", Votes = 2 };

            Assert.Equal("abc", track.SpotifyId);
            Assert.Equal("spotify:track:abc", track.SpotifyLink);
            Assert.Equal(track, track.Clone());
            Assert.Throws<ArgumentNullException>(() => new Track(new RestTrack { SpotifyId = "abc" }));
        }

        [Fact]
        public void RestPartyMapsCountryCodeAndTrackLength()
        {
            var party = new RestParty { CountryCode = "de", MaximumTrackLength = TimeSpan.FromSeconds(90.7) };
            var json = JObject.Parse(JsonConvert.SerializeObject(party, JsonHttpContent.SymerexJsonSettings));
            Assert.Equal("DE", (string) json["countryCode"]);
            Assert.Equal(90, (int) json["maxTrackLength"]);

            party.MaximumTrackLength = Timeout.InfiniteTimeSpan;
            json = JObject.Parse(JsonConvert.SerializeObject(party, JsonHttpContent.SymerexJsonSettings));
            Assert.Null(json["maxTrackLength"]);

            var read = JsonConvert.DeserializeObject<RestParty>("{\"countryCode\":\"at\",\"maxTrackLength\":300}", JsonHttpContent.SymerexJsonSettings);
            Assert.Equal("at", read.CountryCode);
            Assert.Equal(TimeSpan.FromMinutes(5), read.MaximumTrackLength);
            Assert.Equal(Timeout.InfiniteTimeSpan, JsonConvert.DeserializeObject<RestParty>("{}").MaximumTrackLength);
        }

        [Fact]
        public void SmartObservableCollectionRaisesOneEventPerBulkChange()
        {
            var collection = new SmartObservableCollection<int>(new[] { 1, 2, 3, 4 });
            var actions = new List<NotifyCollectionChangedAction>();
            collection.CollectionChanged += (s, e) => actions.Add(e.Action);

            collection.AddRange(new[] { 5, 6 });
            Assert.Equal(new[] { 2, 4, 6 }, collection.RemoveWhere(i => i % 2 == 0));
            collection.ReplaceAll(new[] { 9 });

            Assert.Equal(new[] { 9 }, collection);
            Assert.Equal(new[] { NotifyCollectionChangedAction.Reset, NotifyCollectionChangedAction.Reset, NotifyCollectionChangedAction.Reset }, actions);
        }

        [Fact]
        public async Task AsyncTimerWaitsItsDueTimeTicksAndStops()
        {
            int ticks = 0;
            long firstTickMs = -1;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var timer = new AsyncTimer(t => {
                if (Interlocked.Increment(ref ticks) == 1) firstTickMs = watch.ElapsedMilliseconds;
                throw new InvalidOperationException();
            }, 200, 20, CancellationToken.None);
            await StubServer.WaitFor(() => ticks >= 3);
            Assert.True(firstTickMs >= 180, $"first tick after {firstTickMs} ms");

            await timer.Stop();
            var stopped = ticks;
            await Task.Delay(100);
            Assert.Equal(stopped, ticks);
            Assert.Throws<OperationCanceledException>(() => new AsyncTimer(t => Task.CompletedTask, 10L, new CancellationToken(true)));

            // A callback that disposes its own timer returns instead of waiting for itself.
            AsyncTimer self = null;
            var disposed = new TaskCompletionSource<bool>();
            self = new AsyncTimer(t => { self.Dispose(); disposed.TrySetResult(true); return Task.CompletedTask; }, 100, 10, CancellationToken.None);
            Assert.Same(disposed.Task, await Task.WhenAny(disposed.Task, Task.Delay(5000)));
        }

        [Fact]
        public async Task UnixTimeAndCancellationExtensions()
        {
            Assert.Equal(1L, new DateTime(1970, 1, 1, 0, 0, 1, 900, DateTimeKind.Utc).ToUnixTimeSeconds());
            Assert.Equal(-1L, new DateTime(1969, 12, 31, 23, 59, 58, 100, DateTimeKind.Utc).ToUnixTimeSeconds());
            Assert.Equal(1500L, Extensions.Epoch.AddSeconds(1.5).ToUnixTimeMilliseconds());

            var never = new TaskCompletionSource<int>().Task;
            await Assert.ThrowsAsync<OperationCanceledException>(() => never.WithCancellation(new CancellationTokenSource(50).Token));
            Assert.Equal(3, await Task.FromResult(3).WithCancellation(new CancellationToken(true)));
        }
    }
}
