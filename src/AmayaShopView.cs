/*
 * Adjusts the merchant overlay used for this shop. It marks bought cards with the relic icon and
 * the paid price, and it makes dimmed, unaffordable prices readable with a shortfall line. It also
 * shifts the header clear of a ledger strip added by another plugin, and it picks the initial
 * focus for keyboard or controller. Open must run first: it caches the overlay's children by path
 * and enables the component, and LateUpdate then works from those cached references each frame.
 * ChooseFocusAfterRefresh opens a short window in which LateUpdate selects a target, and OnDisable
 * undoes the header shift.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AmayaWithoutCooldown
{
    internal sealed class AmayaShopView : MonoBehaviour
    {
        /// <summary>
        /// Reflected accessor for the overlay manager's private currently-open field, exposed for
        /// other classes.
        /// </summary>
        internal static readonly AccessTools.FieldRef<OverlayManager, UIOverlayBase> CurrentOverlay =
            AccessTools.FieldRefAccess<OverlayManager, UIOverlayBase>("m_CurrentlyOpen");
        /// <summary>
        /// Reflected relic-details panel; CanBackOut refuses while it is active.
        /// </summary>
        private static readonly AccessTools.FieldRef<OverlayManager, UIRelicDetails> Details =
            AccessTools.FieldRefAccess<OverlayManager, UIRelicDetails>("relicDetails");
        /// <summary>
        /// Reflected icon image of a relic card, darkened by ShowUnavailable.
        /// </summary>
        private static readonly AccessTools.FieldRef<UICardRelic, Image> RelicIcon =
            AccessTools.FieldRefAccess<UICardRelic, Image>("icon");
        /// <summary>
        /// ReadablePrice acts only on a price group whose alpha is about this value, and raises it
        /// to the readable alpha below.
        /// </summary>
        private const float NativeDimAlpha = 0.6f;
        private const float ReadableDimAlpha = 0.9f;

        private UIOverlayMerchant merchant;
        private Transform buys;
        private Button reroll, cancel;
        private RectTransform header;
        private TMP_Text title;
        private Transform resources;
        private RectTransform strip;
        private CanvasGroup stripGroup;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so ClearLedger allocates nothing per frame.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// How far the header currently sits below its original position; a positive value means it
        /// has been moved down.
        /// </summary>
        private float offset;
        /// <summary>
        /// Focus state. chooseFocus keeps the window open, keepReroll prefers the reroll button,
        /// focusUntil is the unscaled deadline, and the last two record a footer fallback placed
        /// while no buy was usable.
        /// </summary>
        private bool chooseFocus;
        private bool keepReroll;
        private float focusUntil;
        private GameObject fallbackFocus;
        private bool placedFallback;

        /// <summary>
        /// Dresses a card as already bought. It returns early unless the identifier resolves to a
        /// relic carrying that same identifier. The icon comes from the run's own relic when it has
        /// one, and from the catalogue relic otherwise.
        /// </summary>
        internal static void ShowPurchased(UIOverlayMerchant merchant, GameObject card,
            string identifier, ResourceAmount? paid, Func<Relic, ResourceAmount[]> quote)
        {
            if (string.IsNullOrEmpty(identifier)) return;
            Relic relic = AddressablesManager.Instance.GetRelic(identifier);
            if (relic == null || relic.GetIdentifier() != identifier) return;
            Relic run = RelicManager.Instance.GetRelic(identifier);
            Sprite icon = run != null && run.GetIdentifier() == identifier ? run.GetIcon() : relic.GetIcon();
            if (icon != null)
            {
                var made = new GameObject("Purchased relic", typeof(RectTransform), typeof(Image));
                Image image = made.GetComponent<Image>();
                image.transform.SetParent(card.transform, false);
                image.sprite = icon;
                image.preserveAspect = true;
                image.raycastTarget = false;
                image.color = new Color(.82f, .82f, .82f);
                // Anchors form a box in the card's upper middle (34–66% wide, 63–85% high), and
                // zero offsets make the image fill exactly that box.
                RectTransform r = image.rectTransform;
                r.anchorMin = new Vector2(.34f, .63f);
                r.anchorMax = new Vector2(.66f, .85f);
                r.offsetMin = r.offsetMax = Vector2.zero;
            }
            // The price is the paid amount if given; otherwise it is taken from the quote only
            // when the quote has exactly one entry. For example, paid null and a quote of one
            // amount of 40 gives spent 40 and the text " 40".
            ResourceAmount[] quoted = paid == null && quote != null ? quote(relic) : null;
            ResourceAmount? spent = paid ?? (quoted != null && quoted.Length == 1 ? (ResourceAmount?)quoted[0] : null);
            if (spent == null || spent.Value.amount < 0) return;
            Transform row = merchant.transform.Find("Panel/BuyButtons");
            if (row == null || row.childCount == 0) return;
            // The last child of the buy row is the price that gets rewritten.
            Transform price = row.GetChild(row.childCount - 1);
            CanvasGroup group = price.GetComponent<CanvasGroup>();
            Button button = price.GetComponent<Button>();
            TMP_Text amount = price.Find("Amount")?.GetComponent<TMP_Text>();
            Image priceIcon = price.Find("Icon")?.GetComponent<Image>();
            if (group == null || button == null || amount == null || priceIcon == null) return;
            amount.text = " " + spent.Value.amount;
            amount.color = new Color32(241, 226, 202, 255);
            priceIcon.sprite = RaceManager.Instance.GetResourceIcon(spent.Value.type);
            ColorBlock colors = button.colors;
            colors.disabledColor = new Color32(91, 62, 54, 255);
            button.colors = colors;
            // Turning off raycasts keeps the sold price from being clicked while it is shown at
            // full opacity.
            group.blocksRaycasts = false;
            group.alpha = 1f;
        }

        /// <summary>
        /// Does anything only when ReadablePrice succeeds and the card exists. It then darkens the
        /// relic icon to 66%, and for a single positive cost it adds a line with the shortfall.
        /// </summary>
        internal static void ShowUnavailable(UICardRelic card, ResourceAmount[] costs, Transform price)
        {
            if (!ReadablePrice(price.GetComponent<Button>(), price.GetComponent<CanvasGroup>()) ||
                card == null) return;
            Image icon = RelicIcon(card);
            if (icon != null) icon.color *= new Color(.66f, .66f, .66f, 1f);
            if (costs == null || costs.Length != 1 || costs[0].amount <= 0) return;
            // The shortfall is the cost minus the stock on hand. A cost of 50 with 32 available
            // gives 18 and the text "-18 " followed by the resource title; 0 or less adds no line.
            int missing = costs[0].amount -
                ResourceManager.Instance.GetResourceAvailableAmount(costs[0].type, true);
            TMP_Text amount = price.Find("Amount")?.GetComponent<TMP_Text>();
            if (missing <= 0 || amount == null) return;
            var line = new GameObject("Price shortfall",
                typeof(RectTransform), typeof(LayoutElement));
            // Ignoring layout keeps the price's layout group from repositioning the extra line.
            line.GetComponent<LayoutElement>().ignoreLayout = true;
            var shortfall = line.AddComponent<TextMeshProUGUI>();
            RectTransform bar = shortfall.rectTransform;
            bar.SetParent(price, false);
            // The line is anchored to the price's bottom edge and offset 1 to 25 units below it,
            // so it sits just under the price.
            bar.anchorMin = new Vector2(0f, 0f);
            bar.anchorMax = new Vector2(1f, 0f);
            bar.offsetMin = new Vector2(0f, -25f);
            bar.offsetMax = new Vector2(0f, -1f);
            shortfall.font = amount.font;
            // Capped at 17; auto-sizing can shrink the text down to 10 so long titles fit without
            // wrapping.
            shortfall.fontSize = Mathf.Min(17f, amount.fontSize);
            shortfall.alignment = TextAlignmentOptions.Center;
            shortfall.color = new Color32(255, 205, 151, 255);
            shortfall.raycastTarget = false;
            shortfall.enableWordWrapping = false;
            shortfall.enableAutoSizing = true;
            shortfall.fontSizeMin = 10f;
            shortfall.fontSizeMax = shortfall.fontSize;
            shortfall.text = "-" + missing + " " +
                ResourceManager.Instance.GetResourcesTitle(costs[0].type, missing);
        }

        /// <summary>
        /// Caches the overlay parts by path; any that are missing stay null and the helpers skip
        /// them. Enabling the component starts LateUpdate, and the focus window opens without a
        /// reroll preference.
        /// </summary>
        internal void Open()
        {
            merchant = GetComponent<UIOverlayMerchant>();
            buys = transform.Find("Panel/BuyButtons");
            reroll = transform.Find("Panel/Buttons/Reroll/Button")?.GetComponent<Button>();
            cancel = transform.Find("Panel/Buttons/Cancel/Button")?.GetComponent<Button>();
            header = transform.Find("HeaderContainer") as RectTransform;
            title = header?.Find("Header")?.GetComponent<TMP_Text>();
            // The resources panel is looked up only when that other plugin is loaded; otherwise
            // ClearLedger returns at once.
            if (Chainloader.PluginInfos.ContainsKey("sfk.daybook"))
                resources = FindObjectOfType<UIHeader>()?.transform.Find("PanelResources");
            enabled = true;
            ChooseFocusAfterRefresh(false);
        }

        /// <summary>
        /// Returns false unless the button exists, is not interactable, and its group is still at
        /// the native dim. After a success the alpha is 0.9, so a repeated call returns false
        /// instead of stacking the change. The disabled colour is made opaque, so only the group
        /// alpha dims the price.
        /// </summary>
        private static bool ReadablePrice(Button button, CanvasGroup group)
        {
            if (button == null || group == null ||
                !Mathf.Approximately(group.alpha, NativeDimAlpha) ||
                button.IsInteractable()) {
                return false;
            }
            ColorBlock colors = button.colors;
            Color disabled = colors.disabledColor;
            disabled.a = 1f;
            colors.disabledColor = disabled;
            button.colors = colors;
            group.alpha = ReadableDimAlpha;
            return true;
        }

        internal void ChooseFocusAfterRefresh(bool afterReroll)
        {
            chooseFocus = true; keepReroll = afterReroll; placedFallback = false; fallbackFocus = null;
            // Unscaled time keeps the 1.3-second window running even when the game's time scale is
            // zero.
            focusUntil = Time.unscaledTime + 1.3f;
        }

        /// <summary>
        /// Returns the first usable buy card in hierarchy order, or null when none can be pressed.
        /// </summary>
        private GameObject FirstBuy()
        {
            if (buys != null) {
                foreach (Transform child in buys) if (Usable(child.gameObject)) return child.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Prefers the reroll button, then cancel, and returns null when neither is usable.
        /// </summary>
        private GameObject Footer()
        {
            if (!Usable(reroll?.gameObject)) return Usable(cancel?.gameObject) ? cancel.gameObject : null;
            return reroll.gameObject;
        }

        /// <summary>
        /// Usable means active in the hierarchy, inside this overlay, and carrying an enabled,
        /// interactable Button.
        /// </summary>
        private bool Usable(GameObject obj)
        {
            return obj != null && obj.activeInHierarchy && obj.transform.IsChildOf(transform) &&
                obj.GetComponent<Button>() is { isActiveAndEnabled: true } b && b.IsInteractable();
        }

        /// <summary>
        /// True only while this view is enabled, the relic details panel is closed, and cancel can
        /// be pressed.
        /// </summary>
        internal bool CanBackOut()
        {
            return isActiveAndEnabled && !Details(OverlayManager.Instance).IsActive() &&
                Usable(cancel?.gameObject);
        }

        /// <summary>
        /// Requires the cached resources panel and a visible title. The strip and its canvas group
        /// are looked up lazily, and the lookup repeats while the strip is still not found.
        /// </summary>
        private void ClearLedger()
        {
            if (resources == null || title == null || !title.isActiveAndEnabled) return;
            if (strip == null) {
                strip = resources.Find("Daybook/Daily changes") as RectTransform;
                stripGroup = strip?.GetComponentInParent<CanvasGroup>();
            }
            float value = 0f;
            // A strip that is inactive, or hidden by a zero-alpha group, leaves value at 0, so the
            // header returns to place.
            if (strip != null && strip.gameObject.activeInHierarchy &&
                (stripGroup == null || stripGroup.alpha > 0f)) {
                Transform local = header.parent;
                strip.GetWorldCorners(corners);
                // Corners 0 and 2 are the strip's bottom-left and top-right, converted like the
                // title bounds into the header parent's space.
                Vector3 stripMin = local.InverseTransformPoint(corners[0]);
                Vector3 stripMax = local.InverseTransformPoint(corners[2]);
                Bounds bounds = title.textBounds;
                Vector3 titleMax = local.InverseTransformPoint(title.transform.TransformPoint(bounds.max));
                Vector3 titleMin = local.InverseTransformPoint(title.transform.TransformPoint(bounds.min));
                // Measured positions already include the shift, so adding offset recovers the
                // unshifted title. For example, an unshifted title top at 100 over a strip bottom
                // at 90 gives 100 − 90 + 4 = 14, and the header moves down 14 with a 4-unit gap.
                if (titleMin.x < stripMax.x && titleMax.x > stripMin.x && titleMin.y + offset < stripMax.y)
                    value = Mathf.Max(0f, titleMax.y + offset - stripMin.y + 4f);
            }
            SetOffset(value);
        }

        private void SetOffset(float value)
        {
            // Changes under .01 don't move the header, which avoids jitter; the offset then keeps
            // the shift the header has, so small changes add up until they move it.
            if (header != null && Mathf.Abs(value - offset) > .01f) {
                // Moves by the difference. Going from offset 14 to value 0 raises the header 14
                // and restores its original place.
                header.anchoredPosition += Vector2.up * (offset - value);
                offset = value;
            }
        }

        /// <summary>
        /// Runs each frame after the game's own updates: keeps the header clear of the ledger and,
        /// while the focus window is open, places the focus once a target can be pressed.
        /// </summary>
        private void LateUpdate()
        {
            ClearLedger();
            if (!chooseFocus) return;
            EventSystem events = EventSystem.current;
            // The window closes without a selection when there is no event system or the deadline
            // has passed.
            if (events == null || Time.unscaledTime > focusUntil) { chooseFocus = false; return; }
            // After a reroll the focus stays on reroll while it can be pressed; otherwise it goes
            // to the first usable buy.
            GameObject target = keepReroll && Usable(reroll?.gameObject) ? reroll.gameObject : FirstBuy();
            if (target != null) {
                // The target replaces the fallback only while the player has left the selection on
                // it.
                if (!placedFallback || events.currentSelectedGameObject == fallbackFocus) events.SetSelectedGameObject(target);
                // The window ends once a target exists, even if the player had moved the selection
                // off the fallback.
                chooseFocus = false;
            }
            else if (!placedFallback && (fallbackFocus = Footer()) != null) {
                // The footer is placed once, while no buy can be pressed yet.
                events.SetSelectedGameObject(fallbackFocus);
                placedFallback = true;
            }
        }

        /// <summary>
        /// Removes any header shift when the overlay is disabled.
        /// </summary>
        private void OnDisable() { SetOffset(0f); }
    }
}
