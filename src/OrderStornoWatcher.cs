/*
 * Relays order storno notifications. Each non-null order arriving on OrderStorned is logged with
 * the storno operation id and then raised through OrderStornedHandle. Disposing the watcher ends
 * the subscription.
 */
using System;
using System.Reactive.Disposables;
using Resto.Front.Api.SolvaniaPugin.Logger;

namespace Resto.Front.Api.SolvaniaPugin
{
    public class OrderStornoWatcher : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger("OrderStornoWatcher");
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        public event EventHandler<Guid> OrderStornedHandle;

        public OrderStornoWatcher()
        {
            _subscriptions.Add(PluginContext.Notifications.OrderStorned
                .Subscribe(OnOrderStorned));
        }

        private void OnOrderStorned((Data.Orders.IOrder order, Guid operationTypeStorned, Data.Security.IUser user) ctx)
        {
            // Exceptions from logging or from event handlers are caught and logged here, so they
            // do not propagate back into the notification stream.
            try
            {
                if (ctx.order == null)
                {
                    // A null order is only warned about, and no event is raised for it.
                    _logger.Warn("OrderStorned with null order");
                    return;
                }

                _logger.InfoOrder($"Order storned (id: {ctx.operationTypeStorned})", ctx.order);
                OrderStornedHandle?.Invoke(this, ctx.order.Id);
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on handle stornoed order", ctx.order?.Id ?? Guid.Empty, e);
            }
        }

        public void Dispose()
        {
            _subscriptions.Dispose();
        }
    }
}
