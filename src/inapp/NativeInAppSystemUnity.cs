/*
 * Connects the in-app system to Unity IAP, with this class as the store listener. Initialize
 * configures products from the default product catalog and starts UnityPurchasing. OnInitialized
 * keeps the controller, reads the Apple introductory price data when that extension exists, and
 * fills nativeInApps and the subscription info. DoPurchase hands a purchase to the controller, and
 * the outcome comes back through ProcessPurchase or OnPurchaseFailed, which set lastPurchaseResult
 * for the base WaitForPurchase. Purchase must not run before OnInitialized, since DoPurchase uses
 * the stored controller.
 */
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using zaltanix.corebase;
using Zaltanix.Core.Analytics;
using MiniJSON;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Extension;
using Zenject;

namespace zaltanix.inapp
{
    public class NativeInAppSystemUnity : NativeInAppSystem, IStoreListener
    {
        private IStoreController _controller;
        private IExtensionProvider _extensions;
        private ProductCatalog _catalog;
        /// <summary>
        /// Introductory price data keyed by store-specific product id; it stays null when no Apple
        /// extension is returned.
        /// </summary>
        private Dictionary<string, string> _introductory_info_dict;

        [Inject] private IGameStaticModel _gameStaticModel;
        [Inject] private IAnalyticsProvider _analyticsProvider;

        public override void Initialize()
        {
            base.Initialize();

            // Products come from the catalog, not from the static model, so the catalog decides
            // which products the controller knows.
            var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());

            _catalog = ProductCatalog.LoadDefaultCatalog();
            IAPConfigurationHelper.PopulateConfigurationBuilder(ref builder, _catalog);

            UnityPurchasing.Initialize(this, builder);
        }

        private void SetNativeInApps()
        {
            Debug.Log("Setting native in apps with products = " + _controller.products.all);

            foreach(Product product in _controller.products.all)
            {
                // The currency symbol is left empty, and the decimal localized price is narrowed
                // to float.
                NativeInApp nativeInApp = new NativeInApp(product.definition.id, product.metadata.localizedTitle,
                                                          product.metadata.localizedDescription,
                                                          product.metadata.localizedPriceString, string.Empty,
                                                          product.metadata.isoCurrencyCode,
                                                          (float) product.metadata.localizedPrice);

                Debug.Log($"Product with sku {nativeInApp.sku} id {product.definition.id}" +
                          $" title {product.metadata.localizedTitle} desc {product.metadata.localizedDescription}" +
                          $" price {product.metadata.localizedPriceString}");
                // Add throws if the dictionary already holds this id, for example when products
                // were loaded into it before.
                nativeInApps.Add(nativeInApp.sku, nativeInApp);

                // Subscription details are read only for subscription products, and
                // SetSubscription skips those without a receipt, so unowned subscriptions get no
                // entry.
                if(product.definition.type == ProductType.Subscription)
                {
                    SetSubscription(product);
                }

            }

            // Nothing in this class sets the flag except this line, so it stays false if store
            // initialization fails.
            areNativeInAppsLoaded = true;
        }

        private void SetSubscription(Product product)
        {
            if(product.receipt != null)
            {
                if(product.definition.type == ProductType.Subscription)
                {
                    // Falls back to null when there is no dictionary, or no entry for this
                    // product's store-specific id.
                    var introductory_info_dict_ = _introductory_info_dict == null || !_introductory_info_dict.ContainsKey(product.definition.storeSpecificId) ? null : _introductory_info_dict[product.definition.storeSpecificId];

                    SubscriptionManager manager = new SubscriptionManager(product, introductory_info_dict_);
                    SubscriptionInfo info = manager.getSubscriptionInfo();

                    NativeSubscriptionUnity nativeSubscription = new NativeSubscriptionUnity(info);
                    // An existing entry is replaced, so a new purchase refreshes the stored
                    // subscription info.
                    if (!nativeSubcriptions.ContainsKey(product.definition.id))
                    {
                        nativeSubcriptions.Add(product.definition.id, nativeSubscription);
                    }
                    else
                    {
                        nativeSubcriptions[product.definition.id] = nativeSubscription;
                    }
                }
                else
                {
                    Debug.Log("the product is not a subscription product");
                }
            }
            else
            {
                Debug.Log("the product should have a valid receipt");
            }
        }

        #region IStoreListener
        public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
        {
            _controller = controller;
            _extensions = extensions;
            var apple = _extensions.GetExtension<IAppleExtensions>();
            if (apple != null) {
                _introductory_info_dict = apple.GetIntroductoryPriceDictionary ();
            }
            SetNativeInApps();
        }

        /// <summary>
        /// Only reports the failure; no retry is scheduled here, and nativeInApps stays empty.
        /// </summary>
        public void OnInitializeFailed(InitializationFailureReason error)
        {
            ErrorEvent errorEvent = new ErrorEvent(error.ToString(), ErrorEvent.ESeverity.Error, "Native InApp Unity system failed to initialize");
            _analyticsProvider.SendEvent(errorEvent);
        }

        public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
        {
            // The receipt is JSON whose Payload entry holds the store's own receipt. When the
            // payload is itself a JSON object, its json and signature entries become the receipt
            // and signature. Otherwise the whole payload string is used and the signature stays
            // empty.
            var receiptDictionary = Json.Deserialize(e.purchasedProduct.receipt) as Dictionary<string, object>;

            if(receiptDictionary != null && receiptDictionary.ContainsKey("Payload"))
            {
                string receipkStr = (string) receiptDictionary["Payload"];
                string innerReceipt = receipkStr;
                string signatureStr = string.Empty;
                
                var receiptDictionary2 = Json.Deserialize(receipkStr) as Dictionary<string, object>;
                if (receiptDictionary2 != null && receiptDictionary2.ContainsKey("json")) {
                    innerReceipt = (string)receiptDictionary2["json"];
                }
                if (receiptDictionary2 != null && receiptDictionary2.ContainsKey("signature")) {
                    signatureStr = (string)receiptDictionary2["signature"];
                }


                receipt = innerReceipt;
                signature = signatureStr;

                // Subscription info is refreshed from the newly purchased product.
                if(e.purchasedProduct.definition.type == ProductType.Subscription)
                {
                    SetSubscription(e.purchasedProduct);
                }

                lastPurchaseResult = PURCHASE_RESULT.SUCCESS;
            }
            else
            {
                Debug.Log("purchase error, receiptDictionary is null = " + (receiptDictionary == null));
                Debug.Log("purchase error, receiptDictionary ContainsKey Payload = " + (receiptDictionary != null && receiptDictionary.ContainsKey("Payload")));
                Debug.Log("purchase error, receipt is " + e.purchasedProduct.receipt);
                lastPurchaseResult = PURCHASE_RESULT.ERROR;
            }
            

            // Complete is returned on both branches, so Unity IAP treats the transaction as
            // finished even when the receipt could not be read.
            return PurchaseProcessingResult.Complete;
        }
        
        public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
        {
            // ERROR lets the base class retry the purchase while attempts remain.
            lastPurchaseResult = PURCHASE_RESULT.ERROR;

            ErrorEvent errorEvent = new ErrorEvent( "Purchase failed", ErrorEvent.ESeverity.Error, $"{product} failed to purchase because {failureReason}");
            _analyticsProvider.SendEvent(errorEvent);
        }
        #endregion
        
        #region InAppSystem
        protected override void DoPurchase(string productId)
        {
            lastPurchaseResult = PURCHASE_RESULT.IN_PROCESS;
            
            _controller.InitiatePurchase(productId);
        }
        #endregion
    }
}
