/*
 * Gives every test a fresh setup: a loyalty server on a free loopback port with its guests from
 * guests.json, and plug-in settings pointed at it with empty tokens so that the plug-in must sign
 * in. It also sets up a host with four products, a temporary directory and scripted dialog input.
 * The constructor ends in Start, which creates the plug-in and waits for the server to receive a
 * menu. Dispose closes the plug-in, then the server, then deletes the directory. Settings.Default
 * is shared, so tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Resto.Front.Api.Host;
using Resto.Front.Api.SolvaniaPugin.Properties;
using SolvaniaServer;
using Xunit;
using Plugin = Resto.Front.Api.SolvaniaPugin.SolvaniaPugin;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The plug-in as the host stand-in creates it, against the loyalty replacement on a free
    /// loopback port; the guest dialog reads the lines queued in Input.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected readonly Script Input = new Script();
        protected readonly StringWriter Output = new StringWriter();
        protected readonly LoyaltyServer Server;
        protected readonly Host Host;
        protected Plugin Plugin;
        /// <summary>
        /// The directory is unique per test and removed recursively in Dispose.
        /// </summary>
        readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        protected PluginTest()
        {
            var port = FreePort();
            Server = new LoyaltyServer(Path.Combine(Path.GetDirectoryName(typeof(PluginTest).Assembly.Location), "guests.json"), port, TextWriter.Null);
            Server.Start();
            // The settings are written before Start creates the plug-in.
            Settings.Default.server = $"http://localhost:{port}/";
            Settings.Default.token = "test-integration-token";
            Settings.Default.jwt_token = Settings.Default.refresh_token = Settings.Default.project_id = "";
            // RuleTests counts on this: each call makes error_count + 1 = 3 attempts.
            Settings.Default.error_count = 2;
            Host = new Host(new[]
            {
                new Product("101", "Капучино", 180, "Кофе"),
                new Product("102", "Круассан", 150),
                new Product("103", "Чизкейк", 320, "Десерты"),
                new Product("104", "Сироп", 30, "Добавки")
            }, directory, Input, Output);
            Start();
        }

        /// <summary>
        /// Starts the plug-in and waits for the menu it sends, so that no sign-in of its is left
        /// running when a test changes the settings.
        /// </summary>
        protected void Start()
        {
            // Requests are counted first so that a menu from an earlier plug-in instance, as after
            // a restart, does not end the wait.
            var sent = Server.Requests.Count(r => r == "/card-article");
            Plugin = new Plugin();
            Wait(() => Server.Requests.Count(r => r == "/card-article") > sent);
        }

        protected static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the server can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>An order of 680: two cappuccinos and a cheesecake.</summary>
        protected Order NewOrder() =>
            Host.CreateOrder(new ProductItem(Host.Product("101"), 2), new ProductItem(Host.Product("103"), 1));

        /// <summary>
        /// Polls up to 100 times at 50 ms, about 5 seconds, then asserts once more so that a
        /// timeout fails the test.
        /// </summary>
        protected static void Wait(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Plugin.Dispose();
            Server.Dispose();
            Directory.Delete(directory, true);
        }

        protected class Script : TextReader
        {
            readonly Queue<string> lines = new Queue<string>();
            public void Add(params string[] more) => Array.ForEach(more, lines.Enqueue);
            /// <summary>
            /// Once the queue is empty, ReadLine returns null, the TextReader sign of end of input.
            /// </summary>
            public override string ReadLine() => lines.Count > 0 ? lines.Dequeue() : null;
        }
    }
}
