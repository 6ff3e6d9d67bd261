using System;
using System.Threading;

namespace EMCBDataHandler
{
    /// <summary>
    /// The console start of the service: each typed line is a command for the service, until input
    /// ends or "exit" is typed.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ServiceHost host = new ServiceHost();
            host.StartDebugging(args);

            Guid clientID = Guid.NewGuid();
            string line;

            while ((line = Console.ReadLine()) != null && !line.Trim().Equals("exit", StringComparison.OrdinalIgnoreCase))
                host.SendRequest(clientID, Thread.CurrentPrincipal, line);

            host.StopDebugging();
        }
    }
}
