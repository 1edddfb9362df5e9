// Stand-in of the POS host: a plain in-memory host that loads nothing, keeps a menu, orders,
// clients, payment systems and order-screen buttons, and drives a plug-in the way the POS does.
// Dialogs are read from a TextReader (the console, or a script in tests).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    /// <summary>A menu product; its category is a nameless Product that only carries a name.</summary>
    public class Product : IProduct, IProductCategory
    {
        public Product(string number, string name, decimal price, string category = null)
        {
            Number = number;
            Name = name;
            Price = price;
            Category = category == null ? null : new Product(null, category, 0);
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Number { get; }
        public string Name { get; }
        public decimal Price { get; }
        public IProductCategory Category { get; }
    }

    public class Modifier : IOrderModifierItem
    {
        public Modifier(IProduct product, decimal amount)
        {
            Product = product;
            Amount = amount;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; }
        public decimal Amount { get; }
        public decimal Price => Product.Price;
    }

    public class ProductItem : IOrderProductItem
    {
        public ProductItem(IProduct product, decimal amount, params Modifier[] modifiers)
        {
            Product = product;
            Amount = amount;
            AssignedModifiers = modifiers;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; }
        public decimal Amount { get; }
        public decimal Price => Product.Price;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public class CompoundComponent : IOrderCompoundItemComponent
    {
        public CompoundComponent(IProduct product, decimal resultSum, params Modifier[] modifiers)
        {
            Product = product;
            ResultSum = resultSum;
            Modifiers = modifiers;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; }
        public decimal ResultSum { get; }
        public IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public class CompoundItem : IOrderCompoundItem
    {
        public CompoundItem(decimal amount, CompoundComponent primary, CompoundComponent secondary, params Modifier[] common)
        {
            Amount = amount;
            PrimaryComponent = primary;
            SecondaryComponent = secondary;
            CommonModifiers = common;
        }

        public bool Deleted { get; set; }
        public decimal Amount { get; }
        public IOrderCompoundItemComponent PrimaryComponent { get; }
        public IOrderCompoundItemComponent SecondaryComponent { get; }
        public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; internal set; }
        public IPaymentProcessor Processor { get; internal set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public decimal Sum { get; internal set; }
        public PaymentType Type { get; internal set; }
        public bool IsProcessed { get; internal set; }
    }

    public class Client : IClient
    {
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
        public List<PhoneDto> Phones { get; internal set; }
    }

    public class Order : IOrder
    {
        internal readonly List<IOrderRootItem> items = new List<IOrderRootItem>();
        internal readonly List<PaymentItem> payments = new List<PaymentItem>();

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; internal set; }
        public OrderStatus Status { get; internal set; }
        /// <summary>
        /// Adds up undeleted items with no discounts or surcharges, which the POS's ResultSum does
        /// take in: Капучино 180 × 2 and Круассан 150 × 1 give 510, and a compound item counts its
        /// components' ResultSum and all modifiers but not its Amount.
        /// </summary>
        public decimal ResultSum => items.Where(i => !i.Deleted).Sum(i =>
            i is IOrderProductItem p
                ? p.Price * p.Amount + Sum(p.AssignedModifiers)
                : i is IOrderCompoundItem c
                    ? new[] { c.PrimaryComponent, c.SecondaryComponent }.Where(x => x != null).Sum(x => x.ResultSum + Sum(x.Modifiers)) + Sum(c.CommonModifiers)
                    : 0);
        public IReadOnlyList<IOrderRootItem> Items => items;
        public IReadOnlyList<IOrderGuestItem> Guests { get; } = new IOrderGuestItem[0];
        public IReadOnlyList<IPaymentItem> Payments => payments;
        public IClient Client { get; internal set; }

        static decimal Sum(IEnumerable<IOrderModifierItem> modifiers) => modifiers.Sum(m => m.Price * m.Amount);
    }

    class Notification<T> : INotification<T>
    {
        readonly List<Action<T>> handlers = new List<Action<T>>();

        public IDisposable Subscribe(IObserver<T> observer) => Subscribe(observer.OnNext);

        public IDisposable Subscribe(Action<T> onNext)
        {
            lock (handlers) handlers.Add(onNext);
            return new Disposer(() => { lock (handlers) handlers.Remove(onNext); });
        }

        public void Fire(T value)
        {
            Action<T>[] current;
            lock (handlers) current = handlers.ToArray();
            foreach (var handler in current) handler(value);
        }
    }

    class Disposer : IDisposable
    {
        readonly Action action;
        public Disposer(Action action) => this.action = action;
        public void Dispose() => action();
    }

    /// <summary>Restaurant, terminal, cashier, credentials, printer and payment context in one.</summary>
    class Session : IRestaurant, ITerminal, IUser, ICredentials, IPointOfSale, IReceiptPrinter, IPaymentDataContext
    {
        public Guid DepartmentId { get; } = Guid.NewGuid();
        public Guid Id { get; } = Guid.NewGuid();
    }

    public class Host : IOperationService, INotificationService, IPluginIntegrationService, ILog, IViewManager
    {
        readonly List<Product> products;
        readonly string dataDirectory;
        readonly TextReader input;
        readonly TextWriter output;
        readonly Dictionary<Guid, Order> orders = new Dictionary<Guid, Order>();
        readonly List<Client> clients = new List<Client>();
        readonly Session session = new Session();
        readonly PaymentType cash = new PaymentType { Name = "Наличные" };
        readonly Notification<EntityChangedEventArgs<IOrder>> orderChanged = new Notification<EntityChangedEventArgs<IOrder>>();
        readonly Notification<(IOrder order, Guid newOrderId, IUser user)> orderStorned = new Notification<(IOrder order, Guid newOrderId, IUser user)>();

        public Dictionary<string, PaymentType> PaymentSystems { get; } = new Dictionary<string, PaymentType>();
        public Dictionary<string, Action<(IOrder order, IOperationService os, IViewManager vm)>> Buttons { get; } =
            new Dictionary<string, Action<(IOrder order, IOperationService os, IViewManager vm)>>();

        public Host(IEnumerable<Product> menu, string dataDirectory, TextReader input, TextWriter output)
        {
            products = menu.ToList();
            this.dataDirectory = dataDirectory;
            this.input = input;
            this.output = TextWriter.Synchronized(output);
            Directory.CreateDirectory(dataDirectory);
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
        }

        // Host actions

        public Product Product(string number) => products.First(p => p.Number == number);

        public Order CreateOrder(params IOrderRootItem[] items)
        {
            var order = new Order { Number = orders.Count + 1 };
            order.items.AddRange(items);
            orders.Add(order.Id, order);
            Changed(order, EntityEventType.New);
            return order;
        }

        public void Changed(IOrder order, EntityEventType eventType = EntityEventType.Update) =>
            orderChanged.Fire(new EntityChangedEventArgs<IOrder>(order, eventType));

        /// <summary>
        /// Pays the order with the payment system: the plug-in's item (collected and added first
        /// when the order has none left unprocessed), the rest in cash, then closes the order.
        /// A plug-in's refusal is shown and leaves the order open.
        /// </summary>
        public bool Pay(Order order, string paymentSystemKey, bool silently = false)
        {
            var type = PaymentSystems[paymentSystemKey];
            var processor = type.Processor;
            try
            {
                var item = order.payments.FirstOrDefault(p => p.Type == type && !p.IsProcessed);
                if (item == null)
                {
                    processor.CollectData(order.Id, type.Id, session, session, this, session);
                    item = AddPayment(order, type, order.ResultSum - order.payments.Sum(p => p.Sum), false);
                }

                if (order.payments.Contains(item))
                {
                    if (silently && processor.CanPaySilently(item.Sum, order.Id, type.Id, session))
                        processor.PaySilently(item.Sum, order, item, Guid.NewGuid(), session, session, session, session);
                    else
                        processor.Pay(item.Sum, order, item, Guid.NewGuid(), session, session, this, session, this, session);
                    item.IsProcessed = true;
                }
            }
            catch (PaymentActionCancelledException)
            {
                output.WriteLine("Оплата отменена");
                return false;
            }
            catch (PaymentActionFailedException e)
            {
                ShowErrorPopup(e.Message);
                return false;
            }

            // The unpaid rest goes to cash without asking, where the POS leaves further payments
            // to the cashier: an order of 510 with a 100 bonus item gets 410 in cash, and nothing
            // when the plug-in items already cover it.
            var rest = order.ResultSum - order.payments.Sum(p => p.Sum);
            if (rest > 0)
                AddPayment(order, cash, rest, true);
            order.Status = OrderStatus.Closed;
            Changed(order);
            return true;
        }

        /// <summary>Reverses a closed order: each processed plug-in payment is returned, then OrderStorned fires.</summary>
        public bool Storno(Order order)
        {
            try
            {
                foreach (var item in order.payments.Where(p => p.IsProcessed && p.Type.Processor != null))
                    item.Type.Processor.ReturnPayment(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), session, session, session, this, session);
            }
            catch (PaymentActionFailedException e)
            {
                ShowErrorPopup(e.Message);
                return false;
            }

            orderStorned.Fire((order, Guid.NewGuid(), session));
            return true;
        }

        PaymentItem AddPayment(IOrder order, IPaymentType type, decimal sum, bool isProcessed)
        {
            var paymentType = (PaymentType)type;
            var item = new PaymentItem { Sum = sum, Type = paymentType, IsProcessed = isProcessed };
            ((Order)order).payments.Add(item);
            paymentType.Processor?.OnPaymentAdded(order, item, session, this, session, this, session);
            Changed(order);
            return item;
        }

        // IOperationService

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentSystem)
        {
            PaymentSystems[paymentSystem.PaymentSystemKey] = new PaymentType { Name = paymentSystem.PaymentSystemName, Processor = paymentSystem };
            return new Disposer(() => PaymentSystems.Remove(paymentSystem.PaymentSystemKey));
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
        {
            Buttons[caption] = callback;
            return new Disposer(() => Buttons.Remove(caption));
        }

        public void AddErrorMessage(string message, string sender, TimeSpan? timeout) => output.WriteLine($"[{sender}] {message}");
        public IRestaurant GetHostRestaurant() => session;
        public ITerminal GetHostTerminal() => session;
        public IReadOnlyList<IProduct> GetActiveProducts() => products;
        /// <summary>
        /// Hands out the live order, so an IOrder kept from earlier shows later changes, whereas
        /// the POS gives snapshots that have to be fetched again; an unknown id throws
        /// KeyNotFoundException here.
        /// </summary>
        public IOrder GetOrderById(Guid orderId) => orders[orderId];
        /// <summary>
        /// Any pin, empty or wrong, yields the one shared session, while the POS fails for a pin
        /// that matches no user.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => session;
        public ICredentials AuthenticateByUser(IUser user, Guid sessionId) => session;
        public IClient TryGetClientByPhone(string phone, ICredentials credentials) =>
            clients.FirstOrDefault(c => c.Phones.Any(p => p.PhoneValue == phone));

        public bool AddClientToOrder(IOrder order, IClient client, ICredentials credentials)
        {
            ((Order)order).Client = client;
            Changed(order);
            return true;
        }

        /// <summary>
        /// At most one type per key, the one made at registration, while the POS lists the payment
        /// types set up for the system, which may be none or several.
        /// </summary>
        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) =>
            PaymentSystems.Where(p => p.Key == paymentSystemKey).Select(p => p.Value).ToList();

        /// <summary>
        /// The card number and creation date are dropped here, while the POS stores the card number
        /// on the new guest.
        /// </summary>
        public IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime? dateCreated, ICredentials credentials)
        {
            var client = new Client { Id = id, Name = name, Phones = phones };
            clients.Add(client);
            return client;
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            ((Order)order).payments.Remove((PaymentItem)paymentItem);
            Changed(order);
        }

        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            ((PaymentItem)paymentItem).Sum = sum;
            Changed(order);
        }

        /// <summary>
        /// Guest and size are ignored and orders here have no guests, while the POS puts the item
        /// under the given guest with the given size.
        /// </summary>
        public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest, IProductSize size, ICredentials credentials)
        {
            var item = new ProductItem(product, amount);
            ((Order)order).items.Add(item);
            Changed(order);
            return item;
        }

        /// <summary>
        /// The additional data and organization details are dropped; only the sum, processed flag
        /// and type reach the item, while the POS keeps the additional data with it.
        /// </summary>
        public IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, IPaymentItemAdditionalData additionalData, OrganizationDetailsInfo details, IPaymentType paymentType, IOrder order, ICredentials credentials) =>
            AddPayment(order, paymentType, sum, isProcessed);

        // INotificationService, IPluginIntegrationService, ILog

        public INotification<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public INotification<(IOrder order, Guid newOrderId, IUser user)> OrderStorned => orderStorned;
        public string GetDataStorageDirectoryPath() => dataDirectory;
        public void Info(string message) => output.WriteLine("INFO  " + message);
        public void Warn(string message) => output.WriteLine("WARN  " + message);
        public void Error(string message) => output.WriteLine("ERROR " + message);
        public void Error(string message, Exception exception) => output.WriteLine("ERROR " + message + " " + exception);

        // IViewManager

        public void ShowErrorPopup(string message) => output.WriteLine("Ошибка: " + message);

        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings)
        {
            output.WriteLine($"{title}: {hint} (phone НОМЕР | card ДОРОЖКА | пустая строка - отмена)");
            var words = (input.ReadLine() ?? "").Trim().Split(new[] { ' ' }, 2);
            if (words[0] == "phone" && settings.EnablePhone && words.Length == 2)
                return new PhoneInputDialogResult { PhoneNumber = words[1] };
            if (words[0] == "card" && settings.EnableCardSlider && words.Length == 2)
                return new CardInputDialogResult { FullCardTrack = words[1] };
            return null;
        }

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            output.WriteLine(title);
            for (var i = 0; i < items.Count; i++)
                output.WriteLine($"  {i + 1}. {items[i]}");
            return int.TryParse(input.ReadLine(), out var number) && number >= 1 && number <= items.Count ? number - 1 : -1;
        }
    }
}
