/*
 * Stand-in for the remote publishing service, started by hand (dotnet run --project
 * stubs/ApiServer). It listens on the loopback address that appsettings.json names.
 */
namespace ApiServer;

public static class Program
{
    public static void Main(string[] args)
    {
        StandInService.Build(args).Run();
    }
}
