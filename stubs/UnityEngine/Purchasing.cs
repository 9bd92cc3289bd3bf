// Stand-in for Unity IAP (UnityEngine.Purchasing): a store that answers at the end of a later frame. It
// offers the builder's products, available, at a local price, and declines every payment; only
// StandInStore, which tests call, makes it pay, cancel, fail to initialize or hold a product back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable }
    public enum InitializationFailureReason { PurchasingUnavailable }
    public enum PurchaseFailureReason { UserCancelled, PaymentDeclined, Unknown }
    public enum PurchaseProcessingResult { Complete, Pending }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product product, PurchaseFailureReason reason);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
        void ConfirmPendingPurchase(Product product);
    }

    public interface IExtensionProvider
    {
        T GetExtension<T>();
    }

    public interface IAppleExtensions
    {
        void RestoreTransactions(Action<bool> callback);
    }

    public static class AppleAppStore { public const string Name = "AppleAppStore"; }
    public static class GooglePlay { public const string Name = "GooglePlay"; }

    public class StandardPurchasingModule
    {
        public static StandardPurchasingModule Instance() => new StandardPurchasingModule();
    }

    /// <summary>The product's id in each store; this store, like Unity's fake store, uses the product id.</summary>
    public class IDs : List<KeyValuePair<string, string>>
    {
        public void Add(string id, params string[] stores) => AddRange(stores.Select(s => new KeyValuePair<string, string>(s, id)));
    }

    public class ConfigurationBuilder
    {
        internal readonly List<string> ids = new List<string>();
        public static ConfigurationBuilder Instance(StandardPurchasingModule module) => new ConfigurationBuilder();
        public ConfigurationBuilder AddProduct(string id, ProductType type, IDs storeIDs) { ids.Add(id); return this; }
    }

    public class ProductDefinition
    {
        public string id { get; internal set; }
        public string storeSpecificId => id;
    }

    public class ProductMetadata
    {
        public string localizedPriceString { get; internal set; }
        public string isoCurrencyCode { get; internal set; }
    }

    public class Product
    {
        public ProductDefinition definition { get; } = new ProductDefinition();
        public ProductMetadata metadata { get; } = new ProductMetadata();
        public bool availableToPurchase { get; internal set; }
        public string transactionID { get; internal set; }
        public string receipt { get; internal set; }
    }

    public class ProductCollection
    {
        public Product[] all { get; internal set; }
        public Product WithID(string id) => all.FirstOrDefault(p => p.definition.id == id);
    }

    public class PurchaseEventArgs
    {
        public Product purchasedProduct { get; internal set; }
    }

    public static class UnityPurchasing
    {
        /// <summary>Prices go up in tiers of one dollar in the order the products were added.</summary>
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            bool fail = StandInStore.failNextInitialize;
            string unavailable = StandInStore.unavailableNext;
            StandInStore.failNextInitialize = false;
            StandInStore.unavailableNext = null;
            var store = new Store { listener = listener, products = new ProductCollection() };
            store.products.all = builder.ids.Select((id, i) => new Product { availableToPurchase = id != unavailable,
                definition = { id = id }, metadata = { localizedPriceString = "$" + i + ".99", isoCurrencyCode = "USD" } }).ToArray();
            StandIn.Later(() =>
            {
                if (fail) listener.OnInitializeFailed(InitializationFailureReason.PurchasingUnavailable);
                else listener.OnInitialized(store, store);
            });
        }
    }

    internal class Store : IStoreController, IExtensionProvider
    {
        internal IStoreListener listener;
        public ProductCollection products { get; internal set; }

        /// <summary>This store has no platform extensions.</summary>
        public T GetExtension<T>() => default;

        public void InitiatePurchase(Product product)
        {
            string transaction = StandInStore.payNextTransaction, receipt = StandInStore.payNextReceipt;
            bool cancel = StandInStore.cancelNext;
            StandInStore.payNextTransaction = null;
            StandInStore.cancelNext = false;
            StandIn.Later(() =>
            {
                if (transaction != null) StandInStore.Deliver(listener, product, transaction, receipt);
                else listener.OnPurchaseFailed(product, cancel ? PurchaseFailureReason.UserCancelled : PurchaseFailureReason.PaymentDeclined);
            });
        }

        public void ConfirmPendingPurchase(Product product)
        {
            StandInStore.Confirmed.Add(product.transactionID);
            StandInStore.unfinished.RemoveAll(u => u.transaction == product.transactionID);
        }
    }

    /// <summary>Test only: what the stand-in store answers next. Without these calls it declines every payment.</summary>
    public static class StandInStore
    {
        internal static bool failNextInitialize, cancelNext;
        internal static string unavailableNext, payNextTransaction, payNextReceipt;
        internal static readonly List<(IStoreListener listener, Product product, string transaction, string receipt)> unfinished =
            new List<(IStoreListener, Product, string, string)>();
        private static int transactions;

        /// <summary>The transaction ids given to ConfirmPendingPurchase, oldest first.</summary>
        public static readonly List<string> Confirmed = new List<string>();

        public static void FailNextInitialize() { failNextInitialize = true; }
        public static void UnavailableAtNextInitialize(string productId) { unavailableNext = productId; }
        public static void CancelNextPurchase() { cancelNext = true; }

        /// <summary>The next purchase is paid with a fresh transaction id, which this returns, and a fresh receipt unless one is given.</summary>
        public static string PayNextPurchase(string receipt = null)
        {
            payNextTransaction = "T" + ++transactions;
            payNextReceipt = receipt ?? "receipt-" + payNextTransaction;
            return payNextTransaction;
        }

        /// <summary>The store reports its paid transactions not yet finished again, at the end of a later frame.</summary>
        public static void RedeliverUnfinished()
        {
            StandIn.Later(() => unfinished.ToList().ForEach(u => Deliver(u.listener, u.product, u.transaction, u.receipt)));
        }

        /// <summary>A Pending result leaves the transaction unfinished until ConfirmPendingPurchase.</summary>
        internal static void Deliver(IStoreListener listener, Product product, string transaction, string receipt)
        {
            product.transactionID = transaction;
            product.receipt = receipt;
            unfinished.RemoveAll(u => u.transaction == transaction);
            if (listener.ProcessPurchase(new PurchaseEventArgs { purchasedProduct = product }) == PurchaseProcessingResult.Pending)
                unfinished.Add((listener, product, transaction, receipt));
        }
    }
}
