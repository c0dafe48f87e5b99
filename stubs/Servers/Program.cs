// Starts one server stand-in on loopback and prints its address; it stops when standard input closes.
//   Servers graph DATA.json
//   Servers ews DATA.json USER PASSWORD
using StandIns;

await using var server = args[0] == "graph"
	? await GraphStandIn.StartAsync(args[1])
	: await EwsStandIn.StartAsync(args[1], args[2], args[3]);
Console.WriteLine(server.Address);
while (Console.ReadLine() != null)
{
}
