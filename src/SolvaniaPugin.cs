using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.SolvaniaPugin.Helpers;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.SolvaniaPugin
{
    /// <summary>
    /// The plug-in the host creates: registers the "Solvania" payment type and the order-screen
    /// button, and reports closed and reversed orders that have a guest attached.
    /// </summary>
    public sealed class SolvaniaPugin : IFrontPlugin
    {
        public const string PluginName = "Solvania";

        /// <summary> Записи по заказам, переживают перезапуск </summary>
        public static ListStorage<SolvaniaData> Storage { get; private set; }

        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public SolvaniaPugin()
        {
            Storage = new ListStorage<SolvaniaData>("SolvaniaData.json");

            _subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(new SolvaniaPaymentProcessor()));

            var closeWatcher = new OrderCloseWatcher();
            closeWatcher.OrderClosedHandle += (sender, orderId) => SendStatus(orderId, "closed");
            _subscriptions.Add(closeWatcher);

            var stornoWatcher = new OrderStornoWatcher();
            stornoWatcher.OrderStornedHandle += (sender, orderId) => SendStatus(orderId, "storned");
            _subscriptions.Add(stornoWatcher);

            _subscriptions.Add(PluginContext.Operations.AddButtonToOrderEditScreen(PluginName,
                x => ShowUserWindow(x.order, x.os, x.vm)));

            // The menu goes to the service once, off the host's thread.
            Task.Run(() =>
            {
                PaymentApi.CardArticle(null, out var error);
                if (!string.IsNullOrEmpty(error))
                {
                    PluginContext.Log.Error("CardArticle: " + error);
                }
            });
        }

        /// <summary>
        /// Asks the cashier for the guest's phone or card and looks the guest up. Null when the
        /// dialog is cancelled or the service answers with an error, which is shown.
        /// </summary>
        public static ClientResponse FindClient(IViewManager viewManager, out string identifier, out string type)
        {
            identifier = null;
            type = null;
            var input = viewManager.ShowExtendedInputDialog(PluginName, "Введите телефон или проведите картой гостя",
                new ExtendedInputDialogSettings { EnablePhone = true, EnableCardSlider = true });

            if (input is PhoneInputDialogResult phone)
            {
                type = "phone";
                identifier = phone.PhoneNumber;
            }
            else if (input is CardInputDialogResult card)
            {
                type = "card";
                identifier = card.FullCardTrack;
            }
            else
            {
                return null;
            }

            var client = PaymentApi.FindClient(identifier, type, out var error);
            if (!string.IsNullOrEmpty(error))
            {
                viewManager.ShowErrorPopup(error);
                return null;
            }

            return client;
        }

        /// <summary>
        /// Attaches the guest to the order and shows the guest window. Списать adds the plug-in's
        /// own payment item for the most the guest may spend; the other choices leave the guest
        /// attached, so the order is reported when it closes.
        /// </summary>
        private static void ShowUserWindow(IOrder order, IOperationService os, IViewManager vm)
        {
            try
            {
                var client = FindClient(vm, out var identifier, out var type);
                if (client == null)
                {
                    return;
                }

                Helper.AddOrReplaceStorageData(client, identifier, type, order.Id, os);

                var window = new UserWindow(order, client, vm, os);
                window.ShowDialog();
                if (!window.Withdraw)
                {
                    return;
                }

                var data = Storage.GetData(order.Id);
                data.bonus = Helper.GetMaxBonusSum(PluginContext.Operations.GetOrderById(order.Id).ResultSum, client.client_cards.FirstOrDefault());
                os.AddExternalPaymentItem(data.bonus, false, null, null, os.GetActivePaymentTypes(PluginName).First(),
                    PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Reports a closed or reversed order to the service; an order with no record is not
        /// reported, and an error is only logged.
        /// </summary>
        private static void SendStatus(Guid orderId, string status)
        {
            var data = Storage.GetData(orderId);
            if (data == null)
            {
                return;
            }

            var order = PluginContext.Operations.GetOrderById(orderId);
            PaymentApi.SendStatus(new
            {
                request_id = Guid.NewGuid(),
                order_id = orderId,
                status,
                client_card_id = data.client?.client_cards?.FirstOrDefault()?.id,
                result_sum = order.ResultSum,
                bonus = data.bonus,
                order_details = new OrderDetails
                {
                    items = Helper.GetLines(order)
                }
            }, out var error);

            if (!string.IsNullOrEmpty(error))
            {
                PluginContext.Log.Error($"SendStatus {status}: {error}");
            }
        }

        public void Dispose()
        {
            _subscriptions.Dispose();
        }
    }
}
