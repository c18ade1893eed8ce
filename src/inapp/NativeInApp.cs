namespace zaltanix.inapp
{
    public class NativeInApp
    {
        public string sku { get; }
        public string price { get; }
        public string currencyCode { get; }

        public NativeInApp(string sku, string title, string description, string price, string currencySymbol,
                           string currencyCode, float priceValue)
        {
            this.sku = sku;
            this.price = price;
            this.currencyCode = currencyCode;
        }
    }
}
