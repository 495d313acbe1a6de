/*
 * Lets a relic shop keep one saved set of offers, so bought slots stay sold and the unbought ones
 * stay on sale when the merchant is reopened. Each shop gets an OfferStock through weak tables.
 * The stock is read from and written into the shop's save list, and it is checked when the
 * merchant overlay builds its cards, binds a card to a slot and handles a purchase. Opening the
 * merchant records which shop owns the overlay and sets the thread-static opening marker, which a
 * finalizer restores. Card generation uses that marker to tell the first build on open from a
 * later reroll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using BepInEx;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using UnityEngine;

using PluginInfo = BepInEx.PluginInfo;


namespace AmayaWithoutCooldown
{
    [HarmonyPatch]
    internal static class ShopPatches {
        /// <summary>
        /// Keyed weakly, so a shop's stock is dropped along with the shop.
        /// </summary>
        internal static readonly ConditionalWeakTable<BuildingAmayaShop, OfferStock> Stocks = new ConditionalWeakTable<BuildingAmayaShop, OfferStock>();
        /// <summary>
        /// Price paid for each sold slot index, used to redraw sold cards; it is not saved, and it
        /// is cleared whenever the stock starts a fresh set of offers.
        /// </summary>
        private static readonly ConditionalWeakTable<OfferStock, Dictionary<int, ResourceAmount>> SoldPrices = new ConditionalWeakTable<OfferStock, Dictionary<int, ResourceAmount>>();
        internal static readonly AccessTools.FieldRef<BuildingObjectShop, int> RerollCount = AccessTools.FieldRefAccess<BuildingObjectShop, int>("m_Rerolls");
        internal static readonly ConditionalWeakTable<UIOverlayMerchant, BuildingAmayaShop> Owners = new ConditionalWeakTable<UIOverlayMerchant, BuildingAmayaShop>();
        /// <summary>
        /// Shop whose Merchant call is running on this thread; the previous value travels in
        /// __state, so nested calls unwind correctly.
        /// </summary>
        [ThreadStatic] private static BuildingAmayaShop opening;
        private static readonly AccessTools.FieldRef<BuildingObjectShop, List<string>> Pool = AccessTools.FieldRefAccess<BuildingObjectShop, List<string>>("m_Options");
        private static readonly System.Reflection.MethodInfo Eligibility = AccessTools.Method(typeof(BuildingAmayaShop), "CanAddRelic");
        private static readonly System.Reflection.MethodInfo Seed = AccessTools.Method(typeof(BuildingAmayaShop), "GetRandomSeedModifier");
        private static readonly AccessTools.FieldRef<UIOverlayMerchant, Func<Relic>> Generator = AccessTools.FieldRefAccess<UIOverlayMerchant, Func<Relic>>("m_GetRelicCallback");

        /// <summary>
        /// Remove comes before Add because ConditionalWeakTable.Add throws if the key already
        /// exists.
        /// </summary>
        [HarmonyPrefix][HarmonyPatch(typeof(BuildingAmayaShop), "OnSetData")]
        private static void Load(BuildingAmayaShop __instance, ref List<int> data) {
            Stocks.Remove(__instance);
            Stocks.Add(__instance, OfferStock.Read(data, StockKey(__instance)));
            // Lists with one entry or none pass through untouched; otherwise entries 1 to 4 are
            // zeroed in a copy and the copy is padded to five, so [7,3,9] reaches the base method
            // as [7,0,0,0,0] while the caller's list is left unchanged.
            if (data.Count <= 1) return;
            data = new List<int>(data);
            for (int i = 1; i < Math.Min(5, data.Count); i++) data[i] = 0;
            while (data.Count < 5) data.Add(0);
        }
        /// <summary>
        /// Runs after the base load has restored m_Rerolls, so the stock sees the loaded counter.
        /// </summary>
        [HarmonyPostfix][HarmonyPatch(typeof(BuildingAmayaShop), "OnSetData")]
        private static void AfterLoad(BuildingAmayaShop __instance) {
            if (Stocks.TryGetValue(__instance, out OfferStock stock))
                stock.LoadedCounter(RerollCount(__instance));
        }
        [HarmonyPostfix][HarmonyPatch(typeof(BuildingObjectShop), "SaveData")]
        private static void Save(BuildingObjectShop __instance, List<int> __result) {
            if (__instance is BuildingAmayaShop shop && Stocks.TryGetValue(shop, out OfferStock stock)) stock.Write(__result);
        }

        /// <summary>
        /// Priority.First sets the owner and the marker before other prefixes on Merchant run.
        /// </summary>
        [HarmonyPrefix][HarmonyPriority(Priority.First)][HarmonyPatch(typeof(BuildingAmayaShop), "Merchant")]
        private static void Open(BuildingAmayaShop __instance, UIOverlayMerchant __0, out BuildingAmayaShop __state) {
            Owners.Remove(__0);
            Owners.Add(__0, __instance);
            __state = opening;
            opening = __instance;
        }
        /// <summary>
        /// A finalizer runs even if Merchant throws, so the outer marker is always put back.
        /// </summary>
        [HarmonyFinalizer][HarmonyPatch(typeof(BuildingAmayaShop), "Merchant")]
        private static void EndOpen(BuildingAmayaShop __state) { opening = __state; }
        /// <summary>
        /// Only the exact default text is replaced, compared after trimming and normalizing line
        /// endings and trailing spaces; any other text is kept.
        /// </summary>
        [HarmonyPostfix][HarmonyPatch(typeof(BuildingObjectShop), "GetDescription")]
        private static void ShopDescription(BuildingObjectShop __instance, ref string __result) {
            if (__instance is BuildingAmayaShop &&
                __result?.Trim().Replace("\r\n", "\n").Replace(" \n", "\n") ==
                "Make a deal with Amaya to get a powerful relic!\nStock changes daily. You can only get one per week though, and her price changes weekly as well.")
                __result = "Buy a relic, then return for the remaining offers.\nStock changes daily. Prices change weekly.";
        }
        /// <summary>
        /// The shop's seed modifier serves as the key that a saved stock is matched against.
        /// </summary>
        internal static int StockKey(BuildingAmayaShop shop) { return (int)Seed.Invoke(shop, null); }
        /// <summary>
        /// Identifies the relic generator callback as assembly/type/method, plus its Harmony patch
        /// owners sorted ordinally so the string does not depend on patch order; returns null when
        /// there is no callback.
        /// </summary>
        private static string Supplier(UIOverlayMerchant merchant) {
            System.Reflection.MethodInfo callback = Generator(merchant)?.Method;
            if (callback?.DeclaringType == null) return null;
            string id = callback.DeclaringType.Assembly.GetName().Name + "/" + callback.DeclaringType.FullName + "/" + callback.Name;
            Patches patches = Harmony.GetPatchInfo(callback);
            return patches == null
                ? id
                : id + "/" + string.Join("/", patches.Owners.OrderBy(owner => owner, StringComparer.Ordinal));
        }
        internal static Relic Available(BuildingAmayaShop shop, UIOverlayMerchant merchant, OfferStock stock, int slot, string id) {
            // A relic outside the shop's option pool is accepted only if this slot recorded the
            // same supplier that the merchant currently has.
            if (string.IsNullOrEmpty(id) || (!Pool(shop).Contains(id) && !stock.SuppliedBy(slot, Supplier(merchant)))) return null;
            Relic relic = AddressablesManager.Instance.GetRelic(id);
            // Null is returned when the relic cannot be loaded or loads under a different id;
            // callers show a sold placeholder in that case.
            if (relic == null || relic.GetIdentifier() != id) return null;
            if (!(bool)Eligibility.Invoke(shop, new object[] { relic }) || !RelicManager.Instance.CanAddRelic(id)) return null;
            return relic;
        }

        /// <summary>
        /// Priority.Last; returning false for this shop type with an empty pool skips the base
        /// GetRelic and leaves its result at the default.
        /// </summary>
        [HarmonyPrefix][HarmonyPriority(Priority.Last)][HarmonyPatch(typeof(BuildingRelicShop), "GetRelic")]
        private static bool HasOptions(BuildingRelicShop __instance, List<string> ___m_Options) {
            return !(__instance is BuildingAmayaShop) || ___m_Options.Count != 0;
        }
        [HarmonyPrefix][HarmonyPatch(typeof(UIOverlayMerchant), "GenerateRelics")]
        private static bool BeforeCards(
            UIOverlayMerchant __instance,
            ref bool reroll,
            Func<Relic, ResourceAmount[]> ___m_GetRelicPriceCallback,
            List<string> ___m_ChosenRelics,
            out OfferStock __state
        ) {
            __state = null;
            // An overlay not opened by this shop type runs the original untouched.
            if (!Owners.TryGetValue(__instance, out BuildingAmayaShop shop)) return true;
            OfferStock stock = Stocks.GetValue(shop, _ => new OfferStock());
            __state = stock;
            // Only a reroll outside the opening call advances the stock; the first build on open
            // reuses the saved offers.
            bool advance = reroll && opening != shop;
            // When there are no usable saved offers, the remembered prices are dropped and the
            // original is forced to roll new cards, which the postfix then remembers.
            if (!stock.SelectStock(StockKey(shop), RerollCount(shop), advance)) {
                SoldPrices.Remove(stock);
                reroll = true;
                return true;
            }
            // Refills m_ChosenRelics with the saved ids and clears reroll, so the list and the
            // slots line up.
            stock.RestoreOffers(___m_ChosenRelics);
            reroll = false;
            for (int i = 0; i < ___m_ChosenRelics.Count; i++) {
                string id = ___m_ChosenRelics[i];
                if (stock.IsSold(i)) {
                    // A sold slot is drawn as a sold card, with its price if one was remembered.
                    var spawned = __instance.AddSold(-1, false);
                    if (spawned != null) AmayaShopView.ShowPurchased(
                        __instance, spawned, id,
                        SoldPrices.TryGetValue(stock, out Dictionary<int, ResourceAmount> prices) &&
                        prices.TryGetValue(i, out ResourceAmount amount)
                            ? (ResourceAmount?)amount : null,
                        ___m_GetRelicPriceCallback);
                }
                else {
                    Relic relic = Available(shop, __instance, stock, i, id);
                    // An offer that can no longer be bought takes up its slot as a placeholder, so
                    // the slot indexes stay aligned.
                    if (relic == null) __instance.AddSold(-1, false);
                    else __instance.AddRelic(relic, ___m_GetRelicPriceCallback(relic), i, true, true);
                }
            }
            // Skips the original so it does not roll over the restored cards.
            return false;
        }
        /// <summary>
        /// Also runs when the prefix skipped the original; it stores whatever ids the list holds
        /// now.
        /// </summary>
        [HarmonyPostfix][HarmonyPatch(typeof(UIOverlayMerchant), "GenerateRelics")]
        private static void AfterCards(OfferStock __state, List<string> ___m_ChosenRelics) {
            __state?.Remember(___m_ChosenRelics);
        }

        [HarmonyPostfix][HarmonyPatch(typeof(UIOverlayMerchant), "AddBuyButton")]
        private static void PriceContrast(
            UIOverlayMerchant __instance, UICard spawned, ResourceAmount[] costs, Transform __result
        ) {
            // Only merchants owned by this shop type get the unavailable-price styling.
            if (Owners.TryGetValue(__instance, out _) && __result != null)
                AmayaShopView.ShowUnavailable(spawned as UICardRelic, costs, __result);
        }
        [HarmonyPrefix][HarmonyPatch(typeof(UIOverlayMerchant), "AddRelic")]
        private static bool BindSlot(
            UIOverlayMerchant __instance,
            Relic relic,
            ref int id,
            List<string> ___m_ChosenRelics,
            ref GameObject __result
        ) {
            if (!Owners.TryGetValue(__instance, out BuildingAmayaShop shop) || !Stocks.TryGetValue(shop, out OfferStock stock)) return true;
            string relicId = relic.GetIdentifier();
            // An id of -1 means the slot is found by relic id; an explicit slot that does not hold
            // this relic is left to the original.
            if (id == -1) id = ___m_ChosenRelics.IndexOf(relicId);
            else if (id < 0 || id >= ___m_ChosenRelics.Count || ___m_ChosenRelics[id] != relicId) return true;
            // Remembers who supplied a relic from outside the pool, so Available accepts it when
            // the merchant is reopened.
            if (id >= 0 && !Pool(shop).Contains(relicId)) stock.RecordSupplier(id, Supplier(__instance));
            // The original runs only for an unsold slot whose relic is still available, compared
            // by reference.
            if (id >= 0 && !stock.IsSold(id) && (object)Available(shop, __instance, stock, id, relicId) == relic) return true;
            // Any other case becomes a sold placeholder, and the original is skipped.
            __result = __instance.AddSold(-1, false);
            return false;
        }
        [HarmonyPrefix][HarmonyPatch(typeof(BuildingObjectShop), "Callback")]
        private static bool Purchased(BuildingObjectShop __instance, int __0, ResourceAmount[] __1) {
            if (!(__instance is BuildingAmayaShop shop) || !Stocks.TryGetValue(shop, out OfferStock stock)) return true;
            // A purchase repeated on a sold slot is swallowed; __0 is the slot and __1 the cost.
            if (stock.IsSold(__0)) return false;
            if (!stock.MarkSold(__0)) return true;
            // Only a single-resource cost is remembered as the price.
            if (__1 is { Length: 1 }) SoldPrices.GetOrCreateValue(stock)[__0] = __1[0];
            // Keeps the shop interactable and skips the original so the shop can be used again.
            shop.SetInteractable(true, false);
            return false;
        }

        [HarmonyPostfix][HarmonyPatch(typeof(BuildingObjectShop), "AfterDialogue")]
        private static void MerchantFocus(BuildingObjectShop __instance) {
            if (!(__instance is BuildingAmayaShop)) return;
            // The view component is added once, then reused on later opens.
            UIOverlayMerchant merchant = OverlayManager.Instance.GetMerchant();
            (merchant.GetComponent<AmayaShopView>() ?? merchant.gameObject.AddComponent<AmayaShopView>()).Open();
        }
        [HarmonyPostfix][HarmonyPatch(typeof(UIOverlayMerchant), "Reroll", new Type[] { typeof(bool), typeof(bool), typeof(bool), typeof(bool) })]
        private static void RerollFocus(UIOverlayMerchant __instance, bool doChangeInventory, bool fromSave) {
            // Only a reroll that changes the inventory and does not come from a save moves the
            // focus.
            if (!doChangeInventory || fromSave || !Owners.TryGetValue(__instance, out _)) return;
            __instance.GetComponent<AmayaShopView>()?.ChooseFocusAfterRefresh(true);
        }
        [HarmonyPrefix][HarmonyPatch(typeof(UIOverlayMerchant), "Init")]
        private static void ResetView(UIOverlayMerchant __instance) {
            // A reused overlay forgets its previous owner and view, so another merchant's cards
            // are not handled as this shop's.
            Owners.Remove(__instance);
            var view = __instance.GetComponent<AmayaShopView>();
            if (view != null) view.enabled = false;
        }
        [HarmonyPrefix][HarmonyPatch(typeof(OverlayManager), "Cancel")]
        private static bool Back(OverlayManager __instance, bool force) {
            // A cancel that is not forced closes the merchant itself when the view allows backing
            // out, and the manager's own cancel is skipped.
            if (!force && AmayaShopView.CurrentOverlay(__instance) is UIOverlayMerchant merchant &&
                merchant.GetComponent<AmayaShopView>()?.CanBackOut() == true) {
                merchant.Cancel();
                return false;
            }
            return true;
        }
    }
}
