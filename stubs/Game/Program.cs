// The start: plays the game and its mod loader, reading one frame a line from standard input or
// from the file named as the argument.
using System.IO;

GameHost host = new GameHost();
System.Console.Write(host.Start(System.AppContext.BaseDirectory));
TextReader input = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
for (string line; (line = input.ReadLine()) != null;)
{
    System.Console.Write(host.Frame(line));
}
