using System;

namespace Resto.Front.Api.SolvaniaPugin
{
    /// <summary>
    /// One stored record per order, keyed by orderId, holding the guest, the bonus amount and the
    /// sale and refund replies.
    /// </summary>
    public class SolvaniaData : IStorageItem
    {
        /// <summary> Guid счета </summary>
        public Guid orderId { get; set; }
        public ClientResponse client { get; set; }
        /// <summary> Статус ответа </summary>
        public TransactionResponse response { get; set; }
        public decimal bonus { get; internal set; }
        /// <summary> Статус ответа </summary>
        public TransactionResponse refund_response { get; set; }
        /// <summary>
        /// Nullable, so a record that was never marked keeps null, not false.
        /// </summary>
        public bool? processed { get; set; }
        public string identifier { get; set; }
        public string type { get; set; }
        /// <summary> Guid пользователя</summary>
        public Guid client_id { get; internal set; }
    }
}
