using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;

namespace zaltanix.inapp
{
    public enum PURCHASE_RESULT
    {
        IN_PROCESS,
        SUCCESS,
        ERROR,
        CANCEL
    }

    public delegate void OnPurchase(PURCHASE_RESULT result);

    public interface INativeInAppSystem
    {
        Dictionary<string, NativeInApp> nativeInApps { get; }
        bool areNativeInAppsLoaded { get; }
        string receipt { get; }
        ObscuredBool isTestAccount { get; }

        void Initialize();
        void Purchase(string sku, OnPurchase newPurchaseCallback);
    }
}
