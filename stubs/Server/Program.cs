// The stand-in server: hosts, on loopback net.tcp, the services both clients call for each node named
// on the command line, and keeps the models under a storage root folder.
//   StandInServer <storage root> --host <node> [--host <node>...] [--accelerator <node>...]
// A node is "name[:port]"; hosts hold models (the first host is the central server), accelerators sit
// in front of them and are served from the same store.
using System;
using System.Collections.Generic;

namespace StandInServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: StandInServer <storage root> --host <node> [--host <node>...] [--accelerator <node>...]");
                return 2;
            }
            var hosts = new List<string>();
            var accelerators = new List<string>();
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--host")
                    hosts.Add(args[i + 1]);
                else if (args[i] == "--accelerator")
                    accelerators.Add(args[i + 1]);
                else
                {
                    Console.Error.WriteLine("unknown option " + args[i]);
                    return 2;
                }
            }
            using (var server = new Server(args[0], hosts, accelerators))
            {
                Console.WriteLine("Serving " + string.Join(", ", server.Nodes) + " from " + server.Store.Root + ". Press Enter to stop.");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
