/*
 * Shortens a GUID's text to its first and last few characters joined by "..", which keeps log
 * lines compact.
 */
using System;

namespace Resto.Front.Api.SolvaniaPugin.Extensions
{
    public static class GuidExtensions
    {
        public static string ToTrimString(this Guid orderId, int showCharsCount = 4)
        {
            var orderIdStr = orderId.ToString();
            // The default GUID text is 36 characters, so only counts from 1 to 17 trim it; for
            // example, 4 gives "1a2b..9f0e".
            if (showCharsCount >= orderIdStr.Length / 2 || showCharsCount <= 0)
            {
                return orderIdStr;
            }

            return orderIdStr.Substring(0, showCharsCount) + ".." + orderIdStr.Substring(orderIdStr.Length - showCharsCount, showCharsCount);
        }
    }
}
