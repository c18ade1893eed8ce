/*
 * Buys products through the Prime31 Google Play billing plugin, on top of the shared Prime31
 * product loading. Initialize only subscribes to the billing support events, and product data is
 * requested once billing is reported as supported. Each purchase subscribes to the result events,
 * and each handler unsubscribes first. Products are consumed both after a purchase and whenever
 * product data loads.
 */
using System.Collections.Generic;
using System.Linq;
using CodeStage.AntiCheat.ObscuredTypes;
using zaltanix.corebase;
using Zaltanix.Core.Analytics;
using Zaltanix.Frameworks.Assertion.Systems;
using Prime31;
using UnityEngine;
using Zenject;

namespace zaltanix.inapp
{
    public class NativeInAppSystemGooglePlay : NativeInAppSystemPrime31
    {
        [Inject] private IAssertionSystem _assertion;

        public override void Initialize()
        {
            base.Initialize();

            if(settings.enableLibraryLogs)
                GoogleIAB.enableLogging(true);

            GoogleIABManager.billingSupportedEvent += OnGooglePlayBillingSupported;
            GoogleIABManager.billingNotSupportedEvent += OnGooglePlayBillingNotSupported;
        }

        private void OnGooglePlayBillingSupported()
        {
            RequestInAppsData();
        }

        /// <summary>
        /// The assertion's condition is true only for empty error text, so any reported error fails
        /// it and the text goes into its message.
        /// </summary>
        private void OnGooglePlayBillingNotSupported(string error)
        {
            _assertion.IsTrue(string.IsNullOrEmpty(error), "InApp purchase not supported. Error: " + error, EErrorMode.OnFalse);
        }

        #region InAppSystem

        protected override void DoPurchase(string sku)
        {
            lastPurchaseResult = PURCHASE_RESULT.IN_PROCESS;
            GoogleIABManager.purchaseSucceededEvent += OnGooglePlayPurchaseSuccess;
            GoogleIABManager.purchaseFailedEvent += OnGooglePlayPurchaseError;
            GoogleIAB.purchaseProduct(sku);
        }

        public void OnGooglePlayPurchaseSuccess(GooglePurchase _purchase)
        {
            UnsubscribeGooglePlayPurchase();

            // The purchased product is consumed at once, so the same SKU can be bought again.
            GoogleIAB.consumeProduct(_purchase.productId);
            receipt = _purchase.originalJson;
            signature = _purchase.signature;

            // An empty orderId is treated as a purchase by a test account.
            if(string.IsNullOrEmpty(_purchase.orderId))
                isTestAccount = true;
            else
                isTestAccount = false;

            lastPurchaseResult = PURCHASE_RESULT.SUCCESS;
        }

        public void OnGooglePlayPurchaseError(string g, int responseCode)
        {
            UnsubscribeGooglePlayPurchase();
            // Only failure text containing "response: -1002" counts as ERROR, which the base can
            // retry. Every other failure becomes CANCEL, whatever responseCode holds.
            if(g.Contains("response: -1002"))
                lastPurchaseResult = PURCHASE_RESULT.ERROR;
            else
                lastPurchaseResult = PURCHASE_RESULT.CANCEL;
        }

        private void UnsubscribeGooglePlayPurchase()
        {
            GoogleIABManager.purchaseSucceededEvent -= OnGooglePlayPurchaseSuccess;
            GoogleIABManager.purchaseFailedEvent -= OnGooglePlayPurchaseError;
        }

        protected override void OnInAppsDataReceived(Dictionary<string, NativeInApp> products)
        {
            // Every product returned with the store data is consumed each time the list loads.
            foreach(KeyValuePair<string, NativeInApp> pair in products)
            {
                NativeInApp inApp = pair.Value;

                GoogleIAB.consumeProduct(inApp.sku);
            }
        }

        #endregion
    }
}
