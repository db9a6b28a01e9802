/*
 * Starts the Rain Bird controller stand-in: dotnet run --project stubs/RainBirdController -- PORT PASSWORD ZONES
 * and prints each command it receives until standard input closes or reads "quit".
 */
using System;

namespace RainBirdController
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            string password = args.Length > 1 ? args[1] : string.Empty;
            int zones = args.Length > 2 ? int.Parse(args[2]) : 6;
            using (RainBirdControllerStandIn controller = new RainBirdControllerStandIn(port, password, zones))
            {
                controller.onCommand = exchange => Console.WriteLine("controller: " + exchange + " (running zone " + controller.RunningZone + ", rain delay " + controller.RainDelayDays + ")");
                controller.Start();
                Console.WriteLine("controller stand-in on 127.0.0.1:" + controller.Port + " with " + controller.Zones + " zones; type quit to stop");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                }
            }
            return 0;
        }
    }
}
