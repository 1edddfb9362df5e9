/*
 * Formats plugin log lines and writes them to PluginContext.Log at info, warn or error level.
 * Every line starts with "[class:caller]": the class label comes from the constructor, and the
 * compiler fills in the caller through CallerMemberName. Overloads that take an order append a
 * short tag built by the private Build helpers, which compress the order id with ToTrimString. The
 * tag uses "O" for regular orders and "KO" for kitchen orders. The shorter warn and error
 * overloads forward to the overloads that take an exception, and they pass their own caller value
 * along so each line names the real call site.
 */
using System;
using System.Runtime.CompilerServices;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SolvaniaPugin.Extensions;

namespace Resto.Front.Api.SolvaniaPugin.Logger
{
    /// <summary>
    /// Holds only the class label, and each watcher keeps one static instance of it.
    /// </summary>
    public class PluginLogger
    {
        /// <summary>
        /// This label is printed before the colon in every prefix and is stored as given, so a null
        /// label prints as empty.
        /// </summary>
        private readonly string _className;

        public PluginLogger(string className)
        {
            _className = className;
        }

        /// <summary>
        /// Callers normally leave out the caller argument so the compiler supplies the member name;
        /// for example, a call from OnNext logs "[OrderCloseWatcher:OnNext] text".
        /// </summary>
        public void Info(string message, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {message}");
        }

        /// <summary>
        /// Appends the trimmed id in parentheses, as in "Saved (O-1a2b..9f0e)"; an empty message
        /// leaves only the tag.
        /// </summary>
        public void InfoOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        /// <summary>
        /// A null id logs the message alone, with no tag.
        /// </summary>
        public void InfoOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        /// <summary>
        /// A null order logs the message alone; otherwise the tag also carries the order number.
        /// </summary>
        public void InfoOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }

        /// <summary>
        /// Passes no order, so nothing follows the prefix, and the line records only which member
        /// ran.
        /// </summary>
        public void InfoCallerOnly([CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("")}");
        }

        public void InfoOrderCallerOnly(IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", order)}");
        }

        public void InfoOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId("", orderId)}");
        }

        /// <summary>
        /// Works like InfoOrder but tags kitchen orders with "KO".
        /// </summary>
        public void InfoKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
        }

        public void InfoKOrderCallerOnly(IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder("", order)}");
        }

        public void InfoKOrderId(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
        }

        public void InfoKOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId("", orderId)}");
        }

        /// <summary>
        /// The exception is turned into text with ToString after ". Ex: ", so its stack trace ends
        /// up in the same warn line, and Log.Warn receives a single string.
        /// </summary>
        public void Warn(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {message}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        /// <summary>
        /// Forwards with a null exception. The caller is passed on explicitly, because leaving it
        /// out would make the compiler record "WarnOrder" instead of the real caller.
        /// </summary>
        public void WarnOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, order, null, caller);
        }

        public void WarnOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, null, caller);
        }

        public void WarnOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, null, caller);
        }

        public void WarnKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, order, null, caller);
        }

        public void WarnKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// This is the full warn form: the order tag comes first, then the exception text when one
        /// is given.
        /// </summary>
        public void WarnOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn(
                $"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        public void WarnOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn(
                $"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        public void WarnOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn(
                $"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        public void WarnKOrder(string message, IKitchenOrder order, Exception ex,
            [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn(
                $"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        public void WarnKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn(
                $"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        /// <summary>
        /// Unlike Warn, this hands the exception to Log.Error as a separate argument instead of
        /// merging it into the text.
        /// </summary>
        public void Error(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {message}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {message}", ex);
            }
        }


        /// <summary>
        /// Passing null as the exception leads to the branch of the full overload that logs without
        /// one.
        /// </summary>
        public void ErrorOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, order, null, caller);
        }

        public void ErrorKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, order, null, caller);
        }

        public void ErrorOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, null, caller);
        }

        public void ErrorOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, null, caller);
        }

        public void ErrorKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// Both branches build the same text; they differ only in whether the exception is handed
        /// to Log.Error.
        /// </summary>
        public void ErrorOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}", ex);
            }
        }

        public void ErrorOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
            }
        }

        public void ErrorKOrder(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}", ex);
            }
        }

        public void ErrorKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}",
                    ex);
            }
        }

        public void ErrorOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
            }
        }

        /// <summary>
        /// A null order returns the message unchanged, and an empty message returns just the tag.
        /// Otherwise the result is "message (tag)"; for example, "Paid" with order number 12 gives
        /// "Paid (O #12-ab12..ef90)".
        /// </summary>
        private string BuildMessageWithOrder(string message, IOrder order = null)
        {
            if (order == null)
            {
                return message;
            }

            var orderMessage = BuildOrderMessage(order);
            if (string.IsNullOrEmpty(message))
            {
                return orderMessage;
            }

            if (string.IsNullOrEmpty(orderMessage))
            {
                return message;
            }

            return message + $" ({orderMessage})";
        }

        /// <summary>
        /// A Guid cannot be null, so the tag is always added; only the message is dropped when it
        /// is empty.
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid orderId)
        {
            var orderMessage = BuildOrderIdMessage(orderId);
            if (string.IsNullOrEmpty(message))
            {
                return orderMessage;
            }

            return message + $" ({orderMessage})";
        }

        /// <summary>
        /// With no value, the message is returned untouched, even if it is empty.
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid? orderId)
        {
            if (!orderId.HasValue)
            {
                return message;
            }

            return BuildMessageWithOrderId(message, orderId.Value);
        }

        /// <summary>
        /// Follows the same rules as BuildMessageWithOrder, but uses the kitchen-order tag.
        /// </summary>
        private string BuildMessageWithKitchenOrder(string message, IKitchenOrder order = null)
        {
            if (order == null)
            {
                return message;
            }

            var orderMessage = BuildKitchenOrderMessage(order);
            if (string.IsNullOrEmpty(message))
            {
                return orderMessage;
            }

            if (string.IsNullOrEmpty(orderMessage))
            {
                return message;
            }

            return message + $" ({orderMessage})";
        }

        private string BuildMessageWithKitchenOrderId(string message, Guid orderId)
        {
            var orderMessage = BuildKitchenOrderIdMessage(orderId);
            if (string.IsNullOrEmpty(message))
            {
                return orderMessage;
            }

            return message + $" ({orderMessage})";
        }

        /// <summary>
        /// Gives "O #" followed by the order number, a dash, and the id trimmed to its first and
        /// last four characters.
        /// </summary>
        private string BuildOrderMessage(IOrder order = null)
        {
            if (order == null)
            {
                return "";
            }

            return $"O #{order.Number}-{order.Id.ToTrimString()}";
        }

        /// <summary>
        /// A tag built from the id alone has no number, only "O-" followed by the trimmed id.
        /// </summary>
        private string BuildOrderIdMessage(Guid orderId)
        {
            return $"O-{orderId.ToTrimString()}";
        }

        /// <summary>
        /// The kitchen-order helpers match the order helpers but put "KO" in place of "O".
        /// </summary>
        private string BuildKitchenOrderMessage(IKitchenOrder order = null)
        {
            if (order == null)
            {
                return "";
            }

            return $"KO #{order.Number}-{order.Id.ToTrimString()}";
        }

        private string BuildKitchenOrderIdMessage(Guid orderId)
        {
            return $"KO-{orderId.ToTrimString()}";
        }
    }
}
