// Stand-in of the GDV register: serves the ISTS sign-in and the WBD web services on 127.0.0.1.
using System;
using System.Threading;

namespace GdvRegister
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: GdvRegister.exe PORT [SEEDFILE]");
                return 2;
            }
            using (RegisterServer server = new RegisterServer(int.Parse(args[0]), args.Length > 1 ? args[1] : null))
            {
                server.Start();
                Console.WriteLine("GDV register stand-in listening on http://127.0.0.1:{0}/", args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
