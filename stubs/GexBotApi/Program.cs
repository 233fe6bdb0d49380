// Stand-in for the GexBot API: dotnet run --project stubs/GexBotApi -- --data DIR --key KEY --port PORT
using GexBotApi;

string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

string data = Arg("--data"), key = Arg("--key"), port = Arg("--port");
if (data is null || key is null || !int.TryParse(port, out int portNumber))
{
    Console.Error.WriteLine("usage: GexBotApi --data DIR --key KEY --port PORT");
    return 2;
}

using var server = new GexBotApiServer(Path.GetFullPath(data), key, portNumber) { Log = Console.WriteLine };
Console.WriteLine($"GexBot API stand-in on {server.Url}, serving {Path.GetFullPath(data)}");
await Task.Delay(Timeout.Infinite);
return 0;
