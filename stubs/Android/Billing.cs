// Stand-in for the app store's billing service: no purchase can be made here, so every
// purchase comes back unpaid.
namespace Billing
{
    public static class PurchaseClient
    {
        public static Task<bool> PurchaseAsync(string productId)
        {
            Console.WriteLine($"[Store] purchase {productId}: not paid");
            return Task.FromResult(false);
        }
    }
}
