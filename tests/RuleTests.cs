/*
 * Checks the rules the payment jobs rest on, one at a time: the bonus cap and the order lines
 * built by Helper, and the cases where the plug-in's payment item is dropped or refused. It also
 * covers the once-only report of a closed order, token refresh and sign-in again, retries after
 * transport failures, and string shortening.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Resto.Front.Api.SolvaniaPugin;
using Resto.Front.Api.SolvaniaPugin.Extensions;
using Resto.Front.Api.SolvaniaPugin.Properties;
using Xunit;
using Plugin = Resto.Front.Api.SolvaniaPugin.SolvaniaPugin;

namespace Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests : PluginTest
    {
        /// <summary>
        /// The expected value is the smallest of the balance, result_sum × percent / 100 truncated,
        /// max_write_bonus and result_sum − 1, but not below 0. In the second row, 999 × 30% =
        /// 299.7 becomes 299; in the last row, 0.5 − 1 gives 0.
        /// </summary>
        [Theory]
        [InlineData(1000, 30, 1000, 250, 250)] // balance cap
        [InlineData(999, 30, 1000, 500, 299)] // percent cap, truncated
        [InlineData(1000, 30, 100, 500, 100)] // absolute cap
        [InlineData(10, 100, 1000, 500, 9)] // result_sum - 1
        [InlineData(0.5, 100, 1000, 500, 0)] // never below 0
        public void MaxBonusSumIsTheSmallestCap(decimal resultSum, decimal percent, decimal maxWriteBonus, decimal amount, decimal expected)
        {
            var card = new ClientCard { amount = amount, max_write_bonus = maxWriteBonus, max_write_bonus_percent = percent };
            Assert.Equal(expected, Helper.GetMaxBonusSum(resultSum, card));
        }

        [Fact]
        public void LinesSkipDeletedItemsAndPriceCompoundComponentsPerUnit()
        {
            var syrup = Host.Product("104");
            var order = Host.CreateOrder(
                new ProductItem(Host.Product("102"), 1) { Deleted = true },
                new ProductItem(Host.Product("101"), 2, new Modifier(syrup, 1)),
                new CompoundItem(2, new CompoundComponent(Host.Product("102"), 300, new Modifier(syrup, 2)),
                    new CompoundComponent(Host.Product("103"), 320), new Modifier(syrup, 1)));

            // The deleted croissant is skipped. Each compound component takes the compound's
            // amount of 2 as its quantity and its price divided by that amount: 300 / 2 = 150, 320
            // / 2 = 160. Modifiers keep their own amount and the syrup's price of 30, and the
            // compound's own modifier comes last.
            Assert.Equal(new[] { ("101", 2m, 180m), ("104", 1m, 30m), ("102", 2m, 150m), ("104", 2m, 30m), ("103", 2m, 160m), ("104", 1m, 30m) },
                Helper.GetLines(order).Select(l => (l.number, l.quantity, l.price)));
        }

        [Fact]
        public void PaymentItemIsDeletedWhenThereIsNothingToSpend()
        {
            Input.Add("phone 79990000006");
            var order = NewOrder();

            Assert.True(Host.Pay(order, Plugin.PluginName));

            // The plug-in's item is removed, and only the cash payment is left.
            Assert.Equal("Наличные", ((PaymentItem)order.Payments.Single()).Type.Name);
        }

        [Theory]
        [InlineData("79990000003", "У клиента нет карт")]
        [InlineData("79990000004", "Недостаточно бонусов для списания")]
        public void CollectDataRefusesAGuestWhoCannotPay(string phone, string message)
        {
            Input.Add("phone " + phone);
            var order = NewOrder();

            // A refused guest fails the payment and leaves the order New.
            Assert.False(Host.Pay(order, Plugin.PluginName));

            Assert.Contains("Ошибка: " + message, Output.ToString());
            Assert.Equal(OrderStatus.New, order.Status);
        }

        [Fact]
        public void RefusedWriteOffFailsPayAndLeavesTheRecordUnprocessed()
        {
            // The guest button's path: the guest is attached and the plug-in's item added...
            var client = PaymentApi.FindClient("79990000002", "phone", out _);
            var order = NewOrder();
            Helper.AddOrReplaceStorageData(client, "79990000002", "phone", order.Id, Host);
            var data = Plugin.Storage.GetData(order.Id);
            // The bonus is set by hand to the cap the plug-in would pick for this order.
            data.bonus = Helper.GetMaxBonusSum(order.ResultSum, client.client_cards[0]);
            Host.AddExternalPaymentItem(data.bonus, false, null, null, Host.GetActivePaymentTypes(Plugin.PluginName)[0], order, null);
            // ...then the guest spends all 80 bonuses on another order first.
            Input.Add("phone 79990000002");
            Assert.True(Host.Pay(NewOrder(), Plugin.PluginName));

            // The server now rejects the write-off, so Pay fails.
            Assert.False(Host.Pay(order, Plugin.PluginName));

            // The trailing quote matches the end of the server's JSON message, unlike the
            // plug-in's own longer "Недостаточно бонусов для списания".
            Assert.Contains("Недостаточно бонусов\"", Output.ToString());
            // processed stays null rather than false.
            Assert.Null(data.processed);
            Assert.Equal(OrderStatus.New, order.Status);
        }

        [Fact]
        public void ClosedOrderIsReportedOnceAndNotWhenFirstSeenClosed()
        {
            Input.Add("phone 79990000001");
            var order = NewOrder();
            Host.Pay(order, Plugin.PluginName);
            // 296 after the write-off plus 23.8 cashback.
            Wait(() => Server.Balance("card-1") == 319.8m);

            // The order is already reported by the payment. Changed must not report it again, nor
            // may a new instance that first sees it already closed; the sleeps give a stray report
            // time to arrive.
            Host.Changed(order);
            Thread.Sleep(300);
            Plugin.Dispose();
            Start();
            Host.Changed(order);
            Thread.Sleep(300);

            Assert.Single(Server.Requests, r => r.StartsWith("/client-cards/order-status/"));
        }

        [Fact]
        public void ExpiredTokenIsRefreshedAndARefusedRefreshSignsInAgain()
        {
            // One-second tokens, with stored tokens cleared, so that the first Token read signs
            // in.
            Server.TokenLifetime = TimeSpan.FromSeconds(1);
            Settings.Default.jwt_token = Settings.Default.refresh_token = "";
            var first = PaymentApi.Token;
            // Past expiry: the server allows no clock skew, so the next read has to refresh.
            Thread.Sleep(1500);

            Assert.NotEqual(first, PaymentApi.Token);
            Assert.Equal("/auth/token/refresh", Server.Requests.Last());

            Settings.Default.jwt_token = "";
            // The server has never issued this refresh token, so it answers 401 and the plug-in
            // signs in again.
            Settings.Default.refresh_token = "refused";
            Assert.NotNull(PaymentApi.Token);
            Assert.Equal(new[] { "/auth/token/refresh", "/auth/integration" }, Server.Requests.Skip(Server.Requests.Count - 2));
        }

        [Fact]
        public void TransportFailureIsRetriedThenShown()
        {
            // Refused for having no cards, the guest stays attached, so a second payment looks them up again.
            Input.Add("phone 79990000003");
            var order = NewOrder();
            Host.Pay(order, Plugin.PluginName);
            // Accepts and at once closes every connection, counting them, so each HTTP attempt
            // fails below HTTP.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var connections = 0;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        listener.AcceptTcpClient().Close();
                        Interlocked.Increment(ref connections);
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            Settings.Default.server = $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/";

            Assert.Null(PaymentApi.FindClient("79990000001", "phone", out var error));
            Assert.False(Host.Pay(order, Plugin.PluginName));

            // Stopping makes AcceptTcpClient throw, which ends the thread.
            listener.Stop();
            Assert.NotEmpty(error);
            // Two calls, FindClient and the lookup inside Pay, each make 3 attempts: 6
            // connections.
            Assert.Equal(2 * (Settings.Default.error_count + 1), connections);
            Assert.Equal(2, Output.ToString().Split('\n').Count(l => l.StartsWith("[Solvania] Ошибка сервера")));
            // A transport failure is not reported as an unknown guest.
            Assert.DoesNotContain("Клиент не найден", Output.ToString());
        }

        /// <summary>
        /// count is the number of characters kept at each end. With 17, "01234567-89ab-cde" + ".."
        /// + "0123-456789abcdef". With 18, 18 + 18 covers all 36 characters, so nothing is cut; 0
        /// also keeps the whole string.
        /// </summary>
        [Theory]
        [InlineData(4, "0123..cdef")]
        [InlineData(17, "01234567-89ab-cde..0123-456789abcdef")]
        [InlineData(18, "01234567-89ab-cdef-0123-456789abcdef")]
        [InlineData(0, "01234567-89ab-cdef-0123-456789abcdef")]
        public void TrimStringKeepsBothEndsWhileItShortens(int count, string expected)
        {
            Assert.Equal(expected, Guid.Parse("01234567-89ab-cdef-0123-456789abcdef").ToTrimString(count));
        }
    }
}
