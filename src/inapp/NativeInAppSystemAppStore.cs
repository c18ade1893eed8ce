/*
 * Buys products through the Prime31 StoreKit plugin, maps its callbacks onto the base purchase
 * result and adds native-level analytics. Initialize requests product data straight after the base
 * setup. Each DoPurchase subscribes to the success and failure events, and each handler
 * unsubscribes from both first, so one attempt yields one result.
 */
using Zaltanix.Core.Analytics;
using Prime31;

namespace zaltanix.inapp
{
    public class NativeInAppSystemAppStore : NativeInAppSystemPrime31
    {
        /// <summary>
        /// Error codes from the failure event are cast to this enum. Members without explicit
        /// values count up from zero, so PaymentCancelled is 2, while the negative members are set
        /// explicitly.
        /// </summary>
        public enum EError
        {
            Unknown,
            ClientInvalid,
            PaymentCancelled,
            PaymentInvalid,
            PaymentNotAllowed,
            ProductNotAvailable,
            PermissionDenied,
            NetworkConnectionFailed,
            PermissionRevoked,
            
            LoginCancelled = -2,
            TimedOut = -1001,
            CannotFindHost = -1003,
            CannotConnectToHost = -1004,
            NetworkConnectionLost = -1005,
            NotConnectedtoInternet = -1009,
            SecureConnectionFailed = -1200
        }

        /// <summary>
        /// SKU of the attempt in progress, kept so that the callbacks can tag their analytics.
        /// </summary>
        private string _sku;

        public override void Initialize()
        {
            base.Initialize();
            RequestInAppsData();
        }

        #region InAppSystem
        /// <summary>
        /// Setting IN_PROCESS before purchaseProduct keeps the base WaitForPurchase polling until a
        /// handler sets a final result.
        /// </summary>
        protected override void DoPurchase(string sku)
        {
            _sku = sku;
            lastPurchaseResult = PURCHASE_RESULT.IN_PROCESS;

            SendNativeInAppStartedAnalytic(sku);

            StoreKitManager.purchaseSuccessfulEvent += OnAppStorePurchaseSuccess;
            StoreKitManager.purchaseFailedEvent += OnAppStorePurchaseError;
            StoreKitBinding.purchaseProduct(sku);
        }

        private void OnAppStorePurchaseSuccess(string storeReceipt)
        {
            UnsubscribeAppStorePurchase();

            // Only the receipt is set here; signature keeps whatever value it had.
            receipt = storeReceipt;
            lastPurchaseResult = PURCHASE_RESULT.SUCCESS;
            SendNativeInAppSuccessAnalytic(_sku);
        }

        private void OnAppStorePurchaseError(int errorCode)
        {
            UnsubscribeAppStorePurchase();

            // Codes outside the enum still cast without error and fall into the ERROR branch. For
            // example, 2 becomes PaymentCancelled and gives CANCEL, so the base stops without
            // retrying. -1001 becomes TimedOut and gives ERROR, which the base retries while
            // attempts remain.
            EError error = (EError) errorCode;
            if(error == EError.PaymentCancelled || error == EError.LoginCancelled)
            {
                lastPurchaseResult = PURCHASE_RESULT.CANCEL;
                SendNativeInAppCanceledAnalytic(_sku);
            }
            else
            {
                lastPurchaseResult = PURCHASE_RESULT.ERROR;
                SendNativeInAppErrorAnalytic(_sku, error);
            }
        }

        private void UnsubscribeAppStorePurchase()
        {
            StoreKitManager.purchaseSuccessfulEvent -= OnAppStorePurchaseSuccess;
            StoreKitManager.purchaseFailedEvent -= OnAppStorePurchaseError;
        }

        /// <summary>
        /// Nothing extra is done with the loaded products; the Prime31 base has already filled
        /// nativeInApps.
        /// </summary>
        protected override void OnInAppsDataReceived(System.Collections.Generic.Dictionary<string, NativeInApp> products)
        {
        }
        #endregion

        /// <summary>
        /// Native events use the product id as the event name, with the path
        /// InApps/Native/&lt;label&gt; and no parameters.
        /// </summary>
        private void SendNativeInAppStartedAnalytic(string productId)
        {
            string category = "InApps";
            string action = "Native";
            string label = "Started";
            
            DesignEvent nativeInAppStarted = new DesignEvent(productId, null, new[] {category, action, label});
            analyticsProvider.SendEvent(nativeInAppStarted);
        }

        private void SendNativeInAppSuccessAnalytic(string productId)
        {
            string category = "InApps";
            string action = "Native";
            string label = "Success";

            DesignEvent nativeInAppSuccess = new DesignEvent(productId, null, new[] {category, action, label});
            analyticsProvider.SendEvent(nativeInAppSuccess);
        }

        private void SendNativeInAppCanceledAnalytic(string productId)
        {
            string category = "InApps";
            string action = "Native";
            string label = "Canceled";

            DesignEvent nativeInAppCanceled = new DesignEvent(productId, null, new[] {category, action, label});
            analyticsProvider.SendEvent(nativeInAppCanceled);
        }

        /// <summary>
        /// A failure sends two events: an ErrorEvent keyed FAILED_INAPP_&lt;sku&gt; that carries
        /// the error name, then the design event.
        /// </summary>
        private void SendNativeInAppErrorAnalytic(string sku, EError error)
        {
            string log = $"Failed to purchase {_sku} with error: {error}";
            ErrorEvent errorEvent = new ErrorEvent($"FAILED_INAPP_{sku}", ErrorEvent.ESeverity.Info, log);
            analyticsProvider.SendEvent(errorEvent);
            
            string category = "InApps";
            string action = "Native";
            string label = "Failed";

            DesignEvent nativeInAppFailed = new DesignEvent(sku, null, new[] {category, action, label});
            analyticsProvider.SendEvent(nativeInAppFailed);
        }
    }
}
