/*
 * Builds a relic shop and its merchant overlay on plain GameObjects and then loads the plug-in
 * through the Chainloader, so the plug-in finds the scene already in place. The overlay's object
 * tree uses the exact names that the merchant's Find calls and State look up by path. Buy, Reroll,
 * NextDay, Supply, Daybook, Save and Load each drive one step of the shop or overlay, and State
 * reads the result back from the overlay's children. The managers' Instance fields,
 * TimeManager.Day, Chainloader.PluginInfos and the static supplied field are shared, and each new
 * World resets them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AmayaWithoutCooldown;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The host's part: the game's world built in the stand-ins (a catalog of six relics, all in
    /// Amaya's pool, day 1, 100 Gold, the merchant overlay with its layout, relic details, the
    /// resource bar, an event system) and the plug-in loaded as BepInEx loads it. The start and
    /// the tests run the same world.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Static because the Harmony postfix Supplied is static and has no World to read from; it
        /// holds the id from the latest Supply call.
        /// </summary>
        private static string supplied;
        /// <summary>
        /// The Harmony instance that owns the Supply patch; it stays null until the first Supply,
        /// and Supply and Dispose unpatch it.
        /// </summary>
        private Harmony supplier;
        /// <summary>
        /// The list from the last Save; Load falls back to it when it gets null, and it stays null
        /// until the first Save.
        /// </summary>
        private List<int> saved;
        /// <summary>
        /// Every top-level object, in creation order; Dispose destroys them in reverse, so the
        /// plug-in's root, made last, goes first.
        /// </summary>
        private readonly List<GameObject> roots = new();
        /// <summary>
        /// Load replaces the shop, so callers have to read Shop again after a load rather than keep
        /// the old reference.
        /// </summary>
        public BuildingAmayaShop Shop { get; private set; } = new();
        public readonly OverlayManager Overlays;
        public readonly UIOverlayMerchant Merchant;
        public readonly RectTransform Header;
        public readonly Transform Resources;
        public readonly BaseUnityPlugin Plugin;

        public World()
        {
            // The statics are reset before anything is built, so a new World never keeps the day,
            // relics, gold or plug-in list of an earlier one.
            TimeManager.Day = 1;
            AddressablesManager.Instance = new AddressablesManager();
            RelicManager.Instance = new RelicManager();
            ResourceManager.Instance = new ResourceManager();
            Chainloader.PluginInfos.Clear();
            string[] relics = { "ember", "frost", "venom", "gale", "stone", "thorn" };
            for (int i = 0; i < relics.Length; i++)
                AddressablesManager.Instance.relics[relics[i]] = new Relic(relics[i], 30 + 10 * i);
            Shop.m_Options.AddRange(relics);
            ResourceManager.Instance.amounts[ResourceType.Gold] = 100;

            // AddComponent sends Awake, which sets OverlayManager.Instance; the shop and merchant
            // code read that instance, so the overlay manager is made before the merchant and the
            // shop is opened.
            Overlays = Root("Overlays").AddComponent<OverlayManager>();
            Merchant = Root("Merchant").AddComponent<UIOverlayMerchant>();
            // The merchant finds Panel/Cards and Panel/BuyButtons by name, so these names have to
            // stay exactly as written.
            Transform panel = Add(Merchant.transform, "Panel"), buttons = Add(panel, "Buttons");
            Add(panel, "Cards"); Add(panel, "BuyButtons");
            Add(Add(buttons, "Reroll"), "Button", typeof(Button));
            Add(Add(buttons, "Cancel"), "Button", typeof(Button));
            Header = Add(Merchant.transform, "HeaderContainer");
            Header.anchoredPosition = new Vector2(0f, 100f);
            RectTransform title = Add(Header, "Header", typeof(TextMeshProUGUI));
            // The title's rect spans x from -100 to 100 and y from 90 to 120: the header sits at y
            // 100, plus the offsets -10 and 20.
            title.offsetMin = new Vector2(-100f, -10f); title.offsetMax = new Vector2(100f, 20f);
            // The merchant starts hidden and only a shop's Talk shows it; MerchantOpen reads this
            // flag.
            Merchant.gameObject.SetActive(false);
            Overlays.merchant = Merchant;
            Overlays.relicDetails = Root("Relic details").AddComponent<UIRelicDetails>();
            Overlays.relicDetails.gameObject.SetActive(false);
            Resources = Add(Root("Resource bar").AddComponent<UIHeader>().transform, "PanelResources");
            // The resource panel sits at y 160; Daybook places its strip relative to this point.
            Resources.localPosition = new Vector2(0f, 160f);
            Root("EventSystem").AddComponent<EventSystem>();

            // The plug-in is loaded last, when the overlay, the managers and the event system
            // already exist, on a root of its own.
            Plugin = Chainloader.Load(typeof(Plugin), Root("BepInEx_Manager"));
        }

        private GameObject Root(string name)
        {
            var made = new GameObject(name, typeof(RectTransform));
            roots.Add(made);
            return made;
        }

        private static RectTransform Add(Transform parent, string name, params Type[] types)
        {
            // A RectTransform always comes first, so the cast in the return line holds for any
            // extra types.
            var made = new GameObject(name, types.Prepend(typeof(RectTransform)).ToArray());
            made.transform.SetParent(parent, false);
            return (RectTransform)made.transform;
        }

        public bool MerchantOpen => Merchant.gameObject.activeSelf;
        /// <summary>
        /// The setter writes the amount directly and bypasses Spend.
        /// </summary>
        public int Gold { get => ResourceManager.Instance.GetResourceAvailableAmount(ResourceType.Gold, true); set => ResourceManager.Instance.amounts[ResourceType.Gold] = value; }
        public Transform Cards => Merchant.transform.Find("Panel/Cards");
        public Transform Prices => Merchant.transform.Find("Panel/BuyButtons");

        /// <summary>The offer on each card, or null on a sold card.</summary>
        public string[] Offers => Cards.Cast<Transform>().Select(card => card.GetComponent<UICardRelic>()?.m_RelicIdentifier).ToArray();

        /// <summary>Selects the card in the given place, from 1, as the player does.</summary>
        public bool Buy(int place)
        {
            // Places count from 1, so the -1 from an unparsed number fails here, and so does place
            // 4 when only 3 cards are shown.
            if (!MerchantOpen || place < 1 || place > Cards.childCount) return false;
            // A sold card is still selected, and true is returned even though its plain UICard
            // carries no transaction.
            Merchant.Select(Cards.GetChild(place - 1).GetComponent<UICard>());
            return true;
        }

        /// <summary>
        /// The flags read doChangeInventory, fromSave, animate and free: the reroll is counted and
        /// new relics are drawn, as the reroll button does.
        /// </summary>
        public void Reroll() { if (MerchantOpen) Merchant.Reroll(true, false, true, false); }

        /// <summary>
        /// The day moves on before NewDay runs, so NewDay compares the new day with the cooldown.
        /// </summary>
        public void NextDay() { TimeManager.Day++; Shop.NewDay(); }

        /// <summary>Another plug-in patches GetRelic to offer the relic, which leaves the pool.</summary>
        public void Supply(string id)
        {
            // Only one supplier patch exists at a time: the previous one is removed before a new
            // id is set.
            supplier?.UnpatchSelf();
            supplied = id;
            // Without this removal the relic could also come from the pool; with it, the relic
            // only reaches the offer through the postfix.
            Shop.m_Options.Remove(id);
            supplier = new Harmony("supplier." + id);
            supplier.Patch(AccessTools.Method(typeof(BuildingRelicShop), "GetRelic"), postfix: new HarmonyMethod(typeof(World), nameof(Supplied)));
        }

        private static void Supplied(ref Relic __result)
        {
            // GenerateRelics clears m_ChosenRelics before drawing, so its first draw is replaced
            // with the supplied relic (even a null draw), and later draws keep the shop's own
            // result once the relic is on offer. If the id is not in the catalog, GetRelic gives
            // null.
            if (!OverlayManager.Instance.GetMerchant().m_ChosenRelics.Contains(supplied))
                __result = AddressablesManager.Instance.GetRelic(supplied);
        }

        /// <summary>Loads "sfk.daybook", whose strip under the resource bar overlaps the merchant's title.</summary>
        public void Daybook()
        {
            // Only the entry is registered, so a lookup of this id in PluginInfos finds it; no
            // plug-in instance runs.
            Chainloader.PluginInfos["sfk.daybook"] = new PluginInfo();
            RectTransform strip = Add(Add(Resources, "Daybook", typeof(CanvasGroup)), "Daily changes");
            // The strip spans y from 100 to 130 (160 - 60 and 160 - 30), which overlaps the
            // title's band from 90 to 120.
            strip.offsetMin = new Vector2(-200f, -60f); strip.offsetMax = new Vector2(200f, -30f);
        }

        /// <summary>
        /// The list that is returned is also kept as the fallback for Load with no ints.
        /// </summary>
        public List<int> Save() { return saved = Shop.SaveData(); }

        /// <summary>A new shop, with the same pool, loaded from the ints or the last save.</summary>
        public bool Load(List<int> data)
        {
            if ((data ??= saved) == null) return false;
            var shop = new BuildingAmayaShop();
            // The current pool is copied into the new shop, so ids that Supply removed stay out
            // after a load.
            shop.m_Options.AddRange(Shop.m_Options);
            shop.OnSetData(data);
            Shop = shop;
            return true;
        }

        /// <summary>How many methods the plug-in still patches.</summary>
        public int Patched()
        {
            // First throws when no entry has the plug-in as its instance; the entry that Daybook
            // adds never matches Plugin.
            string id = Chainloader.PluginInfos.Values.First(info => info.Instance == Plugin).Metadata.GUID;
            // Methods are counted by patch owner, so the supplier's patch, owned by "supplier."
            // plus the id, is never counted.
            return Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(id));
        }

        public string State()
        {
            var text = new StringBuilder();
            string owned = string.Join(" ", RelicManager.Instance.Owned);
            text.Append($"day {TimeManager.Day}, gold {Gold}, relics: {(owned == "" ? "none" : owned)}, shop {(Shop.m_Interactable ? "interactable" : "closed")}, header y {Header.anchoredPosition.y}");
            if (!MerchantOpen) return text.Append(", merchant closed").ToString();
            if (Overlays.relicDetails.IsActive()) text.Append(", relic details open");
            for (int i = 0; i < Cards.childCount; i++) {
                Transform card = Cards.GetChild(i), price = Prices.GetChild(i);
                string shown = card.GetComponent<UICardRelic>()?.m_RelicIdentifier ??
                    "sold" + (card.Find("Purchased relic") is Transform image ? " (" + image.GetComponent<Image>().sprite.name + ")" : "");
                // Cards and prices are paired by index, which relies on the merchant adding one
                // price under BuyButtons for each card.
                text.Append($"\n  {i + 1}. {shown}: price \"{price.Find("Amount").GetComponent<TMP_Text>().text}\" {price.Find("Icon").GetComponent<Image>().sprite?.name}");
                text.Append($", alpha {price.GetComponent<CanvasGroup>().alpha}{(price.GetComponent<Button>().interactable ? "" : ", disabled")}");
                if (price.Find("Price shortfall") is Transform shortfall) text.Append(", shortfall " + shortfall.GetComponent<TMP_Text>().text);
            }
            GameObject focus = EventSystem.current.currentSelectedGameObject;
            // Focus is printed as parent/name, so a reroll button and a cancel button, both named
            // Button, can be told apart.
            return text.Append($"\n  focus {(focus == null ? "none" : focus.transform.parent.name + "/" + focus.name)}").ToString();
        }

        /// <summary>Destroys the plug-in first, then the rest of the world.</summary>
        public void Dispose()
        {
            // The supplier patch is removed first so that no GetRelic call after disposal runs the
            // static postfix.
            supplier?.UnpatchSelf();
            foreach (GameObject root in Enumerable.Reverse(roots)) UnityEngine.Object.Destroy(root);
        }
    }
}
