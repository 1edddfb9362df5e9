/*
 * Shows a loyalty client's card summary for an order and lets the cashier either close the window
 * with a choice or add gift and stamp items to the order. The constructor keeps the client
 * response, order, view manager and operation service, and Init binds a computed summary as
 * DataContext. Buttons that end the dialog only set Checkout and Withdraw and close, so the caller
 * reads those flags after the window closes. GiftbuttonClick runs through HandleInput, which
 * rebinds the summary once the action ends.
 */
using System;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.SolvaniaPugin
{
    public partial class UserWindow : Window
    {
        /// <summary>
        /// Every lookup in this window reads only the first card of this response.
        /// </summary>
        public ClientResponse data { get; }
        /// <summary>
        /// Stays null if the window closes through CloseButtonClick; true for checkout, false for
        /// earn or withdraw.
        /// </summary>
        public bool? Checkout { get; set; }
        public bool Withdraw { get; set; }
        
        IViewManager vm;
        IOperationService os;
        IOrder _order;
        public UserWindow(IOrder order,  ClientResponse client_response, IViewManager vm, IOperationService os, bool cancel = true)
        {
            InitializeComponent();
            data = client_response;
            _order = order;
            this.vm = vm;
            this.os = os;
            earnButton.Visibility = Visibility.Visible;
            
            Init();

        }
        

        public void Init()
        {
            PluginContext.Log.Info("UserData: " + JsonConvert.SerializeObject(data));
            
            UpdateDataContext();

        }

        /// <summary>
        /// The total is re-read from the order by id instead of from _order, so items added by the
        /// gift handler are counted. bonus falls back to 0 without a card, and a null articles list
        /// gives null == true, which is false, so the text says no gifts.
        /// </summary>
        void UpdateDataContext()
        {
            var sum = PluginContext.Operations.GetOrderById(_order.Id).ResultSum;
            var bonus =  data.client_cards.FirstOrDefault()?.amount ?? 0;
            var maxBonus =  Helper.GetMaxBonusSum(sum, data.client_cards.FirstOrDefault());
            
            var message = data.client_cards.FirstOrDefault()?.notification_text;
            var giftRange = data.client_cards.FirstOrDefault()?.articles?.Any(a => a.remaining_orders == 0) == true ?"Полагается подарок!" : "Подарки отсутствуют!";
            var client = new
            {
                sum, bonus, maxBonus, message, giftRange
            };
            PluginContext.Log.Info(JsonConvert.SerializeObject(client));
            this.DataContext = client;

        }

        void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        /// <summary>
        /// Exceptions from the action are logged and swallowed, not rethrown. The finally block
        /// always restores the window and rebinds the summary, even after a failure or early
        /// return.
        /// </summary>
        public void HandleInput(Action action)
        {
            this.WindowState = WindowState.Minimized;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
            finally
            {
                this.WindowState = WindowState.Normal;
                UpdateDataContext();
            }
        }

      void Checkout_Button_Click(object sender, RoutedEventArgs e)
        {
            Checkout = true;
            Close();
        }
        
        void Earn_Button_Click(object sender, RoutedEventArgs e)
        {
            Checkout = false;
            Close();
        }

        void withdrawButton_Click(object sender, RoutedEventArgs e)
        {
            Checkout = false;
            Withdraw = true;
            Close();
        }

        void GiftbuttonClick(object sender, RoutedEventArgs e)
        {
            HandleInput(() =>
            {
                // Article codes are matched to these active products by Number; codes with no
                // matching product are dropped.
                var products = PluginContext.Operations.GetActiveProducts();
                var articles = data.client_cards.FirstOrDefault()?.articles;
                
                // Only a null list is caught here; an empty list still goes on to the chooser.
                if (articles == null)
                {
                    vm.ShowErrorPopup("Нет подарков!");
                    return;
                }

                var selectedArticle = vm.ShowChooserPopup("Выберите позицию", articles,
                    a =>
                    {
                        var product = products.FirstOrDefault(x => x.Number == a.giftArticleCodes.FirstOrDefault());
                        return
                            $"{product?.Name} - {(a.remaining_orders == 0 ? "Подарок!" : $"Осталось: {a.remaining_orders} шт.")}";
                    });
                
                if (selectedArticle == null)
                {
                    return;
                }
                
                // Zero or fewer remaining orders means the gift is due; otherwise the selection
                // adds a stamp item.
                if (selectedArticle.remaining_orders <= 0)
                {
                    var giftProducts = selectedArticle.giftArticleCodes.Select(a => products.FirstOrDefault(x => x.Number == a))
                        .Where(a => a != null);
                    // One matching product is added without asking; two or more open a chooser.
                    var selectedProduct = giftProducts.Count() == 1 ? giftProducts.FirstOrDefault() : vm.ShowChooserPopup("Выберите подарок", giftProducts.ToList(), a=> a.Name);
                    if (selectedProduct == null)
                    {
                        return;
                    }

                    // Adds quantity 1 to the order's first guest, using the order fetched again by
                    // id.
                    os.AddOrderProductItem(1, selectedProduct, PluginContext.Operations.GetOrderById(this._order.Id),
                        _order.Guests.FirstOrDefault(),
                        null, os.AuthenticateByPin("PIN_PLACEHOLDER"));
                }
                else
                {
                    var articleProducts = selectedArticle.article_code.Select(a => products.FirstOrDefault(x => x.Number == a))
                        .Where(x => x != null);
                    
                    var stampProducts = articleProducts.ToList();
                    // With one match, the product is looked up again in products by that match's
                    // Number.
                    var stampProduct = stampProducts.Count == 1 ? products.FirstOrDefault(x => x.Number == articleProducts.Select(a => a.Number).FirstOrDefault()) : vm.ShowChooserPopup("Выберите позицию для начисления штампа", stampProducts,
                        a => a.Name);
                    
                    if (stampProduct == null)
                    {
                        return;
                    }
                    
                    os.AddOrderProductItem(1, stampProduct, PluginContext.Operations.GetOrderById(this._order.Id),
                        _order.Guests.FirstOrDefault(),
                        null, os.AuthenticateByPin("PIN_PLACEHOLDER"));
                }
            });
        }
    }
}
