/*
 * Holds token, refresh_token and project_id strings, all null until assigned.
 */
namespace Resto.Front.Api.SolvaniaPugin
{
    public class InitResponse
    {
        public string token { get; set; }
        public string refresh_token { get; set; }
        public string project_id { get; set; }
    }
}
