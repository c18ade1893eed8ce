/*
 * Loads product data through Prime31's IAP wrapper for the SKUs listed in the game's static model,
 * retrying with a growing delay until the store returns a usable list. RequestInAppsData builds
 * Skus and asks the store. OnProductsDataReceived then validates the reply, rebuilds nativeInApps,
 * sets the currency code and hands the products to the store-specific subclass. The retry delay
 * field is shared with the base class, whose Purchase resets it to the initial delay. Design
 * events go through the base analyticsProvider, while validation ErrorEvents go through the
 * separately injected _analyticsProvider.
 */
using System;
using System.Collections.Generic;
using zaltanix.corebase;
using Zaltanix.Core.Analytics;
using Prime31;
using UnityEngine;
using Zenject;

namespace zaltanix.inapp
{
    public abstract class NativeInAppSystemPrime31 : NativeInAppSystem
    {
        /// <summary>
        /// Counts consecutive invalid lists. The count is only reported to analytics and does not
        /// limit the retries.
        /// </summary>
        private int _retryCount;
        
        [Inject] private IGameStaticModel _gameStaticModel;
        [Inject] private IAnalyticsProvider _analyticsProvider;

        public override void Initialize()
        {
            base.Initialize();

            // The Google Play public key from settings is passed to init for every Prime31
            // subclass, the App Store one included.
            IAP.init(settings.googlePlayPublicKey);
            _retryCount = 0;
            _retryDelay = settings.initialRetryDelay;
        }

        public override void RequestInAppsData()
        {
            SendInAppDataRequestAnalytic();
            
            // Clears areNativeInAppsLoaded until a valid list arrives.
            base.RequestInAppsData();

            Skus = GenerateListOfRequiredSkus();
            // The same SKU array is passed as both product lists.
            IAP.requestProductData(Skus, Skus, OnProductsDataReceived);
        }

        private void OnProductsDataReceived(List<IAPProduct> products)
        {
            // An invalid list schedules another request after the current delay, then grows the
            // delay for the next one. With an initial delay of 2 and 3 per extra retry, requests
            // repeat after 2, 5 and 8 seconds while the list stays invalid.
            if(!IsProductListValid(products))
            {
                Debug.Log("#InApp# Native InApp list from store sent an invalid list.");
                StartCoroutine(RetryRequestInAppsData(_retryDelay));
                _retryDelay += settings.delayPerAditionalRetry;
                _retryCount += 1;
                SendInAppDataErrorAnalytic(_retryCount);
                return;
            }
            
            _retryCount = 0;
            SendInAppDataReceivedAnalytic();
            
            Debug.Log("#InApp# Native InApp list from store sent a total of products of " + products.Count);

            areNativeInAppsLoaded = true;

            // The dictionary is rebuilt from scratch, and Add throws if the store returns the same
            // productId twice.
            nativeInApps.Clear();

            // The list contains only products defined in the InApps section of the GameStaticModel
            foreach(var product in products)
            {
                NativeInApp nativeInApp = new NativeInApp(product.productId, product.title, product.description,
                                                          product.price, product.currencySymbol, product.currencyCode,
                                                          product.priceValue);

                nativeInApps.Add(nativeInApp.sku, nativeInApp);
                Debug.Log("#InApp# PRODUCT nativeInApp.sku: " + nativeInApp.sku + ", price: " + product.price);
                
                SendInAppReceivedAnalytic(product.productId);
            }

            // The currency code is taken from the first product only, and only when it has exactly
            // three characters, as ISO 4217 codes do.
            if(nativeInApps.Count > 0)
            {
                string code = products[0].currencyCode;
                
                if(!string.IsNullOrEmpty(code) && code.Length == 3)
                {
                    analyticsProvider.SetCurrencyCode(code);
                }
            }

            OnInAppsDataReceived(nativeInApps);
        }

        private bool IsProductListValid(List<IAPProduct> products)
        {
            // Only a null or empty list is rejected. A shorter list, or SKUs the store lacks, are
            // logged and reported, but the list is still accepted, so nativeInApps can lack some
            // required SKUs.
            if(products == null)
                return false;

            if(products.Count == 0)
                return false;

            if(products.Count < Skus.Length)
            {
                string warning =
                    $"#InApp# Product list has fewer elements than required SKUs found in InApps defined in the GameStatic. Required: {Skus.Length} Received: {products.Count}";
                
                Debug.LogWarning(warning);
                ErrorEvent errorEvent = new ErrorEvent("INAPP_LIST_INVALID", ErrorEvent.ESeverity.Debug, warning);
                _analyticsProvider.SendEvent(errorEvent);
            }
            
            foreach(var localSku in Skus)
            {
                if(!HasProduct(localSku, products))
                {
                    string error =
                        $"SKU {localSku} in the GameStaticModel has no native InApp with that SKU defined in the platform store.";
                    Debug.LogError($"#InApp# {error}");
                    ErrorEvent errorEvent = new ErrorEvent("SKU_MISSING_INAPP", ErrorEvent.ESeverity.Debug, error);
                    _analyticsProvider.SendEvent(errorEvent);
                }
            }

            return true;
        }

        /// <summary>
        /// Looks for an exact, case-sensitive match in the required SKU array.
        /// </summary>
        private bool HasLocalSku(string productId)
        {
            foreach(var sku in Skus)
            {
                if(sku == productId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Scans the loaded products' sku values one by one instead of looking up a dictionary key.
        /// </summary>
        private bool HasInApp(string sku)
        {
            foreach(var nativeInApp in nativeInApps.Values)
            {
                if(nativeInApp.sku == sku)
                    return true;
            }

            return false;
        }

        private bool HasProduct(string sku, List<IAPProduct> products)
        {
            foreach(var inAppProduct in products)
            {
                if(inAppProduct.productId == sku)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Keys whose static model lookup returns null are skipped, and SKUs are de-duplicated by
        /// the entry's sku. For example, keys "a" and "b" whose entries both have sku "x" produce
        /// the single entry "x".
        /// </summary>
        private string[] GenerateListOfRequiredSkus()
        {
            List<string> skus = new List<string>();
            foreach(string sku in _gameStaticModel.InApps)
            {
                InAppStaticModel inApp = _gameStaticModel.GetInApp(sku);
                if(inApp == null)
                    continue;

                if(skus.Contains(inApp.sku))
                    continue;

                skus.Add(inApp.sku);
            }

            return skus.ToArray();
        }
        
        /// <summary>
        /// Data events use the path InApps/Data, with the label as the event name, or the product
        /// id in SendInAppReceivedAnalytic.
        /// </summary>
        private void SendInAppDataRequestAnalytic()
        {
            string category = "InApps";
            string action = "Data";
            string label = "REQUESTED";

            DesignEvent dataRequested = new DesignEvent(label, null, new[] {category, action});
            analyticsProvider.SendEvent(dataRequested);
        }
        
        private void SendInAppDataReceivedAnalytic()
        {
            string category = "InApps";
            string action = "Data";
            string label = "RECEIVED_OK";

            DesignEvent dataReceived = new DesignEvent(label, null, new[] {category, action});
            analyticsProvider.SendEvent(dataReceived);
        }
        
        private void SendInAppReceivedAnalytic(string productId)
        {
            string category = "InApps";
            string action = "Data";

            DesignEvent inAppReceived = new DesignEvent(productId, null, new[] {category, action});
            analyticsProvider.SendEvent(inAppReceived);
        }

        private void SendInAppDataErrorAnalytic(int tryCount)
        {
            string category = "InApps";
            string action = "Data";
            string label = "RECEIVED_FAILED";

            Dictionary<string, string> parameters = new()
            {
                {"tries", tryCount.ToString()}
            };

            DesignEvent dataError = new DesignEvent(label, parameters, new[] {category, action});
            analyticsProvider.SendEvent(dataError);
        }

        /// <summary>
        /// Called after each valid list with the rebuilt nativeInApps, so the subclass can act on
        /// the loaded products.
        /// </summary>
        protected abstract void OnInAppsDataReceived(Dictionary<string, NativeInApp> products);
    }
}
