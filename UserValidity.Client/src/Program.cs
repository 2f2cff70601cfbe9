/*
 * Entry point: applies the app configuration, then runs Form1 as the main window.
 */
namespace UserValidity.Client;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new Form1());
    }
}
