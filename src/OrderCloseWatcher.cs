/*
 * Watches order change notifications and raises OrderClosedHandle once an order it already tracks
 * moves into the Closed status. OnNext runs on the notification side and keeps the last seen
 * status of each order in a concurrent map. When it detects a transition into Closed, it puts the
 * order id on a blocking queue. A background task started in the constructor drains that queue and
 * raises the event, logging each handler failure separately. Dispose cancels the loop, waits
 * briefly for it, then ends the subscription and frees the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SolvaniaPugin.Logger;

namespace Resto.Front.Api.SolvaniaPugin
{
    public class OrderCloseWatcher : IObserver<EntityChangedEventArgs<IOrder>>, IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger("OrderCloseWatcher");
        private readonly CancellationTokenSource _cts;
        private readonly Task _handleProcess;
        /// <summary>
        /// Holds the last status seen for each order id and is used to detect the change into
        /// Closed.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OrderStatus> _orders = new ConcurrentDictionary<Guid, OrderStatus>();
        /// <summary>
        /// Carries ids of newly closed orders from the notification thread to the background loop.
        /// </summary>
        private readonly BlockingCollection<Guid> _queue = new BlockingCollection<Guid>();
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        /// <summary>
        /// Raised on the background task, once for each queued id, not on the notification thread.
        /// </summary>
        public event EventHandler<Guid> OrderClosedHandle;

        public OrderCloseWatcher()
        {
            _cts = new CancellationTokenSource();

            _subscriptions.Add(
                PluginContext.Notifications.OrderChanged.Subscribe(this));
            _subscriptions.Add(_cts);

            _handleProcess = Task.Run(async () => { await HandleProcessor(_cts.Token); }, _cts.Token);
        }

        private async Task HandleProcessor(CancellationToken token)
        {
            try
            {
                // Blocks until an id arrives; cancelling the token ends the loop with
                // OperationCanceledException.
                foreach (var orderId in _queue.GetConsumingEnumerable(token))
                {
                    // A handler that throws is logged, and the loop moves on to the next id.
                    try
                    {
                        OrderClosedHandle?.Invoke(this, orderId);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorOrder("Error on handle closed order", orderId, ex);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Warn("Canceled");
            }
            catch (Exception ex)
            {
                _logger.Error("Unhandled exception", ex);
            }
        }

        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            if (value.Entity == null)
            {
                return;
            }

            try
            {
                if (value.EventType == EntityEventType.Delete)
                {
                    if (_orders.TryRemove(value.Entity.Id, out var _))
                    {
                        _logger.InfoOrder("Order was removed", value.Entity);
                    }

                    return;
                }

                if (value.EventType == EntityEventType.New)
                {
                    // A new order is only recorded, so an order that is created already Closed
                    // never fires the event.
                    _orders.AddOrUpdate(value.Entity.Id, _ => value.Entity.Status, (id, status) => value.Entity.Status);
                    _logger.InfoOrder($"Order was added ({value.Entity.Status})", value.Entity);
                    return;
                }

                // Enqueues only a tracked order whose stored status differs, so repeated Closed
                // updates enqueue it once, and an order first seen in an update is only recorded.
                if (value.Entity.Status == OrderStatus.Closed &&
                    _orders.TryGetValue(value.Entity.Id, out var old) && old != value.Entity.Status)
                {
                    _queue.TryAdd(value.Entity.Id);
                }

                _orders.AddOrUpdate(value.Entity.Id, _ => value.Entity.Status, (id, status) => value.Entity.Status);
                _logger.InfoOrder($"Order was updated ({value.Entity.Status})", value.Entity);
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on handling", value.Entity, ex);
            }
        }

        public void OnError(Exception error)
        {
            _logger.Error("Error", error);
        }

        public void OnCompleted()
        {
        }

        public void Dispose()
        {
            try
            {
                _cts.Cancel();
                try
                {
                    // Waits at most five seconds for the loop; an AggregateException from the wait
                    // is ignored so cleanup goes on.
                    _handleProcess.Wait(TimeSpan.FromSeconds(5));
                }
                catch (AggregateException)
                {
                }

                // This also disposes the token source, which was added to the same collection.
                _subscriptions.Dispose();
                _queue.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error("Error", ex);
            }
        }
    }
}
