using System;
using Host;

// The host's part: `dotnet run --project examples/Host -- GAME_DIR`, then one command a line.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Host GAME_DIR");
    return 2;
}
var session = new HostSession(args[0]);
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    Console.Write(session.Execute(line));
}
return 0;
