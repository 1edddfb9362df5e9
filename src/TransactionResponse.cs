/*
 * Holds a single message string, null until assigned.
 */
namespace Resto.Front.Api.SolvaniaPugin
{
    public class TransactionResponse
    {
        public string message { get; set; }
    }
}
