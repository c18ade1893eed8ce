/*
 * Runs a native store purchase with retries and reports each step to analytics, while subclasses
 * do the store-specific work in DoPurchase. Purchase resets the attempt count and calls
 * ForcePurchase, which calls DoPurchase and starts WaitForPurchase. The subclass sets
 * lastPurchaseResult to IN_PROCESS, and later to SUCCESS, ERROR or CANCEL from its store
 * callbacks. WaitForPurchase polls that field every frame and retries on ERROR while attempts
 * remain; otherwise it sends the final analytic, re-enables the restart manager's minimized check
 * and calls the caller's callback. Initialize must run before Purchase, because Purchase reads
 * settings.
 */
using System.Collections;
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using zaltanix.kernel;
using Zaltanix.Core.Analytics;
using Zaltanix.Frameworks.Assertion.Systems;
using UnityEngine;
using Zenject;

namespace zaltanix.inapp
{
    public abstract class NativeInAppSystem : MonoBehaviour, INativeInAppSystem
    {
        [HideInInspector] public InAppSettings settings { get; protected set; }

        public Dictionary<string, NativeInApp> nativeInApps { get; protected set; }

        public Dictionary<string, INativeSubscription> nativeSubcriptions { get; protected set; }

        /// <summary>
        /// RequestInAppsData sets this to false, and only subclasses set it back to true once
        /// product data has arrived.
        /// </summary>
        public bool areNativeInAppsLoaded { get; protected set; }

        /// <summary>
        /// Holds the state of the current or last purchase; Initialize starts it at ERROR, and
        /// Purchase refuses to start while it is IN_PROCESS.
        /// </summary>
        public PURCHASE_RESULT lastPurchaseResult { get; protected set; }

        public string receipt { get; protected set; }

        public string signature { get; protected set; }

        public ObscuredBool isTestAccount { get; protected set; }

        public string[] Skus { get; protected set; }

        /// <summary>
        /// Attempts made for the current purchase: Purchase zeroes it, and each ForcePurchase adds
        /// one before calling DoPurchase.
        /// </summary>
        private int _tries;
        private string _lastPurchaseSku;
        /// <summary>
        /// Shared with subclasses: Purchase resets it to the initial delay, and the Prime31
        /// subclass also grows it between product data retries.
        /// </summary>
        protected float _retryDelay;
        private Coroutine _waitForPurchaseCoroutine;
        private OnPurchase _purchaseCallback;

        [Inject] private RestartManager _restartManager;
        [Inject] protected IAnalyticsProvider analyticsProvider;

        public virtual void Initialize()
        {
            Debug.Log("#InApp# Initialize");

            // Dependencies are resolved only on the first call, so calling Initialize again keeps
            // the loaded dictionaries. analyticsProvider is replaced by the project container's
            // binding, overriding the injected value.
            if(nativeInApps == null)
            {
                var dicontainer = ProjectContext.Instance.Container;
                settings = dicontainer.Resolve<InAppSettings>();
                analyticsProvider = dicontainer.Resolve<IAnalyticsProvider>();
                nativeInApps = new Dictionary<string, NativeInApp>();
                nativeSubcriptions = new Dictionary<string, INativeSubscription>();
            }

            lastPurchaseResult = PURCHASE_RESULT.ERROR;
        }

        public virtual void RequestInAppsData()
        {
            Debug.Log("#InApp# RequestInAppsData");

            areNativeInAppsLoaded = false;
        }

        public void Purchase(string sku, OnPurchase newPurchaseCallback)
        {
            // A second call while a purchase is pending is dropped, and its callback is never
            // called.
            if(lastPurchaseResult == PURCHASE_RESULT.IN_PROCESS)
                return;

            SendInAppPurchaseStartAnalytic(sku);

            // Only the latest callback is kept, and retries reuse _lastPurchaseSku.
            _purchaseCallback = newPurchaseCallback;
            _tries = 0;
            _retryDelay = settings.initialRetryDelay;
            _lastPurchaseSku = sku;
            ForcePurchase(sku);
        }

        protected IEnumerator RetryRequestInAppsData(float time)
        {
            yield return new WaitForSeconds(time);
            RequestInAppsData();
        }

        protected void ForcePurchase(string productId)
        {
            Debug.Log("ForcePurchase productId: " + productId);

            _tries++;
            // The minimized check stays disabled from the first attempt until one frame after the
            // final result is delivered.
            _restartManager.isMinimizedCheckDisabled = true;
            SendInAppPurchaseTryAnalytic(productId, _tries);
            DoPurchase(productId);

            // Any earlier wait coroutine is stopped before a new one starts, so only one
            // WaitForPurchase follows the attempt just made.
            StopWaitForPurchase();
            _waitForPurchaseCoroutine = StartCoroutine(WaitForPurchase());
        }

        private IEnumerator WaitForPurchase()
        {
            // If DoPurchase already set a final result synchronously, this loop exits at once and
            // the result is handled in the same frame.
            while(lastPurchaseResult == PURCHASE_RESULT.IN_PROCESS)
                yield return null;

            // Retries while _tries is at most maxPurchaseTries, which gives maxPurchaseTries + 1
            // attempts in all. With maxPurchaseTries 2, attempt 1 leaves _tries at 1 and retries,
            // and attempt 2 leaves it at 2 and retries. Attempt 3 leaves it at 3, and that failure
            // is final. SUCCESS and CANCEL never retry.
            if(lastPurchaseResult == PURCHASE_RESULT.ERROR &&
               _tries <= settings.maxPurchaseTries)
            {
                ForcePurchase(_lastPurchaseSku);
            }
            else
            {
                switch(lastPurchaseResult)
                {
                    case PURCHASE_RESULT.SUCCESS:
                        SendInAppPurchaseSuccessAnalytic(_lastPurchaseSku);
                        break;
                    case PURCHASE_RESULT.ERROR:
                        SendInAppPurchaseFailedAnalytic(_lastPurchaseSku);
                        break;
                    case PURCHASE_RESULT.CANCEL:
                        SendInAppPurchaseCanceledAnalytic(_lastPurchaseSku);
                        break;
                }

                Debug.Log("purchase receipt: " + receipt + ", key: " + signature);

                // The coroutine yields one frame before clearing the flag, so the callback below
                // runs while the check is still disabled.
                StartCoroutine(WaitAndEnableMinimizedCheck());

                if(_purchaseCallback != null)
                {
                    _purchaseCallback(lastPurchaseResult);
                }
            }

            Debug.Log("Purchase finished");
        }

        private IEnumerator WaitAndEnableMinimizedCheck()
        {
            yield return null;
            _restartManager.isMinimizedCheckDisabled = false;
        }

        private void StopWaitForPurchase()
        {
            if(_waitForPurchaseCoroutine != null)
            {
                StopCoroutine(_waitForPurchaseCoroutine);
                _waitForPurchaseCoroutine = null;
            }
        }

        /// <summary>
        /// Every client-side event uses the SKU as the event name and the path
        /// InApps/Client/&lt;label&gt;; only the Try event adds the attempt count.
        /// </summary>
        private void SendInAppPurchaseStartAnalytic(string sku)
        {
            string category = "InApps";
            string action = "Client";
            string label = "Start";

            Dictionary<string, string> parameters = new()
            {
                {"sku", sku}
            };

            DesignEvent inAppPurchaseStarted = new DesignEvent(sku, parameters, new[] {category, action, label});
            analyticsProvider.SendEvent(inAppPurchaseStarted);
        }

        private void SendInAppPurchaseTryAnalytic(string sku, int tries)
        {
            string category = "InApps";
            string action = "Client";
            string label = "Try";

            Dictionary<string, string> parameters = new()
            {
                {"sku", sku},
                {"tries", tries.ToString()}
            };

            DesignEvent inAppPurchaseTry = new DesignEvent(sku, parameters, new[] {category, action, label});
            analyticsProvider.SendEvent(inAppPurchaseTry);
        }

        private void SendInAppPurchaseSuccessAnalytic(string sku)
        {
            string category = "InApps";
            string action = "Client";
            string label = "Success";

            Dictionary<string, string> parameters = new()
            {
                {"sku", sku}
            };

            DesignEvent inAppPurchaseSuccess = new DesignEvent(sku, parameters, new[] {category, action, label});
            analyticsProvider.SendEvent(inAppPurchaseSuccess);
        }

        private void SendInAppPurchaseFailedAnalytic(string sku)
        {
            string category = "InApps";
            string action = "Client";
            string label = "Failed";

            Dictionary<string, string> parameters = new()
            {
                {"sku", sku}
            };

            DesignEvent inAppPurchaseFailed = new DesignEvent(sku, parameters, new[] {category, action, label});
            analyticsProvider.SendEvent(inAppPurchaseFailed);
        }

        private void SendInAppPurchaseCanceledAnalytic(string sku)
        {
            string category = "InApps";
            string action = "Client";
            string label = "Canceled";

            Dictionary<string, string> parameters = new()
            {
                {"sku", sku}
            };

            DesignEvent inAppPurchaseCanceled = new DesignEvent(sku, parameters, new[] {category, action, label});
            analyticsProvider.SendEvent(inAppPurchaseCanceled);
        }

        /// <summary>
        /// Must set lastPurchaseResult to IN_PROCESS and later to a final value. If it is never
        /// set, WaitForPurchase reads the previous result at once.
        /// </summary>
        protected abstract void DoPurchase(string productId);
    }
}
