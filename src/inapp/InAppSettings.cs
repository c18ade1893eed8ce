namespace zaltanix.inapp
{
    public class InAppSettings
    {
        public float initialRetryDelay = 2f;
        public float delayPerAditionalRetry = 2f;
        public int maxPurchaseTries = 3;
        public bool enableLibraryLogs;
        public string googlePlayPublicKey = string.Empty;
    }
}
