/*
 * Starts the server stand-in with the command-line settings (--urls, --Draws) and runs until it is
 * stopped.
 */
namespace UserValidity.Server.Stub;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var app = await StubServer.StartAsync(args);
        await app.WaitForShutdownAsync();
    }
}
