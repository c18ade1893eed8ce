namespace zaltanix.inapp
{
    public class NativeInApp
    {
        public string sku { get; }
        public string title { get; }
        public string description { get; }
        public string price { get; }
        public string currencySymbol { get; }
        public string currencyCode { get; }
        public float priceValue { get; }

        public NativeInApp(string sku, string title, string description, string price, string currencySymbol,
                           string currencyCode, float priceValue)
        {
            this.sku = sku;
            this.title = title;
            this.description = description;
            this.price = price;
            this.currencySymbol = currencySymbol;
            this.currencyCode = currencyCode;
            this.priceValue = priceValue;
        }
    }
}
