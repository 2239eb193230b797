// Stands in for the relay/app server and the account endpoint so that the add-in can be run and tested without them.
using Dralelor.Relay;

// dotnet run --project stubs/Relay [-- --port N | --urls http://127.0.0.1:N]
// Prints where it listens and a token it accepts, then forwards each JSON line typed to the
// connected add-in and prints every frame the add-in sends.
var port = 0;
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port")
    {
        port = int.Parse(args[i + 1]);
    }
    else if (args[i] == "--urls")
    {
        port = new Uri(args[i + 1]).Port;
    }
}

await using var relay = new RelayServer(port);
var baseUrl = await relay.StartAsync();
relay.FrameReceived += frame => Console.WriteLine("< " + frame);
Console.WriteLine("Relay stand-in listening on " + baseUrl);
Console.WriteLine("ServerUrl for the add-in: " + relay.ServerUrl);
Console.WriteLine("Access token it accepts (" + relay.AccessTokenLifetime.TotalMinutes + " min): " + relay.IssueAccessToken());
Console.WriteLine("Type one JSON frame a line to send it to the add-in; end of input (Ctrl+D) or Ctrl+C stops.");

string? line;
while ((line = Console.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line))
    {
        continue;
    }

    if (RelayServer.Parse(line) == null)
    {
        Console.WriteLine("! not a JSON object");
        continue;
    }

    try
    {
        await relay.SendToPluginAsync(line);
        Console.WriteLine("> sent");
    }
    catch (InvalidOperationException ex)
    {
        Console.WriteLine("! " + ex.Message);
    }
}
