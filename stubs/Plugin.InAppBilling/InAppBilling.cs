// Stand-in for Plugin.InAppBilling (not served here): the store answers unpaid. No purchase goes
// through and nothing is owned, unless a test's own call to Pay records that the user pays for
// the next purchase of a product.
namespace Plugin.InAppBilling;

public enum ItemType { InAppPurchase, Subscription }

public enum PurchaseState { Unknown, Purchased, Canceled, PaymentPending }

public class InAppBillingPurchase
{
    public string ProductId { get; set; }
    public string TransactionIdentifier { get; set; }
    public PurchaseState State { get; set; }
    public bool? IsAcknowledged { get; set; }
    public DateTime TransactionDateUtc { get; set; }
    internal ItemType ItemType { get; set; }
}

public interface IInAppBilling
{
    Task<bool> ConnectAsync(bool enablePendingPurchases = true);
    Task DisconnectAsync();
    Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null, string subOfferToken = null);
    Task<bool> ConsumePurchaseAsync(string productId, string transactionIdentifier);
    Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier);
    Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
}

public static class CrossInAppBilling
{
    public static IInAppBilling Current { get; } = new InAppBillingImplementation();
}

public class InAppBillingImplementation : IInAppBilling
{
    readonly HashSet<string> paying = new();
    readonly List<InAppBillingPurchase> owned = new();

    /// <summary>A test's own call: the user pays for the next purchase of this product.</summary>
    public void Pay(string productId)
    {
        lock (owned)
            paying.Add(productId);
    }

    /// <summary>A test's own call: the store forgets every purchase.</summary>
    public void ClearPurchases()
    {
        lock (owned)
        {
            paying.Clear();
            owned.Clear();
        }
    }

    /// <summary>
    /// Always true, with no store behind it, and enablePendingPurchases is ignored; the real plugin
    /// answers whether it reached the store's billing service.
    /// </summary>
    public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

    public Task DisconnectAsync() => Task.CompletedTask;

    /// <summary>
    /// The account, profile and offer arguments are ignored here, whereas the real plugin hands
    /// them to the store.
    /// </summary>
    public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null, string subOfferToken = null)
    {
        lock (owned)
        {
            Stubs.Phone.Show("store", $"purchase {productId}: {(paying.Contains(productId) ? "paid" : "unpaid")}");
            if (!paying.Remove(productId))
                return Task.FromResult<InAppBillingPurchase>(null);
            var purchase = new InAppBillingPurchase
            {
                ProductId = productId,
                TransactionIdentifier = Guid.NewGuid().ToString(),
                State = PurchaseState.Purchased,
                IsAcknowledged = false,
                TransactionDateUtc = DateTime.UtcNow,
                ItemType = itemType
            };
            owned.Add(purchase);
            return Task.FromResult(purchase);
        }
    }

    public Task<bool> ConsumePurchaseAsync(string productId, string transactionIdentifier)
    {
        lock (owned)
            return Task.FromResult(owned.RemoveAll(p => p.ProductId == productId && p.TransactionIdentifier == transactionIdentifier) > 0);
    }

    public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier)
    {
        lock (owned)
        {
            var results = new List<(string Id, bool Success)>();
            foreach (var id in transactionIdentifier)
            {
                var purchase = owned.FirstOrDefault(p => p.TransactionIdentifier == id);
                if (purchase != null)
                    purchase.IsAcknowledged = true;
                results.Add((id, purchase != null));
            }
            return Task.FromResult<IEnumerable<(string Id, bool Success)>>(results);
        }
    }

    public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
    {
        lock (owned)
            return Task.FromResult<IEnumerable<InAppBillingPurchase>>(owned.Where(p => p.ItemType == itemType).ToList());
    }
}
