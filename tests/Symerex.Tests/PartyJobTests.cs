using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Symerex.Core;
using Symerex.Web;
using Xunit;

namespace Symerex.Tests
{
    [Collection("server")]
    public class PartyJobTests
    {
        readonly StubServer server;
        readonly SymerexApi api;

        public PartyJobTests(StubServer server)
        {
            this.server = server;
            api = new SymerexApi(server.ApiRoot);
        }

        Task<Party> CreateAsync() =>
            Party.CreateAsync(new RestParty { Name = "Garden party", CountryCode = "de", SpotifyUser = "host" }, api);

        static async Task Connected(TrackQueue queue) =>
            await StubServer.WaitFor(() => queue.ConnectionState == ConnectionState.Connected);

        [Fact]
        public async Task CreateAnswersTheWholeParty()
        {
            using (var party = await CreateAsync())
            {
                Assert.Matches("^[0-9a-f]{24}$", party.Id);
                Assert.InRange(party.PublicId, 1, 999999);
                Assert.False(string.IsNullOrWhiteSpace(party.AdminPassword));
                Assert.Equal("Garden party", party.Name);
                Assert.Equal("DE", party.CountryCode);
                Assert.Equal(Timeout.InfiniteTimeSpan, party.MaximumTrackLength);
                Assert.Empty(party.Queue);
                Assert.Empty(party.FallbackPlaylist.Tracks);
                Assert.False(party.IsReadOnly);
            }
        }

        [Fact]
        public async Task OpenAsAdminByIdByPublicIdAndFromSavedParty()
        {
            using (var created = await CreateAsync())
            {
                var saved = created.ToRestParty();
                foreach (var open in new Func<Task<Party>>[] {
                    () => Party.OpenAsync(created.Id, created.AdminPassword, api),
                    () => Party.OpenAsync(created.PublicId, created.AdminPassword, api),
                    () => Party.OpenAsync(saved, api) })
                {
                    using (var party = await open())
                    {
                        Assert.Equal(created.Id, party.Id);
                        Assert.Equal("Garden party", party.Name);
                        Assert.Equal(created.AdminPassword, party.AdminPassword);
                        Assert.False(party.Queue.IsReadOnly);
                    }
                }
            }
        }

        [Fact]
        public async Task OpenReadOnlyHasNoPasswordAndRefusesChanges()
        {
            using (var host = await CreateAsync())
            using (var guest = await Party.OpenReadOnlyAsync(host.PublicId, api))
            {
                Assert.True(guest.IsReadOnly);
                Assert.Null(guest.AdminPassword);
                Assert.Equal(host.Id, guest.Queue.PartyId);
                await Assert.ThrowsAsync<InvalidOperationException>(() => guest.Queue.EnqueueOrVoteAsync("Song", "a1"));
                await Assert.ThrowsAsync<InvalidOperationException>(() => guest.Queue.RemoveAsync("a1"));
                await Assert.ThrowsAsync<InvalidOperationException>(() => guest.Queue.SkipAsync());
                await Assert.ThrowsAsync<InvalidOperationException>(() => guest.Update());
                Assert.Throws<InvalidOperationException>(() => guest.FallbackPlaylist = host.FallbackPlaylist);
            }
        }

        [Fact]
        public async Task EnqueueAndVoteKeepTheHeadAndOrderByVotes()
        {
            using (var party = await CreateAsync())
            {
                await Connected(party.Queue);
                await party.Queue.EnqueueOrVoteAsync("First", "a1");
                await party.Queue.EnqueueOrVoteAsync("Second", "b2");
                await party.Queue.EnqueueOrVoteAsync("Third", "c3");
                await party.Queue.EnqueueOrVoteAsync("Third", "c3");

                var server = await api.GetQueueAsync(party.Id);
                Assert.Equal(new[] { "a1", "c3", "b2" }, server.Select(t => t.SpotifyId));
                Assert.Equal(new[] { 1, 2, 1 }, server.Select(t => t.Votes));
                await StubServer.WaitFor(() => party.Queue.Count == 3 && party.Queue[1].Votes == 2);
                Assert.Equal("a1", party.Queue.Current.SpotifyId);
                Assert.Equal("Third", party.Queue[1].TrackName);
            }
        }

        [Fact]
        public async Task RemoveTrackDropsItHereAndOnTheServer()
        {
            using (var party = await CreateAsync())
            {
                await Connected(party.Queue);
                await party.Queue.EnqueueOrVoteAsync("First", "a1");
                await party.Queue.EnqueueOrVoteAsync("Second", "b2");
                await StubServer.WaitFor(() => party.Queue.Count == 2);

                await party.Queue.RemoveAsync(party.Queue[1]);

                Assert.Equal(1, party.Queue.Count);
                Assert.Equal(new[] { "a1" }, (await api.GetQueueAsync(party.Id)).Select(t => t.SpotifyId));
            }
        }

        [Fact]
        public async Task RemoveVoteTakesOneVoteAndDropsTheTrackAtNone()
        {
            using (var party = await CreateAsync())
            {
                await party.Queue.EnqueueOrVoteAsync("First", "a1");
                await party.Queue.EnqueueOrVoteAsync("Second", "b2");
                await party.Queue.EnqueueOrVoteAsync("Second", "b2");

                await api.RemoveVoteAsync(party.Id, "b2");
                Assert.Equal(1, (await api.GetQueueAsync(party.Id)).Single(t => t.SpotifyId == "b2").Votes);
                await api.RemoveVoteAsync(party.Id, "b2");
                Assert.Equal(new[] { "a1" }, (await api.GetQueueAsync(party.Id)).Select(t => t.SpotifyId));
            }
        }

        [Fact]
        public async Task SkipMovesHostAndServerOnAndGuestGetsASkip()
        {
            using (var host = await CreateAsync())
            using (var guest = await Party.OpenReadOnlyAsync(host.Id, api))
            {
                var guestEvents = new List<QueueOperation>();
                guest.Queue.QueueEventReceived += (s, e) => guestEvents.Add(e.Operation);
                await Connected(host.Queue);
                await Connected(guest.Queue);
                await host.Queue.EnqueueOrVoteAsync("First", "a1");
                await host.Queue.EnqueueOrVoteAsync("Second", "b2");
                await StubServer.WaitFor(() => host.Queue.Count == 2);

                await host.Queue.SkipAsync();

                Assert.Equal("b2", host.Queue.Current.SpotifyId);
                Assert.Equal(new[] { "b2" }, (await api.GetQueueAsync(host.Id)).Select(t => t.SpotifyId));
                await StubServer.WaitFor(() => guestEvents.Contains(QueueOperation.Skip));
            }
        }

        [Fact]
        public async Task ChangeByOneClientReachesAnothersQueue()
        {
            using (var host = await CreateAsync())
            using (var guest = await Party.OpenReadOnlyAsync(host.Id, api))
            {
                await Connected(guest.Queue);
                await host.Queue.EnqueueOrVoteAsync("First", "a1");
                await host.Queue.EnqueueOrVoteAsync("Second", "b2");

                await StubServer.WaitFor(() => guest.Queue.Count == 2);
                Assert.Equal(new[] { "a1", "b2" }, guest.Queue.Select(t => t.SpotifyId));
            }
        }

        [Fact]
        public async Task RemoteCommandsArriveAsQueueEvents()
        {
            using (var party = await CreateAsync())
            using (var remote = new HttpClient { BaseAddress = server.ApiRoot })
            {
                var received = new List<QueueEventReceivedEventArgs>();
                party.Queue.QueueEventReceived += (s, e) => { lock (received) received.Add(e); };
                await Connected(party.Queue);
                remote.DefaultRequestHeaders.Add("Admin-Password", party.AdminPassword);
                foreach (var command in new[] { "play", "pause", "skip" })
                    (await remote.PostAsync($"parties/{party.Id}/remote/{command}", null)).EnsureSuccessStatusCode();
                foreach (var volume in new[] { "1.5", "0.5" })
                    (await remote.PostAsync($"parties/{party.Id}/remote/changeVolume",
                        new StringContent("{\"volume\":" + volume + "}", System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

                await StubServer.WaitFor(() => { lock (received) return received.Count == 4; });
                await Task.Delay(200);
                Assert.Equal(new[] { QueueOperation.Play, QueueOperation.Pause, QueueOperation.Skip, QueueOperation.ChangeVolume },
                    received.Select(e => e.Operation));
                Assert.Equal(0.5, ((ChangeVolumeQueueEventReceivedArgs) received[3]).Volume);
            }
        }

        [Fact]
        public async Task UpdateUploadsNameAndFallbackPlaylistAndKeepsNoLimit()
        {
            using (var party = await CreateAsync())
            {
                party.Name = "Late party";
                party.FallbackPlaylist = new Playlist(party.Id, new RestPlaylist {
                    Link = "spotify:user:host:playlist:p1", Name = "Evening", Owner = "host",
                    Tracks = new List<RestTrack> { new RestTrack { Name = "Fallback", SpotifyId = "spotify:track:f1" } } });
                await party.Update();

                var saved = await api.GetPartyAsync(party.Id);
                Assert.Equal("Late party", saved.Name);
                Assert.Equal("Evening", saved.FallbackPlaylist.Name);
                Assert.Equal("f1", saved.FallbackPlaylist.Tracks.Single().SpotifyId);
                Assert.Equal(Timeout.InfiniteTimeSpan, saved.MaximumTrackLength);
                Assert.Equal(new[] { "f1" }, (await api.GetQueueAsync(party.Id)).Select(t => t.SpotifyId));
            }
        }

        [Fact]
        public async Task NextTrackIsTheOneAfterTheHead()
        {
            using (var party = await CreateAsync())
            {
                await party.Queue.EnqueueOrVoteAsync("First", "a1");
                await Assert.ThrowsAsync<HttpRequestException>(() => api.GetNextTrackAsync(party.Id));
                await party.Queue.EnqueueOrVoteAsync("Second", "b2");

                Assert.Equal("b2", (await api.GetNextTrackAsync(party.Id)).SpotifyId);
            }
        }

        [Fact]
        public async Task WrongAdminPasswordIsRefused()
        {
            using (var created = await CreateAsync())
            using (var party = await Party.OpenAsync(created.Id, "wrong", api))
            {
                await Connected(party.Queue);
                await party.Queue.EnqueueOrVoteAsync("First", "a1");
                await StubServer.WaitFor(() => party.Queue.Count == 1);
                await Assert.ThrowsAsync<HttpRequestException>(() => party.Update());
                await Assert.ThrowsAsync<HttpRequestException>(() => party.Queue.RemoveAsync("a1"));
                await Assert.ThrowsAsync<HttpRequestException>(() => party.Queue.SkipAsync());
            }
        }

        [Fact]
        public async Task UnknownPartyFailsToOpen()
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => Party.OpenReadOnlyAsync("0123456789abcdef01234567", api));
        }
    }

    public class ConnectionTests
    {
        [Fact]
        public async Task ConnectionIsLostAndRestoredWhenTheServerRestarts()
        {
            var port = StubServer.FreePort();
            using (var server = new StubServer(port))
            using (var party = await Party.CreateAsync(
                new RestParty { Name = "Party", CountryCode = "de", SpotifyUser = "host" }, new SymerexApi(server.ApiRoot)))
            {
                bool lost = false, restored = false;
                party.Queue.ConnectionLost += (s, e) => lost = true;
                party.Queue.ConnectionRestored += (s, e) => restored = true;
                await StubServer.WaitFor(() => party.Queue.ConnectionState == ConnectionState.Connected);

                server.Stop();
                await StubServer.WaitFor(() => lost, 20000);
                Assert.Equal(ConnectionState.Lost, party.Queue.ConnectionState);

                server.Start(port);
                await StubServer.WaitFor(() => restored, 30000);
                Assert.Equal(ConnectionState.Connected, party.Queue.ConnectionState);
            }
        }
    }
}
