/*
 * Describes client, card and order data as plain property holders with no behavior: a
 * ClientResponse owns a list of ClientCard, and each of those points to a Card whose Config and
 * ConfigPartner lists hold Step entries. OrderDetails groups Item rows. No type here sets up its
 * lists or nested objects, so each such property stays null until assigned and readers must check
 * it before iterating.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.SolvaniaPugin
{
    /// <summary>
    /// Card amounts and counters are int, so they cannot hold fractional values, unlike the decimal
    /// amounts on ClientCard.
    /// </summary>
    public class Card
    {
        public string id { get; set; }
        public string name { get; set; }
        public string project_id { get; set; }
        public int count_card_install { get; set; }
        public int count_card_download { get; set; }
        public string type { get; set; }
        public List<Config> config { get; set; }
        public List<ConfigPartner> config_partner { get; set; }
        /// <summary>
        /// Entries are typed object, so their shape is not fixed and readers must cast or inspect
        /// each one.
        /// </summary>
        public List<object> config_one_time_purchase { get; set; }
        public bool is_default { get; set; }
        public ConfigVisual config_visual { get; set; }
        public int amount_start { get; set; }
        public int amount_partner { get; set; }
        public int amount_birthday { get; set; }
        public int partner_percent { get; set; }
        public int created_at { get; set; }
        public int updated_at { get; set; }
        public CreatedAtDatetime created_at_datetime { get; set; }
        public UpdatedAtDatetime updated_at_datetime { get; set; }
        public string code { get; set; }
        public string burning_amount_type { get; set; }
    }

    public class OrderDetails
    {
        public List<Item> items { get; set; }
    }
    /// <summary>
    /// Setters are internal, so only code in this assembly can assign these values; outside code
    /// can only read them.
    /// </summary>
    public class Item
    {
        public decimal quantity { get; internal set; }
        public decimal price { get; internal set; }
        public string id { get; internal set; }
        public string number { get; internal set; }
        public string name { get; internal set; }
    }

    public class ClientCard
    {
        public string id { get; set; }
        public Card card { get; set; }
        /// <summary>
        /// Balance fields are decimal, which keeps exact base-10 values with no binary rounding.
        /// </summary>
        public decimal amount { get; set; }
        public decimal stamps { get; set; }
        public bool active { get; set; }
        public bool wasted { get; set; }
        public string promo_code { get; set; }
        public object partner_link { get; set; }
        public string lending_qr { get; set; }
        public decimal current_cashback { get; set; }
        public string notification_text { get; set; }
        public decimal max_write_bonus { get; set; }
        public decimal max_write_bonus_percent { get; set; }
        public List<Article> articles { get; set; }
    }

    /// <summary>
    /// Config and ConfigPartner have the same properties but are distinct types, so one cannot be
    /// assigned to the other without copying each field.
    /// </summary>
    public class Config
    {
        public string id { get; set; }
        public object name { get; set; }
        public string type { get; set; }
        public string measure { get; set; }
        public int limit { get; set; }
        /// <summary>
        /// expire, card_expire and card_expired_at are typed object, which leaves their format
        /// open.
        /// </summary>
        public object expire { get; set; }
        public object card_expire { get; set; }
        public object card_expired_at { get; set; }
        public List<Step> steps { get; set; }
        public int created_at { get; set; }
        public int updated_at { get; set; }
        public CreatedAtDatetime created_at_datetime { get; set; }
        public UpdatedAtDatetime updated_at_datetime { get; set; }
        public string config_type { get; set; }
        public object yc_card_type { get; set; }
    }

    public class ConfigPartner
    {
        public string id { get; set; }
        public object name { get; set; }
        public string type { get; set; }
        public string measure { get; set; }
        public int limit { get; set; }
        public object expire { get; set; }
        public object card_expire { get; set; }
        public object card_expired_at { get; set; }
        public List<Step> steps { get; set; }
        public int created_at { get; set; }
        public int updated_at { get; set; }
        public CreatedAtDatetime created_at_datetime { get; set; }
        public UpdatedAtDatetime updated_at_datetime { get; set; }
        public string config_type { get; set; }
        public object yc_card_type { get; set; }
    }

    public class ConfigVisual
    {
        public string background_color { get; set; }
        public string text_color { get; set; }
        public string logo { get; set; }
    }

    /// <summary>
    /// CreatedAtDatetime and UpdatedAtDatetime have the same three properties yet are separate
    /// types, and date and timezone stay unparsed strings.
    /// </summary>
    public class CreatedAtDatetime
    {
        public string date { get; set; }
        public int timezone_type { get; set; }
        public string timezone { get; set; }
    }

    public class ClientResponse
    {
        /// <summary>
        /// id_ and id are independent properties, and nothing in this class keeps them equal.
        /// </summary>
        public string id_ { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public string phone { get; set; }
        public List<ClientCard> client_cards { get; set; }
        public string project_name { get; set; }
        public string project_id { get; set; }
    }

    public class Step
    {
        public string id { get; set; }
        /// <summary>
        /// key is an int while value is a string, so any numeric meaning of value must be parsed by
        /// the reader.
        /// </summary>
        public int key { get; set; }
        public string value { get; set; }
        public string step_name { get; set; }
        public string measure { get; set; }
        public object yclients_certificate_config { get; set; }
    }

    public class UpdatedAtDatetime
    {
        public string date { get; set; }
        public int timezone_type { get; set; }
        public string timezone { get; set; }
    }
    /// <summary>
    /// Wraps one string value, while Article stores its codes as plain strings rather than as this
    /// type.
    /// </summary>
    public class GiftArticleCode
    {
        public string value { get; set; }
    }
    public class Article
    {
        /// <summary>
        /// Both code lists are List&lt;string&gt; and stay null until assigned.
        /// </summary>
        public List<string> article_code { get; set; }
        public List<string> giftArticleCodes { get; set; }
        public int remaining_orders { get; set; }
    }
}
