// The program's start: the stand-in's loader with every part in mods/, one player, then chat commands from standard input.
using GameApi.Host;

using var host = new GameHost(Path.Combine(AppContext.BaseDirectory, "mods"), Path.Combine(AppContext.BaseDirectory, "data"));
host.Start();
foreach (CoreApi api in host.Sides)
{
    foreach (var system in api.ModLoader.Systems) Console.WriteLine($"{api.Side}: started {system.Mod.Info.ModID} {system.GetType().FullName}");
}
host.JoinPlayer("player");
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine(host.RunCommand(line.Trim()));
    host.Advance(1);
}
