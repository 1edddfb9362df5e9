// Replacement of the loyalty web service that the plug-in's PaymentApi calls. It answers the same
// requests on a loopback port, with guests, cards and the integration token read from a JSON data
// file, signed JWTs, and balances kept in memory for the run.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolvaniaServer
{
    public class LoyaltyServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly JObject data;
        readonly TextWriter log;
        readonly SymmetricSecurityKey key;
        readonly HashSet<string> refreshTokens = new HashSet<string>();
        // Cashback added per reported order: order_id -> card and sum.
        readonly Dictionary<string, (JObject card, decimal sum)> cashback = new Dictionary<string, (JObject card, decimal sum)>();
        readonly object sync = new object();

        public LoyaltyServer(string dataFile, int port, TextWriter log)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
            this.log = TextWriter.Synchronized(log);
            var secret = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(secret);
            key = new SymmetricSecurityKey(secret);
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
        }

        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);
        /// <summary>The last menu the plug-in sent.</summary>
        public JToken Menu { get; private set; }
        public List<string> Requests { get; } = new List<string>();

        public void Start()
        {
            listener.Start();
            log.WriteLine("Solvania loyalty replacement on " + string.Join(", ", listener.Prefixes));
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    lock (sync)
                        Handle(context);
                }
            }) { IsBackground = true }.Start();
        }

        public decimal Balance(string cardId)
        {
            lock (sync)
                return Card(cardId).Value<decimal>("amount");
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            var json = body.Trim().StartsWith("{") ? JObject.Parse(body) : new JObject();
            log.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");

            int status;
            object answer;
            try
            {
                (status, answer) = Route(request, path, json);
            }
            catch (Exception e)
            {
                (status, answer) = (400, Message(e.Message));
            }

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.KeepAlive = false;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            Requests.Add(path);
        }

        (int, object) Route(HttpListenerRequest request, string path, JObject json)
        {
            var projectId = data.Value<string>("project_id");
            if (path == "/auth/integration")
                return json.Value<string>("token") == data.Value<string>("token")
                    ? (200, IssueTokens())
                    : (401, Message("Неверный токен интеграции"));
            if (path == "/auth/token/refresh")
                return refreshTokens.Remove(json.Value<string>("refresh_token") ?? "")
                    ? (200, IssueTokens())
                    : (401, Message("Неверный refresh_token"));

            if (!ValidBearer(request.Headers["Authorization"]))
                return (401, Message("Unauthorized"));
            if (path == "/card-article")
            {
                Menu = json["menu"];
                log.WriteLine($"menu: {Menu?.Count() ?? 0} items");
                return (200, new JObject());
            }

            var slash = path.LastIndexOf('/');
            if (path.Substring(slash + 1) != projectId)
                return (401, Message("Unknown project"));
            switch (path.Substring(0, slash))
            {
                case "/client/info":
                    var value = request.QueryString["value"];
                    var guest = Guests().FirstOrDefault(g => request.QueryString["type"] == "phone"
                        ? g.Value<string>("phone") == value
                        : request.QueryString["type"] == "card" && g["client_cards"].Any(c => c.Value<string>("number") == value));
                    return guest == null ? (404, Message("Гость не найден")) : (200, guest);
                case "/client-cards/transaction":
                    return Transaction(json);
                case "/client-cards/order-status":
                    return OrderStatus(json);
            }

            return (404, Message("Not found"));
        }

        (int, object) Transaction(JObject json)
        {
            var card = Card(json.Value<string>("client_card_id"));
            var sum = json.Value<decimal?>("sum") ?? 0;
            var type = json.Value<string>("type");
            if (card == null)
                return (404, Message("Карта не найдена"));
            if (type == "write-off-bonuses" && sum < 0)
            {
                if (card.Value<decimal>("amount") < -sum)
                    return (400, Message("Недостаточно бонусов"));
            }
            else if (!(type == "replenish-bonuses" && sum > 0))
                return (400, Message("Неверная операция"));

            Change(card, sum, type);
            return (200, new JArray());
        }

        (int, object) OrderStatus(JObject json)
        {
            var orderId = json.Value<string>("order_id");
            var status = json.Value<string>("status");
            var card = Card(json.Value<string>("client_card_id"));
            if (card == null)
                return (404, Message("Карта не найдена"));
            if (status == "closed" && !cashback.ContainsKey(orderId))
            {
                var sum = (json.Value<decimal>("result_sum") - json.Value<decimal>("bonus")) * card.Value<decimal>("current_cashback") / 100;
                cashback[orderId] = (card, sum);
                Change(card, sum, "cashback " + orderId);
            }
            else if (status == "storned" && cashback.TryGetValue(orderId, out var added))
            {
                cashback.Remove(orderId);
                Change(added.card, -added.sum, "storno " + orderId);
            }

            return (200, new JObject());
        }

        void Change(JObject card, decimal sum, string reason)
        {
            var old = card.Value<decimal>("amount");
            card["amount"] = old + sum;
            log.WriteLine($"balance {card.Value<string>("id")}: {old} -> {old + sum} ({reason})");
        }

        object IssueTokens()
        {
            var now = DateTime.UtcNow;
            var jwt = new JwtSecurityToken(claims: new[] { new System.Security.Claims.Claim("project_id", data.Value<string>("project_id")) },
                notBefore: now, expires: now + TokenLifetime, signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
            var refresh = Guid.NewGuid().ToString("N");
            refreshTokens.Add(refresh);
            return new { token = new JwtSecurityTokenHandler().WriteToken(jwt), refresh_token = refresh, project_id = data.Value<string>("project_id") };
        }

        bool ValidBearer(string header)
        {
            try
            {
                new JwtSecurityTokenHandler().ValidateToken(header?.Substring("Bearer ".Length), new TokenValidationParameters
                {
                    IssuerSigningKey = key,
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ClockSkew = TimeSpan.Zero
                }, out _);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        IEnumerable<JObject> Guests() => data["guests"].Cast<JObject>();

        JObject Card(string id) => Guests().SelectMany(g => g["client_cards"]).Cast<JObject>().FirstOrDefault(c => c.Value<string>("id") == id);

        static object Message(string message) => new { message };

        public void Dispose() => listener.Close();
    }
}
