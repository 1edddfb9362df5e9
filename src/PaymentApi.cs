/*
 * HTTP client for the loyalty service: it gets and caches an access token, sends JSON requests,
 * and parses the replies. The Token property checks the cached JWT in application settings and
 * renews it through the refresh or integration endpoint when needed. Those calls are
 * unauthenticated, so they do not re-enter Token. POST and GET build the URL from the server
 * setting, add the bearer token, retry transport failures up to error_count extra times, and
 * report failures through an out error string instead of throwing. FindClient, Transaction,
 * CardArticle and SendStatus put project_id from settings into their paths or bodies, so a token
 * must have been obtained first.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;

namespace Resto.Front.Api.SolvaniaPugin
{
    public static class PaymentApi
    {
        /// <summary>
        /// Returns the cached JWT unless it, or project_id, is missing, or it has expired. In that
        /// case it refreshes when a refresh token is stored and otherwise runs the full integration
        /// login. It can return null when that login fails, which leaves the Authorization header
        /// as just "Bearer ".
        /// </summary>
        public static string Token
        {
            get
            {
                if (string.IsNullOrEmpty(Properties.Settings.Default.jwt_token) ||
                    string.IsNullOrEmpty(Properties.Settings.Default.project_id) || IsValid(Properties.Settings.Default.jwt_token) == false)
                {
                    if (!string.IsNullOrEmpty(Properties.Settings.Default.refresh_token))
                    {
                        return RefreshToken();
                    }

                    return InitToken();
                }

                return Properties.Settings.Default.jwt_token;
            }
        }

        /// <summary>
        /// Each lookup sends a fresh Guid as id, along with the host restaurant's department and
        /// the terminal id. The identifier is URL-escaped because it may hold characters such as
        /// '+' in phone numbers.
        /// </summary>
        public static ClientResponse FindClient(string identifier, string type, out string error)
        {
            var terminal = PluginContext.Operations.GetHostTerminal();
            var restaurant = PluginContext.Operations.GetHostRestaurant();

            string ret = GET($"/client/info/" +
                             $"{Properties.Settings.Default.project_id}?type=" +
                             $"{type}&value=" +
                             $"{Uri.EscapeDataString(identifier)}&id=" +
                             $"{Guid.NewGuid()}" +
                             $"&restaurant_id=" +
                             $"{restaurant.DepartmentId}" +
                             $"&terminal_id=" +
                             $"{terminal.Id}", out error);
            // A non-empty error means GET already logged the failure; null tells the caller no
            // client data is available.
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<ClientResponse>(ret);
        }

        /// <summary>
        /// When tries is null, the error_count setting is used, so error_count 2 allows up to 3
        /// attempts. The method parameter lets the same code send other verbs through UploadString.
        /// When auth is false, no bearer header is added and the request and reply bodies are not
        /// logged.
        /// </summary>
        private static string POST(object request, string path, out string error, string method="POST", bool auth = true, int? tries = null)
        {
            if (tries == null)
            {
                tries = Properties.Settings.Default.error_count;
            }

            try
            {
                var json = JsonConvert.SerializeObject(request, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.Indented
                });

                var url = Properties.Settings.Default.server.TrimEnd('/') + '/' + path.TrimStart('/');
                var client = new WebClient();
                client.Headers.Add("Content-Type", "application/json");
                client.Encoding = Encoding.UTF8;
                if (auth)
                {
                    client.Headers.Add("Authorization: Bearer " + Token);
                }

                PluginContext.Log.Info(url);
                if (auth)
                    PluginContext.Log.Info(json);

                string answer = client.UploadString(url, method, json);
                if (auth)
                    PluginContext.Log.Info(answer);
                error = null;

                return answer;
            }
            catch (WebException ex)
            {
                // When the server answered with a body, that body is returned as the error text
                // with no retry, because the request reached the server.
                var stream = ex.Response?.GetResponseStream();
                if (stream != null)
                {
                    var er = new StreamReader(stream).ReadToEnd();
                    ex.Response.Close();
                    PluginContext.Log.Info(er);
                    error = er;

                    return null;
                }
                else
                {
                    PluginContext.Log.Info(ex.ToString());
                    // Without a server response (a connection or timeout failure), the request is
                    // repeated recursively with one try fewer. Once tries run out, the user sees
                    // an on-screen error message.
                    if (tries > 0)
                        return POST(request, path, out error, method, auth, tries - 1);
                    error = ex.Message;
                    PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + ex.Message, SolvaniaPugin.PluginName, null);

                    PluginContext.Log.Error(ex.ToString());
                    return null;
                }
            }
            catch (Exception e)
            {
                // Other exceptions, including serialization or token failures, are retried the
                // same way but show no user message.
                PluginContext.Log.Error(e.ToString());
                if (tries > 0)
                    return POST(request, path, out error, method, auth, tries - 1);
                error = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Mirrors POST's retry and error handling, but always sends the bearer token and logs
        /// every reply.
        /// </summary>
        private static string GET(string path, out string error, int? tries = null)
        {
            if (tries == null)
            {
                tries = Properties.Settings.Default.error_count;
            }
            try
            {
                var url = Properties.Settings.Default.server.TrimEnd('/') + '/' + path.TrimStart('/');
                var client = new WebClient();
                client.Headers.Add("Content-Type", "application/json");
                client.Encoding = Encoding.UTF8;
                client.Headers.Add("Authorization: Bearer " + Token);
                PluginContext.Log.Info(url);
                string answer = client.DownloadString(url);
                PluginContext.Log.Info(answer);
                error = null;

                return answer;
            }
            catch (WebException ex)
            {
                var stream = ex.Response?.GetResponseStream();
                if (stream != null)
                {
                    var er = new StreamReader(stream).ReadToEnd();
                    ex.Response.Close();
                    PluginContext.Log.Info(er);
                    error = er;

                    return null;
                }
                else
                {
                    PluginContext.Log.Info(ex.ToString());
                    if (tries > 0)
                        return GET(path, out error, tries - 1);
                    error = ex.Message;
                    PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + ex.Message, SolvaniaPugin.PluginName, null);

                    PluginContext.Log.Error(ex.ToString());
                    return null;
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                if (tries > 0)
                    return GET(path, out error, tries - 1);
                error = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Success stores the new JWT and refresh token but keeps the existing project_id. An error
        /// or an empty token falls back to the full integration login.
        /// </summary>
        static string RefreshToken()
        {
            var ret = POST(new
            {
                refresh_token = Properties.Settings.Default.refresh_token
            }, "/auth/token/refresh", out var error, auth: false);

            if (string.IsNullOrEmpty(error))
            {
                var initResponse = JsonConvert.DeserializeObject<InitResponse>(ret);
                if (!string.IsNullOrEmpty(initResponse?.token))
                {
                    Properties.Settings.Default.jwt_token = initResponse.token;
                    Properties.Settings.Default.refresh_token = initResponse.refresh_token;
                    Properties.Settings.Default.Save();

                    return initResponse.token;
                }
                else
                {
                    return InitToken();
                }
            }
            else
            {
                return InitToken();
            }
        }

        /// <summary>
        /// Exchanges the configured integration token for a JWT, a refresh token and the project
        /// id, and saves all three to settings. On error it returns null and leaves the settings
        /// unchanged.
        /// </summary>
        static string InitToken()
        {
            var ret = POST(new
            {
                request_id = Guid.NewGuid(),
                token = Properties.Settings.Default.token
            }, "/auth/integration",out var error, auth: false);

            if (string.IsNullOrEmpty(error))
            {
                var initResponse = JsonConvert.DeserializeObject<InitResponse>(ret);
                Properties.Settings.Default.jwt_token = initResponse.token;
                Properties.Settings.Default.refresh_token = initResponse.refresh_token;
                Properties.Settings.Default.project_id = initResponse.project_id;
                Properties.Settings.Default.Save();
                return initResponse.token;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Only the expiry claim is read: the constructor parses the token without checking its
        /// signature. An unparsable string counts as invalid, which forces a new token.
        /// </summary>
        private static bool IsValid(string token)
        {
            try
            {
                var t = new JwtSecurityToken(token);
                return t.ValidTo > DateTime.UtcNow;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The service expects the opposite sign of sum, so a write-off of 250 is sent as -250. A
        /// null sum stays null and is left out of the body by NullValueHandling.Ignore.
        /// </summary>
        internal static TransactionResponse Transaction(string client_card_id, 
            string description, 
            decimal? sum,
            decimal resultSum,
            string type,
            OrderDetails details,
            out string error)
        {
            var ret = POST(new
                {
                    request_id = Guid.NewGuid(),
                    client_card_id = client_card_id,
                    description = description,
                    sum = sum == null ? (decimal?) null : -sum,
                    result_sum = resultSum,
                    type,
                    order_details = details
                }, $"/client-cards/transaction/{Properties.Settings.Default.project_id}",
                out error);

            if (string.IsNullOrEmpty(error))
            {
                // An empty JSON array reply is mapped to an empty TransactionResponse instead of
                // being deserialized as an object.
                if (ret?.Trim() == "[]") return new TransactionResponse();
                
                return JsonConvert.DeserializeObject<TransactionResponse>(ret);
            }
            else
            {
                return null;
            }
        }
        
        /// <summary>
        /// The body holds the full active product list from the terminal, sent as the menu for the
        /// configured project.
        /// </summary>
        internal static TransactionResponse CardArticle(List<Item> items,
            out string error)
        {
            var ret = POST(new
                {
                    project_id = Properties.Settings.Default.project_id,
                    menu = GetMenu(PluginContext.Operations.GetActiveProducts())
                }, "/card-article",
                out error);

            if (string.IsNullOrEmpty(error))
            {
                return JsonConvert.DeserializeObject<TransactionResponse>(ret);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Each product is reduced to short-named fields; a product without a category gets "-".
        /// </summary>
        private static object GetMenu(IReadOnlyList<IProduct> products)
        {
            return products.Select(a => new
                {
                    equ = a.Id, ar = a.Number, name = a.Name,
                    price = a.Price, cat = a.Category?.Name ?? "-"
                }
            ).ToList();
        }

        /// <summary>
        /// Only the error outcome is passed back; the response body is discarded.
        /// </summary>
        internal static void SendStatus(object request, out string error)
        {
            POST(request, $"/client-cards/order-status/{Properties.Settings.Default.project_id}", out error);
        }
    }
}
