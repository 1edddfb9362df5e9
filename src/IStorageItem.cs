using System;

namespace Resto.Front.Api.SolvaniaPugin 
{
    /// <summary>
    /// Anything put in the store must expose the order Guid it is filed under.
    /// </summary>
    public interface IStorageItem
    {
        /// <summary> Guid счета </summary>
        Guid orderId { get; set; }
    }
}
