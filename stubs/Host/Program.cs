/*
 * The host stand-in's console: it sets up the host's side of the API, creates the plug-in's entry
 * point and takes typed commands. Arguments: [menu file] [data folder].
 */
using System;
using System.Linq;

namespace Host
{
    public static class Program
    {
        private const string Help = "commands: new | add <sku> [qty] | button [code] | pay | refund | menu | quit";

        public static void Main(string[] args)
        {
            var host = new FrontHost(args.ElementAtOrDefault(0) ?? "menu.json", args.ElementAtOrDefault(1) ?? "data", Console.Out);
            var entryPoint = new Plugin.EntryPoint();
            Console.WriteLine(Help);
            Order order = null, paid = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (words.FirstOrDefault())
                    {
                        case null:
                            continue;
                        case "quit":
                            entryPoint.Dispose();
                            return;
                        case "new":
                            order = host.NewOrder();
                            break;
                        case "add":
                            host.AddProduct(order, words[1], words.Length > 2 ? decimal.Parse(words[2]) : 1);
                            break;
                        case "button":
                            host.BarcodeAtReader = words.ElementAtOrDefault(1);
                            host.PressOrderButton(order);
                            break;
                        case "pay":
                            host.PrintCheque(order, false).ForEach(x => Console.WriteLine("after cheque: " + x));
                            paid = order;
                            break;
                        case "refund":
                            host.PrintCheque(paid, true).ForEach(x => Console.WriteLine("after cheque: " + x));
                            break;
                        case "menu":
                            host.PressMenuButton();
                            break;
                        default:
                            Console.WriteLine(Help);
                            continue;
                    }

                    if (order != null)
                        Print(order);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }

            entryPoint.Dispose();
        }

        private static void Print(Order order)
        {
            Console.WriteLine($"order #{order.Number} {order.Status}");
            foreach (var item in order.ItemList)
                Console.WriteLine($"  {item.Product.Number} {item.Product.Name} x{item.Amount} {item.Comment}");
            foreach (var data in order.ExternalData)
                Console.WriteLine($"  [{data.Key}] {data.Value}");
        }
    }
}
