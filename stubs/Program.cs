using System;
using System.IO;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Starts one stand-in: dotnet run --project stubs -- &lt;name&gt; &lt;port&gt; [...]. Each stand-in listens on 127.0.0.1 only.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Stubs <name> <port>");
                return 2;
            }
            int port = int.Parse(args[1]);
            switch (args[0])
            {
                case "splio":
                    using (SplioStandIn splio = new SplioStandIn(port) { Journal = Console.Out })
                    {
                        Console.WriteLine("Splio stand-in on " + splio.Adresse);
                        Thread.Sleep(Timeout.Infinite);
                    }
                    return 0;
                case "fidelite":
                    using (FideliteStandIn fidelite = new FideliteStandIn(port) { Journal = Console.Out })
                    {
                        Console.WriteLine("Loyalty stand-in on " + fidelite.Adresse);
                        Thread.Sleep(Timeout.Infinite);
                    }
                    return 0;
                case "prestashop":
                    // prestashop <port> [changes folder] [API key]
                    using (PrestaShopStandIn prestashop = new PrestaShopStandIn(port, args.Length > 2 ? args[2] : "prestashop-changes", args.Length > 3 ? args[3] : null) { Journal = Console.Out, JournalDocuments = true })
                    {
                        Console.WriteLine("PrestaShop module stand-in on " + prestashop.Adresse + ", changes read from " + Path.GetFullPath(prestashop.DossierChangements));
                        Thread.Sleep(Timeout.Infinite);
                    }
                    return 0;
                default:
                    Console.Error.WriteLine("unknown stand-in: " + args[0]);
                    return 2;
            }
        }
    }
}
