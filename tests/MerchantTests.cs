/*
 * Tests the merchant overlay against the shared world fixture from WorldTest: its purchase guard,
 * how unaffordable prices are styled, which control gets keyboard focus, and where the header
 * sits. Each test sets gold or the shop's option list and opens the merchant. It then acts through
 * world helpers or card callbacks and checks gold, owned relics, whether the merchant is open and
 * what the EventSystem has selected. The helpers assume that cards, prices and world.Offers share
 * one index order. Where a change only shows on a later frame, the test steps
 * MonoBehaviour.RunFrame before asserting.
 */
using System;
using System.Linq;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public sealed class MerchantTests : WorldTest
    {
        /// <summary>
        /// Card places are one-based, so place 1 is child 0 of the cards container.
        /// </summary>
        private UICard Card(int place) { return world.Cards.GetChild(place - 1).GetComponent<UICard>(); }
        /// <summary>
        /// The id must be among the current offers, because its index in world.Offers picks the
        /// matching price child.
        /// </summary>
        private Transform Price(string id) { return world.Prices.GetChild(Array.IndexOf(world.Offers, id)); }
        private GameObject Focus => EventSystem.current.currentSelectedGameObject;
        private GameObject Footer(string button) { return world.Merchant.transform.Find("Panel/Buttons/" + button + "/Button").gameObject; }

        [Fact]
        public void UnaffordableClickIsRefused()
        {
            // Ten gold is expected to be too little for the first offer, so the click must leave
            // gold, owned relics and the open merchant unchanged.
            world.Gold = 10;
            Open();
            world.Buy(1);
            Assert.Equal(10, world.Gold);
            Assert.Empty(RelicManager.Instance.Owned);
            Assert.True(world.MerchantOpen);
        }

        [Fact]
        public void GuardRefusesStaleChangedUnaffordableAndRepeatedCallbacks()
        {
            world.Gold = 1000;
            Open();
            // This card reference is taken before the reroll, so its callback belongs to an offer
            // that is no longer shown.
            UICard stale = Card(1);
            world.Reroll();
            stale.Callback();
            Assert.Equal(1000, world.Gold);
            Assert.True(world.MerchantOpen);

            // Once the price callback quotes one gold, the card's price no longer matches; the
            // click closes the merchant without charging anything.
            world.Merchant.m_GetRelicPriceCallback = relic => new[] { new ResourceAmount(ResourceType.Gold, 1) };
            Card(1).Callback();
            Assert.Equal(1000, world.Gold);
            Assert.False(world.MerchantOpen);

            Open();
            // Gold is dropped to zero after opening, so the card becomes unaffordable between
            // display and click.
            world.Gold = 0;
            Card(1).Callback();
            Assert.False(world.MerchantOpen);

            world.Gold = 1000;
            Open();
            // A card that was already bought is clicked again after reopening; gold must stay at
            // what was left and the merchant must stay open.
            UICard bought = Card(1);
            bought.Callback();
            int left = world.Gold;
            Open();
            bought.Callback();
            Assert.Equal(left, world.Gold);
            Assert.True(world.MerchantOpen);
        }

        [Fact]
        public void UnaffordablePriceIsReadableWithItsShortfall()
        {
            // With 32 gold, a shortfall of 18 means venom costs 50 (50 - 32 = 18), while ember is
            // expected to be affordable.
            world.Gold = 32;
            world.Shop.m_Options = new() { "venom", "ember" };
            Open();
            Transform price = Price("venom");
            // An unaffordable price is dimmed to 0.9 through its CanvasGroup, while the disabled
            // colour keeps full alpha so the text stays readable.
            Assert.Equal(0.9f, price.GetComponent<CanvasGroup>().alpha);
            Assert.Equal(1f, price.GetComponent<Button>().colors.disabledColor.a);
            // One is added because Card counts from one while the offer index counts from zero.
            var card = (UICardRelic)Card(Array.IndexOf(world.Offers, "venom") + 1);
            Assert.Equal(.66f, card.icon.color.r, 3);
            var shortfall = price.Find("Price shortfall").GetComponent<TextMeshProUGUI>();
            Assert.Equal("-18 Gold", shortfall.text);
            // The shortfall label sizes its font automatically, from 17 down to a minimum of 10.
            Assert.Equal((17f, 10f), (shortfall.fontSize, shortfall.fontSizeMin));
        }

        [Fact]
        public void NoShortfallWhenAffordableSoldOrPricedInSeveralResources()
        {
            world.Gold = 32;
            world.Shop.m_Options = new() { "venom", "ember" };
            Open();
            Assert.Equal(1f, Price("ember").GetComponent<CanvasGroup>().alpha);
            Assert.Null(Price("ember").Find("Price shortfall"));
            // Two options fill only two of the three slots, so the third price belongs to a sold
            // slot; it is dimmed but shows no shortfall.
            Transform sold = world.Prices.GetChild(2);
            Assert.Equal(0.9f, sold.GetComponent<CanvasGroup>().alpha);
            Assert.Null(sold.Find("Price shortfall"));
            // A price in two amounts gets no shortfall label, even though 50 alone exceeds the 32
            // gold; AddRelic appends it as price index 3.
            var two = new[] { new ResourceAmount(ResourceType.Gold, 50), new ResourceAmount(ResourceType.Gold, 1) };
            world.Merchant.AddRelic(AddressablesManager.Instance.GetRelic("venom"), two, -1, true, true);
            Assert.Equal(0.9f, world.Prices.GetChild(3).GetComponent<CanvasGroup>().alpha);
            Assert.Null(world.Prices.GetChild(3).Find("Price shortfall"));
        }

        [Fact]
        public void OpeningFocusesTheFirstUsableBuy()
        {
            world.Gold = 60;
            Open();
            // The expected focus is the first price whose Button is interactable with 60 gold.
            Transform first = world.Prices.Cast<Transform>().First(price => price.GetComponent<Button>().interactable);
            Assert.Same(first.gameObject, Focus);
        }

        [Fact]
        public void FocusKeepsRerollFallsBackToTheFooterAndLeavesAPlayersChoice()
        {
            Open();
            world.Reroll();
            // After a reroll, one frame is run before checking that focus is on the Reroll footer
            // button.
            MonoBehaviour.RunFrame();
            Assert.Same(Footer("Reroll"), Focus);

            world.Overlays.Cancel(true);
            // With zero gold no buy is usable, so focus falls back to Reroll.
            world.Gold = 0;
            Open();
            Assert.Same(Footer("Reroll"), Focus);
            // While focus sits on the fallback, the next frame moves it to a buy that has just
            // become usable.
            world.Prices.GetChild(0).GetComponent<Button>().interactable = true;
            MonoBehaviour.RunFrame();
            Assert.Same(world.Prices.GetChild(0).gameObject, Focus);

            world.Overlays.Cancel(true);
            // When Reroll is disabled as well, the fallback moves on to Cancel.
            Footer("Reroll").GetComponent<Button>().interactable = false;
            Open();
            Assert.Same(Footer("Cancel"), Focus);
            // A selection the player made (the header) is kept even when a buy becomes usable.
            EventSystem.current.SetSelectedGameObject(world.Header.gameObject);
            world.Prices.GetChild(0).GetComponent<Button>().interactable = true;
            MonoBehaviour.RunFrame();
            Assert.Same(world.Header.gameObject, Focus);
        }

        [Fact]
        public void HeaderMovesClearOfTheDaybookStripOnlyWhileTheViewIsOn()
        {
            Open();
            // The header sits at y 100 normally and at 76 while the daybook view is on, 24 units
            // lower.
            Assert.Equal(100f, world.Header.anchoredPosition.y);
            world.Overlays.Cancel(true);
            world.Daybook();
            Open();
            Assert.Equal(76f, world.Header.anchoredPosition.y);
            // The strip creeps down by steps too small to move the header alone.
            var strip = (RectTransform)world.Resources.Find("Daybook/Daily changes");
            // Eight steps of 1/128 move the strip down by 1/16 of a unit in total.
            for (int i = 0; i < 8; i++) {
                strip.offsetMin += Vector2.up * (-1f / 128); strip.offsetMax += Vector2.up * (-1f / 128);
                MonoBehaviour.RunFrame();
            }
            // Closing the merchant restores the header to y 100; running Init again on an open
            // merchant must leave it there too.
            world.Overlays.Cancel(true);
            Assert.Equal(100f, world.Header.anchoredPosition.y);
            Open();
            world.Merchant.Init(world.Shop);
            MonoBehaviour.RunFrame();
            Assert.Equal(100f, world.Header.anchoredPosition.y);
        }

        [Fact]
        public void BackClosesTheDetailsFirstThenTheMerchant()
        {
            Open();
            // The details panel is shown directly, so the first back action closes only it and the
            // second closes the merchant.
            world.Overlays.relicDetails.gameObject.SetActive(true);
            world.Overlays.Cancel(false);
            Assert.False(world.Overlays.relicDetails.IsActive());
            Assert.True(world.MerchantOpen);
            world.Overlays.Cancel(false);
            Assert.False(world.MerchantOpen);
        }
    }
}
