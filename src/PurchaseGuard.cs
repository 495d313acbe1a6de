/*
 * Blocks buying a relic card in this shop's merchant overlay unless the offer it was built for is
 * still the live one. When AddRelic builds a card for an overlay registered with a shop, the
 * prefix copies the price quote. The postfix then attaches a guard holding the shop, stock, view,
 * slot, relic, costs and that copy. Select and the card's Callback proceed only while Available
 * holds. A refused Callback cancels the merchant, and an allowed one marks the guard consumed, so
 * the card buys once. Cards without a guard pass through untouched.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using UnityEngine;

namespace AmayaWithoutCooldown
{
    [HarmonyPatch]
    internal sealed class PurchaseGuard
    {
        /// <summary>
        /// A weak table, so an entry does not keep its card alive.
        /// </summary>
        private static readonly ConditionalWeakTable<UICard, PurchaseGuard> Cards = new();
        private static readonly AccessTools.FieldRef<UICardRelic, string> CardIdentifier =
            AccessTools.FieldRefAccess<UICardRelic, string>("m_RelicIdentifier");
        private static readonly AccessTools.FieldRef<UICard, bool> Clickable =
            AccessTools.FieldRefAccess<UICard, bool>("m_CanBeClicked");
        /// <summary>
        /// The merchant's price callback, re-run at purchase time to compare against the quote
        /// captured when the card was built.
        /// </summary>
        private static readonly AccessTools.FieldRef<UIOverlayMerchant, Func<Relic, ResourceAmount[]>> Quote =
            AccessTools.FieldRefAccess<UIOverlayMerchant, Func<Relic, ResourceAmount[]>>("m_GetRelicPriceCallback");

        private readonly BuildingAmayaShop shop;
        private readonly UIOverlayMerchant merchant;
        private readonly OfferStock stock;
        private readonly int view, slot;
        private readonly string identifier;
        private readonly Relic relic;
        private readonly ResourceAmount[] costs, originalQuote;
        private bool consumed;

        private PurchaseGuard(BuildingAmayaShop shop, UIOverlayMerchant merchant, OfferStock stock,
            int slot, Relic relic, ResourceAmount[] costs, ResourceAmount[] originalQuote)
        {
            this.shop = shop; this.merchant = merchant; this.stock = stock; view = stock.View;
            this.slot = slot; this.relic = relic; identifier = relic.GetIdentifier();
            this.costs = costs; this.originalQuote = originalQuote;
        }

        /// <summary>
        /// Runs first so the quote is cloned before the method uses it; for overlays not owned by a
        /// shop the state is null.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.AddRelic))]
        private static void CaptureQuote(UIOverlayMerchant __instance, ResourceAmount[] costs,
            out ResourceAmount[] __state)
        {
            __state = ShopPatches.Owners.TryGetValue(__instance, out _)
                ? (ResourceAmount[])costs?.Clone() : null;
        }

        /// <summary>
        /// Runs last; it attaches a guard only when the overlay belongs to a shop that has a stock
        /// ledger and the built object is a relic card.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.AddRelic))]
        private static void Attach(UIOverlayMerchant __instance, GameObject __result,
            int id, Relic relic, ResourceAmount[] costs, ResourceAmount[] __state)
        {
            if (!ShopPatches.Owners.TryGetValue(__instance, out BuildingAmayaShop owner) ||
                __result == null || !ShopPatches.Stocks.TryGetValue(owner, out OfferStock stock)) return;
            UICardRelic card = __result.GetComponent<UICardRelic>();
            if (card == null) return;
            Track(card, owner, __instance, stock, id, relic, costs, __state);
        }

        internal static void Track(UICardRelic card, BuildingAmayaShop owner,
            UIOverlayMerchant merchant, OfferStock stock, int id, Relic relic,
            ResourceAmount[] costs, ResourceAmount[] originalQuote)
        {
            // The existing guard is removed first, because adding a key that is already present
            // throws.
            Cards.Remove(card);
            Cards.Add(card, new PurchaseGuard(owner, merchant, stock, id, relic, costs,
                originalQuote));
        }

        /// <summary>
        /// True only if the view counter is unchanged, the overlay still maps to the same shop and
        /// ledger object, and the overlay is active.
        /// </summary>
        private bool SameView()
        {
            return merchant != null && shop != null && stock.View == view &&
                ShopPatches.Owners.TryGetValue(merchant, out BuildingAmayaShop owner) &&
                owner == shop && ShopPatches.Stocks.TryGetValue(shop, out OfferStock current) &&
                current == stock && merchant.isActiveAndEnabled;
        }

        /// <summary>
        /// Every check must pass, from cheapest to most involved. Null costs skip the affordability
        /// test.
        /// </summary>
        private bool Available(UICardRelic card)
        {
            return !consumed && SameView() && Clickable(card) && stock.Matches(slot, identifier) &&
                CardIdentifier(card) == identifier &&
                stock.IsCurrent(ShopPatches.StockKey(shop), ShopPatches.RerollCount(shop)) &&
                ShopPatches.Available(shop, merchant, stock, slot, identifier) == relic &&
                QuoteMatches(Quote(merchant)(relic)) &&
                (costs == null || ResourceManager.Instance.CanBeBuilt(costs));
        }

        // Value equality, not ResourceAmount.Equals, whose exact boxed type wrongly
        // rejects valid identical arrays from a current game build.
        private bool QuoteMatches(ResourceAmount[] current)
        {
            // Two null quotes match, and exactly one null does not.
            if (current == null || originalQuote == null) return current == originalQuote;
            if (current.Length != originalQuote.Length) return false;
            for (int i = 0; i < current.Length; i++) {
                if (current[i].type != originalQuote[i].type ||
                    current[i].amount != originalQuote[i].amount) {
                    return false;
                }
            }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.Select), typeof(UICard))]
        private static bool BeforeAnimation(UICard __0)
        {
            // Returning false skips the game's Select; guarded cards are always relic cards,
            // because only Track adds them.
            return !Cards.TryGetValue(__0, out PurchaseGuard guard) ||
                guard.Available((UICardRelic)__0);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UICard), nameof(UICard.Callback))]
        private static bool BeforeTransaction(UICard __instance)
        {
            if (!Cards.TryGetValue(__instance, out PurchaseGuard guard)) return true;
            if (!guard.Available((UICardRelic)__instance)) {
                // The overlay is cancelled only for a guard that is unused and still belongs to
                // the current view, so a stale card never closes a newer overlay.
                if (!guard.consumed && guard.SameView()) guard.merchant.Cancel();
                return false;
            }
            guard.consumed = true;
            return true;
        }
    }
}
