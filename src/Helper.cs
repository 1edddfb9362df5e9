/*
 * Links a loyalty-service customer to a front-office order, keeps per-order loyalty state, works
 * out how much of a bill bonuses may cover, and flattens an order into line items.
 * AddOrReplaceStorageData finds or creates a local client by phone and attaches it to the order.
 * It then creates or updates the record for that order in the shared SolvaniaPugin.Storage list
 * and writes the list to disk. GetMaxBonusSum works only from its arguments. GetLines turns the
 * live order items, with their components and modifiers, into a flat Item list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;


namespace Resto.Front.Api.SolvaniaPugin
{
    public static class Helper
    {
        /// <summary>
        /// The local client step runs only when operations is passed and the customer has a phone;
        /// otherwise client_id stays Guid.Empty. Any exception in lookup, creation or attaching is
        /// logged and swallowed, so the storage record is still written afterwards.
        /// </summary>
        public static void AddOrReplaceStorageData(ClientResponse customer, string identifier, string type, Guid orderId, IOperationService operations = null)
        {
            Guid client_id = Guid.Empty;

            if (operations != null)
            {
                if (!string.IsNullOrEmpty(customer?.phone))
                {
                    try
                    {
                        PluginContext.Log.Info("AddClient " + customer.phone);
                        // Lookups, creation and PIN authentication go through
                        // PluginContext.Operations, and each call authenticates separately. A new
                        // client is created only when no client matches the phone.
                        var localClient = PluginContext.Operations.TryGetClientByPhone(customer.phone, PluginContext.Operations.AuthenticateByPin("<service-pin>"));
                        if (localClient == null)
                        {
                            // A name that is empty or only whitespace after trimming is replaced
                            // with a fixed default name.
                            var name = customer.name.Trim();
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                name = "Гость";
                            }

                            localClient =
                                PluginContext.Operations.CreateClient(Guid.NewGuid(), name, new List<PhoneDto>()
                                    {new PhoneDto() {IsMain = true, PhoneValue = customer.phone}}, null,
                                    DateTime.Now, PluginContext.Operations.AuthenticateByPin("<service-pin>"));
                        }

                        // client_id is taken before attaching, so if AddClientToOrder throws, the
                        // stored record still holds the local client id.
                        client_id = localClient.Id;
                        // Only the attach step goes through the operations argument; the order
                        // itself is fetched again by id.
                        operations.AddClientToOrder(PluginContext.Operations.GetOrderById(orderId),
                            localClient, PluginContext.Operations.AuthenticateByPin("<service-pin>"));
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                    }
                }
            }

            // A new record starts with bonus 0. An existing record keeps its bonus and any other
            // fields, and only client, identifier, type and client_id are overwritten, so a call
            // without operations resets client_id to Guid.Empty.
            if (SolvaniaPugin.Storage.GetData(orderId) == null)
            {
                SolvaniaPugin.Storage.AddData(new SolvaniaData()
                {
                    client = customer,
                    identifier = identifier,
                    type = type,
                    orderId = orderId,
                    bonus = 0,
                    client_id = client_id
                });
            }
            else
            {
                SolvaniaPugin.Storage.GetData(orderId).client = customer;
                SolvaniaPugin.Storage.GetData(orderId).identifier = identifier;
                SolvaniaPugin.Storage.GetData(orderId).type = type;
                SolvaniaPugin.Storage.GetData(orderId).client_id = client_id;
            }

            // Save is called without an order id, so the list's Sync step is not triggered here.
            SolvaniaPugin.Storage.Save();
        }

        /// <summary>
        /// The result is the smallest of the percentage cap, the absolute cap, result_sum - 1 and
        /// the card balance, so at least 1 unit is always left to pay, and a negative value is
        /// raised to 0 before the balance cap. For example, with result_sum 1000, 30%,
        /// max_write_bonus 500 and amount 250: min(300, 999, 500) = 300, max(300, 0) = 300,
        /// min(250, 300) = 250. A null percent, a null max or a null card gives 0.
        /// </summary>
        internal static decimal GetMaxBonusSum(decimal result_sum, ClientCard clientCard)
        {
            // Math.Truncate applies only to the percentage cap: result_sum 1005 at 30% gives
            // 301.5, which becomes 301.
            return Math.Min(clientCard?.amount ?? 0,
                Math.Max(
                    Math.Min(Math.Truncate(result_sum * (clientCard?.max_write_bonus_percent ?? 0) / 100),
                        Math.Min(result_sum - 1, clientCard?.max_write_bonus ?? 0)), 0));
        }

        /// <summary>
        /// Order items marked Deleted are skipped, and item types other than product and compound
        /// add nothing. Output order is: each product item followed by its assigned modifiers; for
        /// compound items, the primary component and its modifiers, then the secondary component
        /// and its modifiers, then the common modifiers.
        /// </summary>
        public static List<Item> GetLines(IOrder order)
        {
            List<Item> ret = new List<Item>();
            foreach (var i in order.Items.Where(a => a.Deleted == false))
            {
                if (i is IOrderProductItem)
                {
                    var item = i as IOrderProductItem;
                    ret.Add(new Item()
                        {number = item.Product.Number, name = item.Product.Name, id = item.Id.ToString(), quantity = item.Amount, price = item.Price});
                    // Modifier quantity and price come from the modifier itself and are not scaled
                    // by the parent item's amount.
                    foreach (var modifier in item.AssignedModifiers)
                    {
                        ret.Add(new Item()
                        {
                            number = modifier.Product.Number, name = modifier.Product.Name,id = modifier.Id.ToString(),
                            quantity = modifier.Amount, price = modifier.Price
                        });
                    }
                }

                if (i is IOrderCompoundItem)
                {
                    var item = i as IOrderCompoundItem;
                    if (item.PrimaryComponent != null)
                    {
                        var pc = item.PrimaryComponent;
                        // Component price is derived so that quantity × price equals the component
                        // total. For example, ResultSum 300 with item Amount 2 gives price 150.
                        ret.Add(new Item()
                        {
                            number = pc.Product.Number, name = pc.Product.Name, id = pc.Id.ToString(),
                            quantity = item.Amount, price = pc.ResultSum / item.Amount
                        });
                        foreach (var modifier in pc.Modifiers)
                        {
                            ret.Add(new Item()
                            {
                                number = modifier.Product.Number, name = modifier.Product.Name, id = modifier.Id.ToString(),
                                quantity = modifier.Amount, price = modifier.Price
                            });
                        }
                    }

                    if (item.SecondaryComponent != null)
                    {
                        var pc = item.SecondaryComponent;
                        ret.Add(new Item()
                        {
                            number = pc.Product.Number, name = pc.Product.Name, id = pc.Id.ToString(),
                            quantity = item.Amount, price = pc.ResultSum / item.Amount
                        });
                        foreach (var modifier in pc.Modifiers)
                        {
                            ret.Add(new Item()
                            {
                                number = modifier.Product.Number, name = modifier.Product.Name, id = modifier.Id.ToString(),
                                quantity = modifier.Amount, price = modifier.Price
                            });
                        }
                    }

                    // Common modifiers belong to the compound item as a whole, so they follow both
                    // components.
                    foreach (var modifier in item.CommonModifiers)
                    {
                        ret.Add(new Item()
                        {
                            number = modifier.Product.Number, name = modifier.Product.Name, id = modifier.Id.ToString(),
                            quantity = modifier.Amount, price = modifier.Price
                        });
                    }
                }
            }

            return ret;
        }
    }
}
