/*
 * Carries a Value string and a WaiterPin string, both null until set.
 */
namespace Resto.Front.Api.SolvaniaPugin
{
    public class CheckinRequest
    {
        public string Value { get; set; }
        public string WaiterPin { get; set; }
    }
}
