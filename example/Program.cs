// The host's part: starts the host stand-in with the plug-in and runs one order through it.
//   Example.exe PRODUCT AMOUNT [PRODUCT AMOUNT ...] [storno]
// The loyalty replacement (stubs/SolvaniaServer) must be running on port 5080.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Resto.Front.Api.SolvaniaPugin.Properties;
using Plugin = Resto.Front.Api.SolvaniaPugin.SolvaniaPugin;

namespace Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            var host = new Host(new[]
            {
                new Product("101", "Капучино", 180, "Кофе"),
                new Product("102", "Круассан", 150, "Выпечка"),
                new Product("103", "Чизкейк", 320, "Десерты"),
                new Product("104", "Латте", 200, "Кофе")
            }, Path.Combine(Path.GetTempPath(), "solvania-example"), Console.In, Console.Out);

            // Set in code: Mono does not read a userSettings section from App.config. Tokens saved
            // by an earlier run were signed by an earlier server, so they are cleared.
            Settings.Default.server = "http://localhost:5080/";
            Settings.Default.token = "solvania-demo-integration-token";
            Settings.Default.jwt_token = Settings.Default.refresh_token = Settings.Default.project_id = "";
            Settings.Default.Save();

            var plugin = new Plugin();
            // The plug-in signs in while it sends the menu at start; a cashier comes later.
            for (var i = 0; i < 50 && Settings.Default.project_id == ""; i++)
                Thread.Sleep(100);

            var numbers = args.Where(a => a != "storno").ToArray();
            var order = host.CreateOrder(Enumerable.Range(0, numbers.Length / 2)
                .Select(i => (IOrderRootItem)new ProductItem(host.Product(numbers[2 * i]), decimal.Parse(numbers[2 * i + 1], CultureInfo.InvariantCulture)))
                .ToArray());
            Console.WriteLine($"Заказ #{order.Number}: {order.ResultSum}");

            if (host.Pay(order, Plugin.PluginName))
            {
                // The close report goes out on the close watcher's own task.
                Thread.Sleep(1000);
                if (args.Contains("storno"))
                    host.Storno(order);
            }

            Console.WriteLine($"Заказ #{order.Number}: {order.ResultSum}, {order.Status}");
            foreach (var payment in order.Payments.Cast<PaymentItem>())
                Console.WriteLine($"  {payment.Type.Name}: {payment.Sum}{(payment.IsProcessed ? "" : " (не проведена)")}");
            var data = Plugin.Storage.GetData(order.Id);
            Console.WriteLine(data == null ? "Гость не привязан" : $"Гость {data.client?.name}: бонусы {data.bonus}, проведено {data.processed}");
            plugin.Dispose();
        }
    }
}
