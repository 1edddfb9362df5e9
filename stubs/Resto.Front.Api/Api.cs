// Stand-in of the POS host's plug-in API (Resto.Front.Api): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static ILog Log { get; internal set; }
        public static IPluginIntegrationService Integration { get; internal set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface INotification<T> : IObservable<T>
    {
        IDisposable Subscribe(Action<T> onNext);
    }

    public interface INotificationService
    {
        INotification<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        INotification<(IOrder order, Guid newOrderId, IUser user)> OrderStorned { get; }
    }

    public interface IPluginIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface IPaymentDataContext
    {
    }

    public interface IReceiptPrinter
    {
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentSystem);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
        void AddErrorMessage(string message, string sender, TimeSpan? timeout);
        IRestaurant GetHostRestaurant();
        ITerminal GetHostTerminal();
        IReadOnlyList<IProduct> GetActiveProducts();
        IOrder GetOrderById(Guid orderId);
        ICredentials AuthenticateByPin(string pin);
        ICredentials AuthenticateByUser(IUser user, Guid sessionId);
        IClient TryGetClientByPhone(string phone, ICredentials credentials);
        bool AddClientToOrder(IOrder order, IClient client, ICredentials credentials);
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        // Extension methods in the real API; the call sites read the same.
        IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime? dateCreated, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest, IProductSize size, ICredentials credentials);
        IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, IPaymentItemAdditionalData additionalData, OrganizationDetailsInfo details, IPaymentType paymentType, IOrder order, ICredentials credentials);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }

    public class PaymentActionCancelledException : Exception
    {
    }
}

namespace Resto.Front.Api.UI
{
    using Resto.Front.Api.Data.View;

    public interface IViewManager
    {
        void ShowErrorPopup(string message);
        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
        /// <summary>Index of the chosen item, or -1 when the cashier cancels.</summary>
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnablePhone { get; set; }
        public bool EnableCardSlider { get; set; }
    }
}

namespace Resto.Front.Api.Extensions
{
    using System.Linq;

    public static class ViewManagerExtensions
    {
        public static T ShowChooserPopup<T>(this IViewManager viewManager, string title, IList<T> items, Func<T, string> naming)
        {
            var index = viewManager.ShowChooserPopup(title, items.Select(naming).ToList());
            return index < 0 ? default(T) : items[index];
        }
    }
}
