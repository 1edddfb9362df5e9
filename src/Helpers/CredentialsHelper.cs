/*
 * Gets credentials for API operations, either through a given user or, when none is passed,
 * through the fixed PIN constant.
 */
using System;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.SolvaniaPugin.Helpers
{
    public static class CredentialsHelper
    {
        private const string Pin = "PIN_PLACEHOLDER";

        public static ICredentials GetCredentials(IUser user = null)
        {
            if (user != null)
            {
                return PluginContext.Operations.AuthenticateByUser(user, Guid.NewGuid());
            }

            return PluginContext.Operations.AuthenticateByPin(Pin);
        }
    }
}
