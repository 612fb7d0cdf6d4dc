// Stand-in for the SolriLin Zone Manager: started as "ZoneManager USER PASSWORD [PORT]", it serves on
// localhost and takes tag and reader changes from its standard input until that ends.
using System;

namespace ZoneManager
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: ZoneManager USER PASSWORD [PORT]");
                return;
            }
            int port = args.Length > 2 ? int.Parse(args[2]) : 6580;
            ZoneManagerServer server = new ZoneManagerServer(args[0], args[1], port);
            server.Start();
            Console.WriteLine("Zone Manager stand-in on http://localhost:" + port + "/; " + ZoneManagerServer.Usage);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0 && !server.Apply(line))
                {
                    Console.WriteLine(ZoneManagerServer.Usage);
                }
            }
            server.Stop();
        }
    }
}
