// Stand-in for the viewer program: dotnet run --project stubs/viewer -- <ws url> <password>... [--frames N]
using Viewer;

var frames = 30;
var rest = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--frames" && i + 1 < args.Length)
        frames = int.Parse(args[++i]);
    else
        rest.Add(args[i]);
}
if (rest.Count < 1)
{
    Console.Error.WriteLine("pemakaian: <ws url> <password>... [--frames N]");
    return 2;
}

var outcome = await new StandInViewer(new Uri(rest[0]), rest.Skip(1).ToList(), frames, Console.Out).RunAsync();
return outcome.Frames > 0 ? 0 : 1;
