// Stand-in for Plugin.InAppBilling: a store in which nothing has been bought. A purchase finds no
// product and returns null, a restore finds no purchase. Only a test may add to Purchases (the
// store's record of this account's purchases); nothing in the app or the host does.
namespace Plugin.InAppBilling;

public enum ItemType
{
    InAppPurchase,
    Subscription,
}

public enum PurchaseState
{
    Unknown,
    Purchased,
    Canceled,
    Pending,
}

public enum PurchaseError
{
    GeneralError,
}

public class InAppBillingPurchaseException : Exception
{
    public InAppBillingPurchaseException(PurchaseError error) : base(error.ToString())
    {
        PurchaseError = error;
    }

    public PurchaseError PurchaseError { get; }
}

public class InAppBillingPurchase
{
    public string ProductId { get; set; }

    public ItemType ItemType { get; set; }

    public PurchaseState State { get; set; }

    public string PurchaseToken { get; set; }

    public DateTime TransactionDateUtc { get; set; }

    public bool? IsAcknowledged { get; set; }
}

public interface IInAppBilling
{
    Task<bool> ConnectAsync(bool enablePendingPurchases);

    Task DisconnectAsync();

    Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType);

    Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);

    Task FinalizePurchaseAsync(string[] transactionIdentifiers);
}

public class InAppBillingImplementation : IInAppBilling
{
    /// <summary>
    /// The store's purchases for this account: empty, so the app stays unpaid.
    /// </summary>
    public List<InAppBillingPurchase> Purchases { get; } = new List<InAppBillingPurchase>();

    public Task<bool> ConnectAsync(bool enablePendingPurchases) => Task.FromResult(true);

    public Task DisconnectAsync() => Task.CompletedTask;

    /// <summary>
    /// Returns the account's purchase of that product, or null: this store sells nothing itself.
    /// </summary>
    public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType) =>
        Task.FromResult(Purchases.FirstOrDefault(p => p.ProductId == productId && p.ItemType == itemType));

    public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType) =>
        Task.FromResult<IEnumerable<InAppBillingPurchase>>(Purchases.Where(p => p.ItemType == itemType).ToList());

    public Task FinalizePurchaseAsync(string[] transactionIdentifiers)
    {
        foreach (var purchase in Purchases.Where(p => transactionIdentifiers.Contains(p.PurchaseToken)))
            purchase.IsAcknowledged = true;
        return Task.CompletedTask;
    }
}

public static class CrossInAppBilling
{
    static readonly Lazy<IInAppBilling> implementation = new Lazy<IInAppBilling>(() => new InAppBillingImplementation());

    public static IInAppBilling Current => implementation.Value;
}
