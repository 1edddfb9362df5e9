using System;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;

namespace Resto.Front.Api.SolvaniaPugin
{
    /// <summary>Процессинг оплаты бонусами внешней системы лояльности</summary>
    public class SolvaniaPaymentProcessor: IPaymentProcessor
    {
        /// <summary>
        /// Ключ платежной системы. По этому ключу ищутся/сохраняются связанные с платежом данные.
        /// </summary>
        public string PaymentSystemKey => "Solvania";
        /// <summary>
        /// Имя платежной системы
        /// </summary>
        public string PaymentSystemName => "Solvania";
        /// <summary>
        /// Можно ли провести оплату на указанную сумму не открывая окна платежного провайдера. 
        /// Для ручного режима работы.
        /// Для случаев, когда операции со счетом осуществляются автономно, без запросов к онлайн-сервисам.
        /// Если не важно, то возвращать true, а всё решать по факту вызова 
        /// <see cref="IPaymentProcessor.PaySilently"/>.
        /// </summary>
        /// <param name="sum">Сумма платежа.</param>
        /// <param name="orderId">ID заказа.</param>
        /// <param name="paymentTypeId">ID типа оплаты.</param>
        /// <param name="context">Контекст платежа.</param>
        /// <returns>Можно ли обработать платеж тихо</returns>
        
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Always true, so the decision is deferred to PaySilently, which performs the same
            // write-off as Pay.
            return true;
        }

        /// <summary>   Проводит обработку платежа. Вызывается после ввода пин-кода в диалоге
        ///             способа оплаты. Метод вызывается в обертке,
        ///             поэтому здесь нельзя вызывать модальные диалоги!!!
        /// </summary>
        /// <param name="orderId">              счет, для оплаты которого вызывается обработка платежа. </param>
        /// <param name="paymentTypeId">        тип оплаты. </param>
        /// <param name="cashier">              текущий пользователь. </param>
        /// <param name="printer">              принтер кассового чека. </param>
        /// <param name="viewManager">          менеджер отображения. </param>
        /// <param name="context">              контекст вызовов этого метода. </param>
        
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Every failure leaves this method as a payment action exception. Cancellation and
            // known failures are rethrown unchanged, and anything else is wrapped with its
            // message.
            try
            {
                // Получаем пользователя, данные которого привязаны к данному счёту
                var data = SolvaniaPugin.Storage.GetData(orderId);
                string errorMessage = null;

                // The first payment attempt for an order asks the cashier to identify the guest.
                // Later attempts reuse the stored identifier and type but fetch the client again,
                // so balances are current.
                if (data == null)
                {
                    var response = SolvaniaPugin.FindClient(viewManager, out var identifier, out var type);

                    if (response == null)
                    {
                        // A null result from the search is treated as the cashier backing out, not
                        // as an error.
                        throw new PaymentActionCancelledException();
                    }
                    
                    SolvaniaPugin.Storage.AddData(new SolvaniaData
                    {
                        orderId =  orderId,
                        client = response,
                        identifier = identifier,
                        type = type
                    });
                    
                    // Re-read from storage so the later steps work on the stored instance, the
                    // same one Pay and OnPaymentAdded will read.
                    data = SolvaniaPugin.Storage.GetData(orderId);
                }
                else
                {
                    // The fresh lookup replaces the old client. If it returns null, the check
                    // below rejects the payment with the service's error message.
                    data.client =  PaymentApi.FindClient(data.identifier, data.type, out errorMessage);
                }
                
                if (data.client == null)
                {
                    throw new PaymentActionFailedException(errorMessage ?? "Клиент не найден");
                }
                
                // Only an empty list is rejected here. A null list makes this comparison false and
                // passes on.
                if (data.client?.client_cards?.Count == 0)
                {
                    throw new PaymentActionFailedException("У клиента нет карт");
                }
                
                // A card whose max_write_bonus is 0 cannot pay at all, so it is rejected before
                // any sum is worked out.
                if (data.client?.client_cards?.FirstOrDefault()?.max_write_bonus == 0)
                {
                    throw new PaymentActionFailedException("Недостаточно бонусов для списания");
                }

                // Stores the spendable amount for this order. OnPaymentAdded later sets the
                // payment item to this value.
                data.bonus = Helper.GetMaxBonusSum(PluginContext.Operations.GetOrderById(orderId).ResultSum, data.client.client_cards.FirstOrDefault());
            }
            catch (PaymentActionCancelledException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Unexpected errors are turned into a failure carrying only the message; the full
                // trace has already been logged.
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Окончательно обработать платеж (например закрыть сессию аутентификации в рамках открытия чашки)
        /// Метод вызывается в обертке, поэтому модальные диалоги здесь использовать нельзя!
        /// </summary>
        /// <param name="sum">Сумма платежа</param>
        /// <param name="orderId">счет, для оплаты которого вызывается обработка платежа</param>
        /// <param name="paymentTypeId">тип оплаты</param>
        /// <param name="transactionId">Идентификатор транзакции (возвращается модулем) необходим для последующей отмены проведенного платежа</param>
        /// <param name="pointOfSale">Точка продаж</param>
        /// <param name="cashier">текущий пользователь</param>
        /// <param name="printer">Принтер чеков</param>
        /// <param name="viewManager">менеджер отображения</param>
        /// <param name="context">Контекст</param>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Emergency cancel is handled as an ordinary refund of the same sum.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Окончательно обработать платеж без сообщений UI (например закрыть сессию аутентификации в рамках открытия чашки)
        /// </summary>
        /// <param name="sum">Сумма платежа</param>
        /// <param name="orderId">счет, для оплаты которого вызывается обработка платежа. </param>
        /// <param name="paymentTypeId">тип оплаты. </param>
        /// <param name="transactionId">Идентификатор транзакции (возвращается модулем) необходим для последующей отмены проведенного платежа</param>
        /// <param name="pointOfSale">Точка продаж</param>
        /// <param name="cashier">текущий пользователь. </param>
        /// <param name="printer">Принтер чеков</param>
        /// <param name="context">Контекст</param>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            // No view manager is passed, so the refund runs without UI.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Обработка платежа после добавления. Метод вызывается в обертке,
        /// поэтому здесь нельзя вызывать модальные диалоги!!!
        /// </summary>
        /// <param name="order">счет, для оплаты которого вызывается обработка платежа.</param>
        /// <param name="paymentItem">элемент оплаты</param>
        /// <param name="cashier">текущий пользователь</param>
        /// <param name="operationService">Операционный сервис</param>
        /// <param name="printer">Принтер чеков</param>
        /// <param name="viewManager">менеджер отображения</param>
        /// <param name="context">контекст вызовов</param>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Exceptions are logged only. A failure here leaves the payment item at the sum the
            // cashier entered.
            try
            {
                var data = SolvaniaPugin.Storage.GetData(order.Id);
                
                // This is the amount stored by CollectData, not the amount typed into the payment
                // item.
                var maxBonus = data.bonus;

                PluginContext.Log.Info("Max bonus: " + maxBonus.ToString());

                // Rounded down to whole units, so the item never exceeds the maximum: 152.5
                // becomes 152 and 153.5 becomes 153.
                var newSum = Math.Floor(maxBonus);
                
                PluginContext.Log.Info("New sum: " + newSum.ToString());
                

                // With nothing to spend, the payment item is removed instead of being set to zero.
                if (newSum == 0)
                {
                    operationService.DeletePaymentItem(paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin("PIN_PLACEHOLDER"));
                }
                else
                {
                    // The item is forced to the rounded maximum, with the same value given for
                    // both sums it takes. This overrides whatever the cashier typed.
                    operationService.ChangePaymentItemSum(newSum, 0, newSum, paymentItem, PluginContext.Operations.GetOrderById(order.Id),
                        operationService.AuthenticateByPin("PIN_PLACEHOLDER"));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Обработка платежа после удаления. Метод вызывается в обертке,
        /// поэтому здесь нельзя вызывать модальные диалоги!!!
        /// </summary>
        /// <param name="order">счет, для оплаты которого вызывается обработка платежа.</param>
        /// <param name="paymentItem">элемент оплаты</param>
        /// <param name="cashier">текущий пользователь</param>
        /// <param name="operationService">Операционный сервис</param>
        /// <param name="printer">Принтер чеков</param>
        /// <param name="viewManager">менеджер отображения</param>
        /// <param name="context">контекст вызовов</param>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }
        /// <summary>
        /// Обработка платежа после редактирования элемента оплаты, включающего фискализацию и сохранение служебных кодов. Метод вызывается в обертке,
        /// поэтому здесь нельзя вызывать модальные диалоги!!!
        /// </summary>
        /// <param name="order">счет, для оплаты которого вызывается обработка платежа.</param>
        /// <param name="paymentItem">элемент оплаты</param>
        /// <param name="cashier">текущий пользователь</param>
        /// <param name="operationService">Операционный сервис</param>
        /// <param name="printer">Принтер чеков</param>
        /// <param name="viewManager">менеджер отображения</param>
        /// <param name="context">контекст вызовов</param>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            // Returning false means no extra handling is done when a payment item is edited.
            return false;
        }

        /// <summary>
        /// Проводит обработку платежа. Вызывается после ввода пин-кода в диалоге
        /// способа оплаты. Метод вызывается в обертке,
        /// поэтому здесь нельзя вызывать модальные диалоги!!!
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="order">счет, для оплаты которого вызывается обработка платежа. </param>
        /// <param name="paymentItem">элемент оплаты</param>
        /// <param name="transactionId">Идентификатор транзакции, который можно  использовать при откате</param>
        /// <param name="pointOfSale">Точка продаж</param>
        /// <param name="cashier">текущий пользователь. </param>
        /// <param name="operationService">Операционный сервис</param>
        /// <param name="printer">Принтер чеков</param>
        /// <param name="viewManager">менеджер отображения. </param>
        /// <param name="context">контекст вызовов этого метода. </param>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // This relies on CollectData having run for this order. Without stored data the
                // payment fails with a generic message.
                var data = SolvaniaPugin.Storage.GetData(order.Id);

                if (data == null)
                {
                    throw new PaymentActionFailedException("Error");
                }
                

                // Writes off sum against the first card, sending the full order total and its
                // lines with it. A null card id is passed through as is.
                var transactionResponse = PaymentApi.Transaction(data.client.client_cards.FirstOrDefault()?.id, $"Оплата заказа {order.Number}",
                    sum, order.ResultSum, type: "write-off-bonuses", details: new OrderDetails()
                    {
                        items = Helper.GetLines(order)
                    }, out var error);

                // A transport or API error string stops the payment before the stored state
                // changes.
                if (!string.IsNullOrEmpty(error))
                {
                    throw new PaymentActionFailedException(error);
                }

                // A non-empty message in the response is also treated as a refusal.
                if (!string.IsNullOrEmpty(transactionResponse.message))
                {
                    throw new PaymentActionFailedException(transactionResponse.message);
                }

                // The stored state is updated only after a successful write-off. bonus then holds
                // the amount actually spent.
                data.response = transactionResponse;
                data.processed = true;
                data.bonus = sum;

            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Проводит обработку платежа без сообщений UI.
        /// Вызывается после ввода пин-кода в диалоге
        /// способа оплаты. Методы любых плагинов вызываются в обертке,
        /// поэтому здесь нельзя выполнять сложную логику
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="order">счет, для оплаты которого вызывается обработка платежа. </param>
        /// <param name="paymentItem">элемент оплаты</param>
        /// <param name="transactionId">Идентификатор транзакции, который можно  использовать при откате</param>
        /// <param name="pointOfSale">Точка продаж</param>
        /// <param name="cashier">текущий пользователь. </param>
        /// <param name="printer">Принтер чеков</param>
        /// <param name="context">контекст вызовов этого метода. </param>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            try
            {
                var data = SolvaniaPugin.Storage.GetData(order.Id);

                if (data == null)
                {
                    throw new PaymentActionFailedException("Error");
                }
                

                // Same steps as Pay. This variant is reached through CanPaySilently and runs
                // without UI.
                var transactionResponse = PaymentApi.Transaction(data.client.client_cards.FirstOrDefault()?.id, $"Оплата заказа {order.Number}",
                    sum, order.ResultSum, type: "write-off-bonuses", details: new OrderDetails()
                    {
                        items = Helper.GetLines(order)
                    }, out var error);

                if (!string.IsNullOrEmpty(error))
                {
                    throw new PaymentActionFailedException(error);
                }

                if (!string.IsNullOrEmpty(transactionResponse.message))
                {
                    throw new PaymentActionFailedException(transactionResponse.message);
                }

                data.response = transactionResponse;
                data.processed = true;
                data.bonus = sum;

            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }


        /// <summary>
        /// Проводит обработку возврата платежа. 
        /// Вызывается после подтверждения возврата в диалоге
        /// способа оплаты. Методы любых плагинов вызываются в обертке,
        /// поэтому здесь нельзя вызывать модальные диалоги!!!
        /// </summary>
        /// <param name="sum">возвращаемая сумма</param>
        /// <param name="orderId">счет, для оплаты которого вызывается обработка платежа</param>
        /// <param name="paymentTypeId">тип оплаты</param>
        /// <param name="transactionId">Идентификатор транзакции указывающий какой платеж вернуть</param>
        /// <param name="pointOfSale">Точка продаж</param>
        /// <param name="cashier">текущий пользователь</param>
        /// <param name="printer">Принтер чеков</param>
        /// <param name="viewManager">менеджер отображения</param>
        /// <param name="context">контекст вызовов этого метода</param>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // orderId.Value throws when no order id is given. That error falls into the
                // general catch and is reported as a payment failure.
                var order = PluginContext.Operations.GetOrderById(orderId.Value);
                var data = SolvaniaPugin.Storage.GetData(order.Id);

                if (data == null)
                {
                    throw new PaymentActionFailedException("Error");
                }
                

                

                // A refund is sent as negative amounts with the replenish type, using the same
                // card and order lines as the write-off.
                var transactionResponse = PaymentApi.Transaction(data.client.client_cards.FirstOrDefault()?.id, $"Возврат заказа {order.Number}",
                    -sum, -order.ResultSum, type: "replenish-bonuses", details: new OrderDetails()
                    {
                        items = Helper.GetLines(order)
                    }, out var error);

                if (!string.IsNullOrEmpty(error))
                {
                    throw new PaymentActionFailedException(error);
                }

                if (!string.IsNullOrEmpty(transactionResponse.message))
                {
                    throw new PaymentActionFailedException(transactionResponse.message);
                }

                // The refund response is kept apart from the payment response, so both stay
                // available.
                data.refund_response = transactionResponse;
                // bonus is overwritten with the refunded sum.
                data.bonus = sum;

            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Проводит обработку возврата платежа без сообщений UI. 
        /// Вызывается после подтверждения возврата в диалоге
        /// способа оплаты. Методы любых плагинов вызываются в обертке,
        /// поэтому здесь нельзя выполнять сложную логику
        /// </summary>
        /// <param name="sum">возвращаемая сумма. </param>
        /// <param name="orderId">счет, для оплаты которого вызывается обработка платежа.</param>
        /// <param name="paymentTypeId">тип оплаты. </param>
        /// <param name="transactionId">Идентификатор транзакции указывающий какой платеж вернуть</param>
        /// <param name="pointOfSale">Точка продаж</param>
        /// <param name="cashier">текущий пользователь. </param>
        /// <param name="printer">Принтер чеков</param>
        /// <param name="context">контекст вызовов этого метода. </param>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            // The silent variant runs the same refund with no view manager.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }


        /// <summary>
        /// Проводит обработку возврата платежа без привязки к существующему счету.
        /// Вызывается при возврате внесенной ранее предоплаты
        /// </summary>
        /// <param name="sum">возвращаемая сумма</param>
        /// <param name="orderId">ID заказа</param>
        /// <param name="paymentTypeId">тип оплаты</param>
        /// <param name="pointOfSale">Точка продаж</param>
        /// <param name="cashier">текущий пользователь</param>
        /// <param name="printer">Принтер чеков</param>
        /// <param name="viewManager">менеджер отображения</param>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }
    }
}
