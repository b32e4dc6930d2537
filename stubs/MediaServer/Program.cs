// Stands in for the media server program on the user's PC:
// MediaServer --root DIR [--port 8080] [--user U --password P] [--backdrops DIR] [--web DIR], serving until killed.
namespace StandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-')] = args[i + 1];
            }
            var server = new MediaServer(options["root"], int.Parse(options.GetValueOrDefault("port") ?? "8080"), options.GetValueOrDefault("user"),
                options.GetValueOrDefault("password"), options.GetValueOrDefault("backdrops"), options.GetValueOrDefault("web"));
            Console.WriteLine("Listening on http://127.0.0.1:" + server.Start() + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
