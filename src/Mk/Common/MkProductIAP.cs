using System.Collections.Generic;
using System.Linq;

namespace Mk.Common
{
    /// <summary>
    /// A pack of gold sold in the app stores: its master id and its id in each store, the gold and the
    /// bonus gold it gives, and what the store reported of it (availability, local price).
    /// </summary>
    public class MkProductIAP
    {
        public static readonly IReadOnlyList<MkProductIAP> AllGoldProducts = new[]
        {
            new MkProductIAP("Gold500", "ios.gold.500", "android.gold_500", 500, 0),
            new MkProductIAP("Gold1200", "ios.gold.1200", "android.gold_1200", 1000, 200),
            new MkProductIAP("Gold2800", "ios.gold.2800", "android.gold_2800", 2000, 800),
        };

        public readonly string ProductIdMaster;
        public readonly string ProductIdApple;
        public readonly string ProductIdGoogle;
        public readonly int Gold;
        public readonly int Bonus;
        private string isoCurrencyCode;

        public MkProductIAP(string ProductIdMaster, string ProductIdApple, string ProductIdGoogle, int Gold, int Bonus)
        {
            this.ProductIdMaster = ProductIdMaster;
            this.ProductIdApple = ProductIdApple;
            this.ProductIdGoogle = ProductIdGoogle;
            this.Gold = Gold;
            this.Bonus = Bonus;
        }

        public bool IsAvailableToPurchase { get; private set; }
        public string LocalizedPrice { get; private set; }
        public bool IsLocalized => LocalizedPrice != null;

        /// <summary>The gold pack with this master, Apple or Google id; null if none.</summary>
        public static MkProductIAP FindByProductId(string productId)
        {
            return AllGoldProducts.FirstOrDefault(p => p.MatchesProductId(productId));
        }

        /// <summary>True if productId is any of this product's ids; false for null.</summary>
        public bool MatchesProductId(string productId)
        {
            return productId != null && (productId == ProductIdMaster || productId == ProductIdApple || productId == ProductIdGoogle);
        }

        public void SetAvailableToPurchase(bool isAvailable)
        {
            IsAvailableToPurchase = isAvailable;
        }

        public void SetLocalizedPrice(string localizedPrice, string isoCurrencyCode)
        {
            LocalizedPrice = localizedPrice;
            this.isoCurrencyCode = isoCurrencyCode;
        }

        public override string ToString()
        {
            return $"{ProductIdMaster} {Gold}+{Bonus} {LocalizedPrice} {isoCurrencyCode}";
        }
    }
}
