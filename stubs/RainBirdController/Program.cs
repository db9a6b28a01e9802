/*
 * Starts the Rain Bird controller stand-in: dotnet run --project stubs/RainBirdController -- PORT PASSWORD ZONES
 * and prints each command it receives until standard input closes or reads "quit". "start ZONE
 * MINUTES" and "stop" work the zones as the controller's own schedule would.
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
                Console.WriteLine("controller stand-in on 127.0.0.1:" + controller.Port + " with " + controller.Zones + " zones; start ZONE MINUTES | stop | quit");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 3 && words[0] == "start") controller.startZone(int.Parse(words[1]), int.Parse(words[2]));
                    else if (words.Length == 1 && words[0] == "stop") controller.stopAll();
                    Console.WriteLine("controller: running zone " + controller.RunningZone);
                }
            }
            return 0;
        }
    }
}
