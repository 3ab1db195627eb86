using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Symerex.Core;
using Symerex.Web;

// Hosts a party on the server whose API root is given, queues and votes as the host, and follows
// the queue as a guest: dotnet run --project examples/PartyExample -- http://127.0.0.1:3000/api/
class Program
{
    static async Task Main(string[] args)
    {
        var api = new SymerexApi(new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:3000/api/"));

        using (var host = await Party.CreateAsync(new RestParty { Name = "Garden party", CountryCode = "de", SpotifyUser = "host" }, api))
        using (var guest = await Party.OpenReadOnlyAsync(host.PublicId, api))
        {
            Console.WriteLine($"Created party {host.Name} (public id {host.PublicId})");
            var arrived = new SemaphoreSlim(0);
            guest.Queue.CollectionChanged += (s, e) => arrived.Release();
            while (guest.Queue.ConnectionState != ConnectionState.Connected)
                await Task.Delay(50);

            await host.Queue.EnqueueOrVoteAsync("Song A", "4uLU6hMCjMI75M1A2tKUQC");
            await host.Queue.EnqueueOrVoteAsync("Song B", "7GhIk7Il098yCjg4BQjzvb");
            await host.Queue.EnqueueOrVoteAsync("Song B", "7GhIk7Il098yCjg4BQjzvb");
            while (guest.Queue.Count < 2 || guest.Queue[1].Votes < 2 || host.Queue.Count < 2 || host.Queue[1].Votes < 2)
                await arrived.WaitAsync(TimeSpan.FromSeconds(1));
            Print("Guest's queue", guest.Queue);

            await host.Queue.SkipAsync();
            var server = await api.GetQueueAsync(host.Id);
            // Live updates that were still on their way settle within a moment.
            for (var i = 0; i < 20 && host.Queue.Count != server.Length; i++)
                await Task.Delay(100);
            Print("Host's queue after the skip", host.Queue);
            Print("Server's queue after the skip", server.Select(t => new Track(t)));
        }
    }

    static void Print(string title, System.Collections.Generic.IEnumerable<Track> queue)
    {
        Console.WriteLine(title + ":");
        foreach (var track in queue)
            Console.WriteLine($"  {track.Name} ({track.Votes} votes)");
    }
}
