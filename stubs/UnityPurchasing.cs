// Stand-in for Unity IAP (UnityEngine.Purchasing): a plain store that sells the default catalogue's items and
// answers on the next frame. It answers unpaid: a purchase fails, unless a test's own call sets it paid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine.Purchasing.Extension;

namespace UnityEngine.Purchasing.Extension
{
    public interface IExtensionProvider
    {
        T GetExtension<T>();
    }
}

namespace UnityEngine.Purchasing
{
    public enum ProductType
    {
        Consumable,
        NonConsumable,
        Subscription
    }

    public enum Result
    {
        True,
        False,
        Unsupported
    }

    public enum InitializationFailureReason
    {
        NoProductsAvailable
    }

    public enum PurchaseFailureReason
    {
        UserCancelled
    }

    public enum PurchaseProcessingResult
    {
        Complete
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }

        void InitiatePurchase(string productId);
    }

    public interface IAppleExtensions
    {
        // storeSpecificId -> introductory price JSON, for the products that have an introductory offer
        Dictionary<string, string> GetIntroductoryPriceDictionary();
    }

    public class ProductDefinition
    {
        public readonly string id;
        public readonly ProductType type;

        public ProductDefinition(string id, ProductType type)
        {
            this.id = id;
            this.type = type;
        }

        public string storeSpecificId => id;
    }

    public class ProductMetadata
    {
        public string localizedPriceString;
        public string localizedTitle;
        public string localizedDescription;
        public string isoCurrencyCode;
        public decimal localizedPrice;
    }

    public class Product
    {
        public readonly ProductDefinition definition;
        public readonly ProductMetadata metadata;
        public readonly string receipt;

        public Product(ProductDefinition definition, ProductMetadata metadata, string receipt)
        {
            this.definition = definition;
            this.metadata = metadata;
            this.receipt = receipt;
        }

        public override string ToString()
        {
            return definition.id;
        }
    }

    public class ProductCollection
    {
        public Product[] all;
    }

    public class PurchaseEventArgs
    {
        public readonly Product purchasedProduct;

        public PurchaseEventArgs(Product purchasedProduct)
        {
            this.purchasedProduct = purchasedProduct;
        }
    }

    // An item of the store: what the host's part sells, with its price and offers; receipt is set once it is bought.
    public class ProductCatalogItem
    {
        public string id;
        public ProductType type;
        public decimal price;
        public int subscriptionDays;
        public string introductoryPrice;
        public int introductoryDays;
        public int introductoryCycles;
        public string receipt;
    }

    public class ProductCatalog
    {
        // The default catalogue, set by the host's part.
        public static ProductCatalog defaultCatalog = new ProductCatalog();

        public List<ProductCatalogItem> allProducts = new List<ProductCatalogItem>();

        public static ProductCatalog LoadDefaultCatalog()
        {
            return defaultCatalog;
        }
    }

    public class StandardPurchasingModule
    {
        public static StandardPurchasingModule Instance()
        {
            return new StandardPurchasingModule();
        }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductCatalogItem> items = new List<ProductCatalogItem>();

        public static ConfigurationBuilder Instance(StandardPurchasingModule module)
        {
            return new ConfigurationBuilder();
        }
    }

    public static class IAPConfigurationHelper
    {
        public static void PopulateConfigurationBuilder(ref ConfigurationBuilder builder, ProductCatalog catalog)
        {
            builder.items.AddRange(catalog.allProducts);
        }
    }

    public static class UnityPurchasing
    {
        internal static bool paid;

        // A test's own call: purchases are paid (or, again, unpaid).
        public static void SetPaid(bool isPaid)
        {
            paid = isPaid;
        }

        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            Store store = new Store(listener, builder.items);
            Engine.Later(() =>
            {
                if(store.products.all.Length == 0)
                    listener.OnInitializeFailed(InitializationFailureReason.NoProductsAvailable);
                else
                    listener.OnInitialized(store, store);
            });
        }

        private class Store : IStoreController, IExtensionProvider, IAppleExtensions
        {
            private readonly IStoreListener _listener;
            private readonly List<ProductCatalogItem> _items;

            public ProductCollection products { get; } = new ProductCollection();

            public Store(IStoreListener listener, List<ProductCatalogItem> items)
            {
                _listener = listener;
                _items = items;
                products.all = items.Select(ToProduct).ToArray();
            }

            public T GetExtension<T>()
            {
                return this is T extension ? extension : default;
            }

            public Dictionary<string, string> GetIntroductoryPriceDictionary()
            {
                return _items.Where(item => item.introductoryPrice != null).ToDictionary(item => item.id, item => new JsonObject
                {
                    ["introductoryPrice"] = item.introductoryPrice,
                    ["introductoryDays"] = item.introductoryDays,
                    ["introductoryCycles"] = item.introductoryCycles
                }.ToJsonString());
            }

            public void InitiatePurchase(string productId)
            {
                Engine.Later(() =>
                {
                    ProductCatalogItem item = _items.Find(candidate => candidate.id == productId);
                    if(!paid)
                    {
                        _listener.OnPurchaseFailed(ToProduct(item), PurchaseFailureReason.UserCancelled);
                        return;
                    }

                    DateTime now = DateTime.UtcNow;
                    string json = new JsonObject
                    {
                        ["productId"] = item.id,
                        ["orderId"] = Guid.NewGuid().ToString(),
                        ["purchaseDate"] = now.ToString("o"),
                        ["expiryDate"] = now.AddDays(item.subscriptionDays).ToString("o"),
                        ["autoRenewing"] = item.type == ProductType.Subscription
                    }.ToJsonString();
                    string signature = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
                    string payload = new JsonObject {["json"] = json, ["signature"] = signature}.ToJsonString();
                    item.receipt = new JsonObject {["Store"] = "StandIn", ["Payload"] = payload}.ToJsonString();
                    _listener.ProcessPurchase(new PurchaseEventArgs(ToProduct(item)));
                });
            }

            private static Product ToProduct(ProductCatalogItem item)
            {
                ProductMetadata metadata = new ProductMetadata
                {
                    localizedTitle = item.id, localizedDescription = item.id, isoCurrencyCode = "USD",
                    localizedPrice = item.price, localizedPriceString = "$" + item.price.ToString(CultureInfo.InvariantCulture)
                };
                return new Product(new ProductDefinition(item.id, item.type), metadata, item.receipt);
            }
        }
    }

    public class SubscriptionManager
    {
        private readonly Product _product;
        private readonly string _introductoryJson;

        public SubscriptionManager(Product product, string introductoryJson)
        {
            _product = product;
            _introductoryJson = introductoryJson;
        }

        // Reads the purchase and expiry dates of the receipt's purchase, and the introductory offer.
        public SubscriptionInfo getSubscriptionInfo()
        {
            string payload = JsonNode.Parse(_product.receipt)["Payload"].GetValue<string>();
            JsonNode purchase = JsonNode.Parse(JsonNode.Parse(payload)["json"].GetValue<string>());
            JsonNode introductory = _introductoryJson == null ? null : JsonNode.Parse(_introductoryJson);
            return new SubscriptionInfo(purchase["purchaseDate"].GetValue<DateTime>(), purchase["expiryDate"].GetValue<DateTime>(),
                                        purchase["autoRenewing"].GetValue<bool>(), introductory?["introductoryPrice"].GetValue<string>(),
                                        TimeSpan.FromDays(introductory?["introductoryDays"].GetValue<int>() ?? 0),
                                        introductory?["introductoryCycles"].GetValue<int>() ?? 0);
        }
    }

    public class SubscriptionInfo
    {
        private readonly DateTime _purchaseDate;
        private readonly DateTime _expireDate;
        private readonly bool _autoRenewing;
        private readonly string _introductoryPrice;
        private readonly TimeSpan _introductoryPeriod;
        private readonly long _introductoryCycles;

        internal SubscriptionInfo(DateTime purchaseDate, DateTime expireDate, bool autoRenewing, string introductoryPrice,
                                  TimeSpan introductoryPeriod, long introductoryCycles)
        {
            _purchaseDate = purchaseDate;
            _expireDate = expireDate;
            _autoRenewing = autoRenewing;
            _introductoryPrice = introductoryPrice;
            _introductoryPeriod = introductoryPeriod;
            _introductoryCycles = introductoryCycles;
        }

        public DateTime getPurchaseDate() => _purchaseDate;
        public DateTime getExpireDate() => _expireDate;
        public TimeSpan getRemainingTime() => isExpired() == Result.True ? TimeSpan.Zero : _expireDate - DateTime.UtcNow;
        public Result isExpired() => ToResult(DateTime.UtcNow >= _expireDate);
        public Result isSubscribed() => ToResult(DateTime.UtcNow < _expireDate);
        public Result isAutoRenewing() => ToResult(_autoRenewing);
        public Result isCancelled() => ToResult(!_autoRenewing);
        public string getIntroductoryPrice() => _introductoryPrice;
        public TimeSpan getIntroductoryPricePeriod() => _introductoryPeriod;
        public long getIntroductoryPricePeriodCycles() => _introductoryCycles;

        public Result isIntroductoryPricePeriod() =>
            ToResult(_introductoryPrice != null && DateTime.UtcNow < _purchaseDate + _introductoryPeriod * _introductoryCycles);

        public Result isFreeTrial() =>
            ToResult(isIntroductoryPricePeriod() == Result.True && decimal.Parse(_introductoryPrice, CultureInfo.InvariantCulture) == 0);

        private static Result ToResult(bool value) => value ? Result.True : Result.False;
    }
}
