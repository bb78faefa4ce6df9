// Stand-in for the Android launcher: starts GeoCampus in the host, then reads one command a line from
// standard input (typed, or a piped script) and prints the screen after each one.
using GeoCampus.Host;

using var host = new AppHost();
Console.WriteLine(host.Start());
Console.WriteLine($"commands: {AppHost.Commands}");
string line;
while (!host.HasQuit && (line = Console.ReadLine()) != null)
{
    if (Console.IsInputRedirected)
        Console.WriteLine("> " + line); // a piped script: show each command above its screen
    Console.WriteLine(host.Run(line));
}
return 0;
