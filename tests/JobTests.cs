/*
 * Runs each plug-in job end to end. A test queues the guest's dialog answers in Input and builds a
 * 680 order through the host. It then drives Host.Pay or Host.Storno and checks three things: the
 * bonus payment item on the order, the record the plug-in keeps in Storage, and the balances the
 * loyalty server holds in memory.
 */
using System.Linq;
using Resto.Front.Api.Host;
using Xunit;
using Plugin = Resto.Front.Api.SolvaniaPugin.SolvaniaPugin;

namespace Tests
{
    /// <summary>One test a job, through the plug-in as the host runs it.</summary>
    public class JobTests : PluginTest
    {
        /// <summary>
        /// Single throws unless the order holds exactly one payment of the plug-in's type, so a
        /// test using it also fails if none or several were added.
        /// </summary>
        PaymentItem BonusItem(Order order) => order.Payments.Cast<PaymentItem>().Single(p => p.Type.Name == Plugin.PluginName);

        [Fact]
        public void PayingWithBonusesWritesOffTheRoundedMaximum()
        {
            // 50% of 680 is capped by the balance of 100.5, rounded to 100.
            Input.Add("phone 79990000005");
            var order = NewOrder();

            Assert.True(Host.Pay(order, Plugin.PluginName));

            Assert.Equal(100, BonusItem(order).Sum);
            // 100.5 minus the 100 written off.
            Assert.Equal(0.5m, Server.Balance("card-5"));
            Assert.True(Plugin.Storage.GetData(order.Id).processed);
        }

        [Fact]
        public void PayingSilentlyWritesOff()
        {
            Input.Add("phone 79990000005");
            var order = NewOrder();

            Assert.True(Host.Pay(order, Plugin.PluginName, silently: true));

            Assert.True(BonusItem(order).IsProcessed);
            // The silent path writes off the same 100 as the dialog path, leaving 0.5 on the card.
            Assert.Equal(0.5m, Server.Balance("card-5"));
        }

        [Fact]
        public void ReversingGivesBonusesAndCashbackBack()
        {
            Input.Add("phone 79990000001");
            var order = NewOrder();
            // The cashback is polled with Wait rather than read at once: 500 − 204 = 296, plus 476
            // × 5 / 100 = 23.8.
            Host.Pay(order, Plugin.PluginName);
            // 204 written off, then 5% of the 476 paid otherwise.
            Wait(() => Server.Balance("card-1") == 296 + 23.8m);

            Assert.True(Host.Storno(order));

            // The storno returns the 204 and takes back the 23.8 of cashback: 319.8 + 204 − 23.8 =
            // 500.
            Assert.Equal(500, Server.Balance("card-1"));
            // The record keeps the bonus sum after the reversal.
            Assert.Equal(204, Plugin.Storage.GetData(order.Id).bonus);
        }

        [Fact]
        public void MenuIsSentAtStart()
        {
            Assert.Equal(new[] { "Капучино", "Круассан", "Чизкейк", "Сироп" }, Server.Menu.Select(m => (string)m["name"]));
            // The croissant was created without a category, and it goes out with "-".
            Assert.Equal("-", (string)Server.Menu[1]["cat"]);
        }

        [Fact]
        public void GuestIsFoundByPhoneAndByCard()
        {
            // Each FindClient call reads the next queued line; the third shows that a leading "+"
            // still finds the guest.
            Input.Add("phone 79990000002", "card 2000000000017", "phone +79990000007");

            var byPhone = Plugin.FindClient(Host, out var identifier, out var type);
            Assert.Equal(("Игорь", "79990000002", "phone"), (byPhone.name, identifier, type));

            var byCard = Plugin.FindClient(Host, out identifier, out type);
            Assert.Equal(("Анна", "2000000000017", "card"), (byCard.name, identifier, type));
            Assert.Equal("Плюс", Plugin.FindClient(Host, out _, out _).name);
        }

        [Fact]
        public void PaymentIsCancelledWhenTheGuestIsNotGiven()
        {
            // The empty line cancels the first dialog; the second number matches no guest.
            Input.Add("", "phone 70000000000");
            var cancelled = NewOrder();
            var unknown = NewOrder();

            Assert.False(Host.Pay(cancelled, Plugin.PluginName));
            Assert.False(Host.Pay(unknown, Plugin.PluginName));

            // The server's 404 body appears verbatim in the error text.
            Assert.Contains("Ошибка: {\"message\":\"Гость не найден\"}", Output.ToString());
            Assert.Equal(2, Output.ToString().Split('\n').Count(l => l.StartsWith("Оплата отменена")));
            // A guest who is not found leaves neither a stored record nor a payment item.
            Assert.Null(Plugin.Storage.GetData(unknown.Id));
            Assert.Empty(unknown.Payments);
        }

        [Fact]
        public void RecordsSurviveARestart()
        {
            Input.Add("card 2000000000017");
            var order = NewOrder();
            Host.Pay(order, Plugin.PluginName);

            // Start creates a new plug-in over the same directory, so the record can only come
            // back from what was stored.
            Plugin.Dispose();
            Start();

            var data = Plugin.Storage.GetData(order.Id);
            Assert.Equal(("Анна", "2000000000017", "card"), (data.client.name, data.identifier, data.type));
        }
    }
}
