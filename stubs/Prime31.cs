// Stand-in for the Prime31 billing plug-in: a plain Google Play and App Store that answer on the next frame.
// The host's part sets the store's products. It answers unpaid: a purchase is cancelled by the user,
// unless a test's own call sets another outcome.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace Prime31
{
    public class IAPProduct
    {
        public string productId;
        public string title;
        public string description;
        public string price;
        public string currencySymbol;
        public string currencyCode;
        public float priceValue;
    }

    public class GooglePurchase
    {
        public string productId;
        public string orderId;
        public string originalJson;
        public string signature;
    }

    public static class IAP
    {
        // The store's products, set by the host's part.
        public static List<IAPProduct> products = new List<IAPProduct>();

        // A test starts on a store with no products, billing supported and unpaid purchases.
        public static void Reset()
        {
            products = new List<IAPProduct>();
            GoogleIAB.billingSupported = true;
            GoogleIAB.SetFailed(GoogleIAB.userCanceled, 1);
            GoogleIAB.consumed.Clear();
            GoogleIABManager.billingSupportedEvent = null;
            GoogleIABManager.billingNotSupportedEvent = null;
            GoogleIABManager.purchaseSucceededEvent = null;
            GoogleIABManager.purchaseFailedEvent = null;
            StoreKitBinding.SetFailed(StoreKitBinding.paymentCancelled);
            StoreKitManager.purchaseSuccessfulEvent = null;
            StoreKitManager.purchaseFailedEvent = null;
        }

        public static void init(string publicKey)
        {
            Engine.Later(() =>
            {
                if(GoogleIAB.billingSupported)
                    GoogleIABManager.billingSupportedEvent?.Invoke();
                else
                    GoogleIABManager.billingNotSupportedEvent?.Invoke("Billing is not supported on this device");
            });
        }

        // Answers with the store's products that were asked for.
        public static void requestProductData(string[] iosSkus, string[] androidSkus, Action<List<IAPProduct>> callback)
        {
            Engine.Later(() => callback(products?.FindAll(product => Array.IndexOf(iosSkus, product.productId) >= 0 ||
                                                                     Array.IndexOf(androidSkus, product.productId) >= 0)));
        }

        internal static string Sign(string text)
        {
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }

    public static class GoogleIAB
    {
        public static bool billingSupported = true;
        public static readonly List<string> consumed = new List<string>();

        internal const string userCanceled = "User canceled. (response: 1:User Canceled)";

        private static bool _paid;
        private static string _orderId;
        private static string _failure = userCanceled;
        private static int _responseCode = 1;

        // A test's own call: purchases are paid, with this order id (null: a test account's purchase has none).
        public static void SetPaid(string orderId)
        {
            _paid = true;
            _orderId = orderId;
        }

        // A test's own call: purchases fail with this message.
        public static void SetFailed(string message, int responseCode)
        {
            _paid = false;
            _failure = message;
            _responseCode = responseCode;
        }

        public static void enableLogging(bool enable)
        {
            Debug.Log("Prime31 logging: " + enable);
        }

        public static void purchaseProduct(string sku)
        {
            Engine.Later(() =>
            {
                if(!_paid)
                {
                    GoogleIABManager.purchaseFailedEvent?.Invoke(_failure, _responseCode);
                    return;
                }

                string json = JsonSerializer.Serialize(new Dictionary<string, string> {{"productId", sku}, {"orderId", _orderId}});
                GoogleIABManager.purchaseSucceededEvent?.Invoke(new GooglePurchase
                {
                    productId = sku, orderId = _orderId, originalJson = json, signature = IAP.Sign(json)
                });
            });
        }

        public static void consumeProduct(string sku)
        {
            consumed.Add(sku);
        }
    }

    public static class GoogleIABManager
    {
        public static Action billingSupportedEvent;
        public static Action<string> billingNotSupportedEvent;
        public static Action<GooglePurchase> purchaseSucceededEvent;
        public static Action<string, int> purchaseFailedEvent;
    }

    public static class StoreKitBinding
    {
        public const int paymentCancelled = 2;

        private static int? _errorCode = paymentCancelled;

        // A test's own call: purchases are paid.
        public static void SetPaid()
        {
            _errorCode = null;
        }

        // A test's own call: purchases fail with this store error code.
        public static void SetFailed(int errorCode)
        {
            _errorCode = errorCode;
        }

        public static void purchaseProduct(string sku)
        {
            Engine.Later(() =>
            {
                if(_errorCode.HasValue)
                {
                    StoreKitManager.purchaseFailedEvent?.Invoke(_errorCode.Value);
                    return;
                }

                string transaction = JsonSerializer.Serialize(new Dictionary<string, string> {{"productId", sku}, {"transactionId", Guid.NewGuid().ToString()}});
                StoreKitManager.purchaseSuccessfulEvent?.Invoke(Convert.ToBase64String(Encoding.UTF8.GetBytes(transaction)));
            });
        }
    }

    public static class StoreKitManager
    {
        // the receipt of the purchase
        public static Action<string> purchaseSuccessfulEvent;
        // the store's error code
        public static Action<int> purchaseFailedEvent;
    }
}
