/*
 * Completes every purchase at once as a success, with an empty receipt and signature and the
 * test-account flag set. DoPurchase sets SUCCESS synchronously, so the base WaitForPurchase finds
 * a final result on its first check and calls back in the same frame.
 */
using CodeStage.AntiCheat.ObscuredTypes;

namespace zaltanix.inapp
{
    public class NativeInAppSystemOther : NativeInAppSystem
    {
        protected override void DoPurchase(string productId)
        {
            lastPurchaseResult = PURCHASE_RESULT.IN_PROCESS;
            OnPurchaseFinished(true, string.Empty);
        }

        private void OnPurchaseFinished(bool isSuccess, string message)
        {
            receipt = string.Empty;
            signature = string.Empty;
            isTestAccount = true;

            if(isSuccess)
                lastPurchaseResult = PURCHASE_RESULT.SUCCESS;
            else
                lastPurchaseResult = PURCHASE_RESULT.ERROR;
        }
    }
}
