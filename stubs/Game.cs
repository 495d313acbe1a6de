// Stand-in for the game: Amaya's relic shop, the merchant overlay and the managers they call,
// doing the game's own flow as the plug-in's patches see it (a week's cooldown after a sale
// included). Fields keep the names and types that the patches bind; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SuperFantasyKingdom
{
    public enum ResourceType { Gold }

    public struct ResourceAmount
    {
        public ResourceType type;
        public int amount;
        public ResourceAmount(ResourceType type, int amount) { this.type = type; this.amount = amount; }
    }

    public class Relic
    {
        private readonly string identifier;
        private readonly Sprite icon;
        /// <summary>The price in the first week.</summary>
        public readonly int price;

        public Relic(string identifier, int price)
        {
            this.identifier = identifier; this.price = price;
            icon = new Sprite { name = identifier };
        }

        public string GetIdentifier() { return identifier; }
        public Sprite GetIcon() { return icon; }
    }

    /// <summary>The day counts from 1; a week is seven days.</summary>
    public static class TimeManager
    {
        public static int Day = 1;
        public static int Week => (Day - 1) / 7;
    }

    /// <summary>The catalog of every relic.</summary>
    public sealed class AddressablesManager
    {
        public static AddressablesManager Instance = new();
        public readonly Dictionary<string, Relic> relics = new();
        public Relic GetRelic(string id) { return relics.TryGetValue(id, out Relic relic) ? relic : null; }
    }

    /// <summary>The run's relics.</summary>
    public sealed class RelicManager
    {
        public static RelicManager Instance = new();
        private readonly Dictionary<string, Relic> owned = new();
        public IEnumerable<string> Owned => owned.Keys;
        public Relic GetRelic(string id) { return owned.TryGetValue(id, out Relic relic) ? relic : null; }
        public bool CanAddRelic(string id) { return !owned.ContainsKey(id); }
        public void AddRelic(Relic relic) { owned[relic.GetIdentifier()] = relic; }
    }

    public sealed class ResourceManager
    {
        public static ResourceManager Instance = new();
        public readonly Dictionary<ResourceType, int> amounts = new();

        public int GetResourceAvailableAmount(ResourceType type, bool includeReserved)
        {
            return amounts.TryGetValue(type, out int amount) ? amount : 0;
        }

        public string GetResourcesTitle(ResourceType type, int amount) { return type.ToString(); }

        public bool CanBeBuilt(ResourceAmount[] costs)
        {
            return costs.All(cost => GetResourceAvailableAmount(cost.type, true) >= cost.amount);
        }

        public void Spend(ResourceAmount[] costs)
        {
            foreach (ResourceAmount cost in costs)
                amounts[cost.type] = GetResourceAvailableAmount(cost.type, true) - cost.amount;
        }
    }

    public sealed class RaceManager
    {
        public static RaceManager Instance = new();
        private readonly Dictionary<ResourceType, Sprite> icons = new();

        public Sprite GetResourceIcon(ResourceType type)
        {
            if (!icons.TryGetValue(type, out Sprite icon)) icons[type] = icon = new Sprite { name = type.ToString() };
            return icon;
        }
    }
}

namespace SuperFantasyKingdom.Clickable
{
    public class BuildingObjectShop
    {
        public int m_Rerolls;
        /// <summary>The day on which a shop closed by a sale opens again; 0 when open.</summary>
        public int m_Cooldown;
        public int[] m_Sold = new int[3];
        public List<string> m_Options = new();
        public bool m_Interactable = true;
        protected string m_Description = "";

        public List<int> SaveData() { return new List<int> { m_Rerolls, m_Cooldown, m_Sold[0], m_Sold[1], m_Sold[2] }; }

        public string GetDescription() { return m_Description; }

        /// <summary>A sale: the slot is sold and the shop closes until the next week.</summary>
        public void Callback(int slot, ResourceAmount[] costs)
        {
            m_Sold[slot] = 1;
            m_Cooldown = (TimeManager.Week + 1) * 7 + 1;
            SetInteractable(false, false);
        }

        /// <summary>Talking to the shop opens the merchant, unless the shop is closed.</summary>
        public void Talk() { if (m_Interactable) AfterDialogue(); }

        public void AfterDialogue()
        {
            UIOverlayMerchant merchant = OverlayManager.Instance.GetMerchant();
            merchant.Init(this);
            Merchant(merchant);
        }

        protected virtual void Merchant(UIOverlayMerchant merchant) { }

        public void SetInteractable(bool interactable, bool instant) { m_Interactable = interactable; }

        /// <summary>A new day resets the rerolls and ends a cooldown that is over.</summary>
        public void NewDay()
        {
            m_Rerolls = 0;
            if (m_Cooldown == 0 || TimeManager.Day < m_Cooldown) return;
            m_Cooldown = 0;
            m_Sold = new int[3];
            SetInteractable(true, false);
        }
    }

    public class BuildingRelicShop : BuildingObjectShop
    {
        protected virtual int GetRandomSeedModifier() { return 0; }

        /// <summary>
        /// Draws a relic of the pool that the run may take and the open merchant does not offer
        /// yet, the same for the same seed, reroll count and draw.
        /// </summary>
        public Relic GetRelic()
        {
            if (m_Options.Count == 0) throw new InvalidOperationException("The shop has no relic to offer.");
            List<string> chosen = OverlayManager.Instance.GetMerchant().m_ChosenRelics;
            List<string> left = m_Options.Except(chosen).Where(RelicManager.Instance.CanAddRelic).ToList();
            // Nearby seeds give alike first draws, so the seed is spread by a multiplicative hash.
            var random = new System.Random((int)(unchecked((uint)(GetRandomSeedModifier() * 1000 + m_Rerolls * 10 + chosen.Count) * 2654435761u) >> 1));
            return left.Count == 0 ? null : AddressablesManager.Instance.GetRelic(left[random.Next(left.Count)]);
        }
    }

    public sealed class BuildingAmayaShop : BuildingRelicShop
    {
        public BuildingAmayaShop()
        {
            m_Description = "Make a deal with Amaya to get a powerful relic!\nStock changes daily. You can only get one per week though, and her price changes weekly as well.";
        }

        public void OnSetData(List<int> data)
        {
            int At(int i) => i < data.Count ? data[i] : 0;
            m_Rerolls = At(0);
            m_Cooldown = At(1);
            for (int i = 0; i < 3; i++) m_Sold[i] = At(2 + i);
            SetInteractable(m_Cooldown == 0 || TimeManager.Day >= m_Cooldown, true);
        }

        protected override void Merchant(UIOverlayMerchant merchant)
        {
            merchant.m_GetRelicCallback = GetRelic;
            merchant.m_GetRelicPriceCallback = Price;
            merchant.GenerateRelics(true);
        }

        private bool CanAddRelic(Relic relic) { return RelicManager.Instance.CanAddRelic(relic.GetIdentifier()); }

        protected override int GetRandomSeedModifier() { return TimeManager.Day * 31; }

        private ResourceAmount[] Price(Relic relic)
        {
            return new[] { new ResourceAmount(ResourceType.Gold, relic.price + 10 * TimeManager.Week) };
        }
    }
}

namespace SuperFantasyKingdom.UI
{
    using SuperFantasyKingdom.Clickable;

    public class UIOverlayBase : MonoBehaviour { }

    public class UIRelicDetails : MonoBehaviour
    {
        public bool IsActive() { return gameObject.activeSelf; }
    }

    public class UIHeader : MonoBehaviour { }

    public class OverlayManager : MonoBehaviour
    {
        public static OverlayManager Instance { get; private set; }
        public UIOverlayBase m_CurrentlyOpen;
        public UIRelicDetails relicDetails;
        public UIOverlayMerchant merchant;

        private void Awake() { Instance = this; }

        public UIOverlayMerchant GetMerchant() { return merchant; }

        /// <summary>A back press closes the relic details first, unless it is forced.</summary>
        public void Cancel(bool force)
        {
            if (!force && relicDetails.IsActive()) relicDetails.gameObject.SetActive(false);
            else if (m_CurrentlyOpen != null) {
                m_CurrentlyOpen.gameObject.SetActive(false);
                m_CurrentlyOpen = null;
            }
        }
    }

    public class UICard : MonoBehaviour
    {
        public bool m_CanBeClicked;
        internal Action transaction;

        public void Callback() { transaction?.Invoke(); }
    }

    public class UICardRelic : UICard
    {
        public string m_RelicIdentifier;
        public Image icon;
    }

    /// <summary>
    /// The overlay is reused by every shop. Cards go under Panel/Cards and their prices, in the
    /// same order, under Panel/BuyButtons.
    /// </summary>
    public class UIOverlayMerchant : UIOverlayBase
    {
        public Func<Relic> m_GetRelicCallback;
        public Func<Relic, ResourceAmount[]> m_GetRelicPriceCallback;
        public List<string> m_ChosenRelics = new();
        private BuildingObjectShop m_Shop;

        public void Init(BuildingObjectShop shop)
        {
            m_Shop = shop;
            ClearCards();
            gameObject.SetActive(true);
            OverlayManager.Instance.m_CurrentlyOpen = this;
        }

        private void ClearCards()
        {
            foreach (string row in new[] { "Panel/Cards", "Panel/BuyButtons" })
                foreach (Transform child in transform.Find(row)) Destroy(child.gameObject);
        }

        public void GenerateRelics(bool reroll)
        {
            if (reroll) {
                m_ChosenRelics.Clear();
                for (int i = 0; i < 3; i++) {
                    string id = m_GetRelicCallback()?.GetIdentifier();
                    if (id != null && !m_ChosenRelics.Contains(id)) m_ChosenRelics.Add(id);
                }
            }
            for (int i = 0; i < 3; i++) {
                Relic relic = i < m_ChosenRelics.Count ? AddressablesManager.Instance.GetRelic(m_ChosenRelics[i]) : null;
                if (relic == null) AddSold(-1, false);
                else AddRelic(relic, m_GetRelicPriceCallback(relic), i, true, true);
            }
        }

        public GameObject AddRelic(Relic relic, ResourceAmount[] costs, int id, bool animate, bool interactable)
        {
            UICardRelic card = NewCard<UICardRelic>("Relic");
            card.m_RelicIdentifier = relic.GetIdentifier();
            card.m_CanBeClicked = true;
            card.icon = new GameObject("Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            card.icon.transform.SetParent(card.transform, false);
            card.icon.sprite = relic.GetIcon();
            // The transaction: the price is charged, the relic joins the run, the shop is told of
            // the sale, and the merchant closes.
            card.transaction = () => {
                ResourceManager.Instance.Spend(costs);
                RelicManager.Instance.AddRelic(relic);
                m_Shop.Callback(id, costs);
                Cancel();
            };
            AddBuyButton(card, costs);
            return card.gameObject;
        }

        public GameObject AddSold(int id, bool animate)
        {
            UICard card = NewCard<UICard>("Sold");
            AddBuyButton(card, Array.Empty<ResourceAmount>());
            return card.gameObject;
        }

        private T NewCard<T>(string name) where T : UICard
        {
            var made = new GameObject(name, typeof(RectTransform));
            made.transform.SetParent(transform.Find("Panel/Cards"), false);
            return made.AddComponent<T>();
        }

        public Transform AddBuyButton(UICard spawned, ResourceAmount[] costs)
        {
            Transform row = transform.Find("Panel/BuyButtons");
            var price = new GameObject("Price " + (row.childCount + 1), typeof(RectTransform), typeof(Button), typeof(CanvasGroup));
            price.transform.SetParent(row, false);
            Button button = price.GetComponent<Button>();
            button.interactable = spawned.m_CanBeClicked && ResourceManager.Instance.CanBeBuilt(costs);
            button.colors.disabledColor = new Color(.5f, .5f, .5f, .5f);
            price.GetComponent<CanvasGroup>().alpha = button.interactable ? 1f : .6f;
            var amount = new GameObject("Amount", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            amount.transform.SetParent(price.transform, false);
            amount.fontSize = 24f;
            var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            icon.transform.SetParent(price.transform, false);
            if (costs.Length > 0) {
                amount.text = " " + costs[0].amount;
                icon.sprite = RaceManager.Instance.GetResourceIcon(costs[0].type);
            }
            return price.transform;
        }

        /// <summary>The reroll button calls this with doChangeInventory set.</summary>
        public void Reroll(bool doChangeInventory, bool fromSave, bool animate, bool free)
        {
            if (doChangeInventory) m_Shop.m_Rerolls++;
            ClearCards();
            GenerateRelics(doChangeInventory);
        }

        public void Select(UICard card) { card.Callback(); }

        public void Cancel() { OverlayManager.Instance.Cancel(true); }
    }
}
