// STAND-IN: command line for the stand-ins of the project's real file server and sign-in
// (OpenID) service, which cannot be had here.
// Usage: mono NorvinixStubServer.exe --port 8090 --root /some/folder [--www /some/dir] [--token-lifetime 900] [--quiet]
namespace NorvinixStubServer;

internal static class Program
{
    private static int Main(string[] args)
    {
        int port = 8090, lifetime = 900;
        string root = null, www = null;
        bool quiet = false;
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--root": root = args[++i]; break;
                    case "--www": www = args[++i]; break;
                    case "--token-lifetime": lifetime = int.Parse(args[++i]); break;
                    case "--quiet": quiet = true; break;
                    default: throw new ArgumentException("unknown argument " + args[i]);
                }
            }
            if (root == null) throw new ArgumentException("--root is required");
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine("usage: NorvinixStubServer.exe --port 8090 --root FOLDER [--www DIR] [--token-lifetime SECONDS] [--quiet]");
            return 2;
        }

        using var server = new StubServer(port, root, www, lifetime) { Log = !quiet };
        server.Start();
        Console.WriteLine($"Norvinix stub server on {server.BaseUrl} (api: {server.ApiUrl}, authority: {server.Authority}), serving {Path.GetFullPath(root)}");
        var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.WaitOne();
        return 0;
    }
}
