/*
 * Tests the loaded patch set that reworks the relic shop: its description text, purchases that
 * keep the shop usable, daily offers that persist with sold slots, and rerolls and new days that
 * refresh them. It also tests save data that keeps the stock without a cooldown. Save lists are
 * plain int lists built with Ints and Id, marked by one of the three tag constants. Older layouts
 * must still load, and malformed ones must fall back to three fresh offers. An offer is available
 * only while it is in the shop's options and not owned in RelicManager.
 */
using System.Collections.Generic;
using System.Linq;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public sealed class ShopTests : WorldTest
    {
        private const int DayTag = 0x41574301, SeedTag = 0x41574302, Tag = 0x41574303;

        [Fact]
        public void LoaderAppliesEveryPatchAndDestroyRemovesThem()
        {
            // The loader logs a ready line and applies at least ten patches; destroying the plugin
            // removes all of them, and the description reverts to its unpatched text.
            Assert.Contains("Amaya Without Cooldown is ready.", log.ToString());
            Assert.True(world.Patched() >= 10);
            Object.Destroy(world.Plugin);
            Assert.Equal(0, world.Patched());
            Assert.StartsWith("Make a deal with Amaya", world.Shop.GetDescription());
        }

        [Fact]
        public void AmayasDescriptionIsReplacedAndOtherTextStays()
        {
            Assert.Equal("Buy a relic, then return for the remaining offers.\nStock changes daily. Prices change weekly.", world.Shop.GetDescription());
            // A BuildingRelicShop created outside the world keeps an empty description, so only
            // the world's shop text is replaced.
            Assert.Equal("", new BuildingRelicShop().GetDescription());
        }

        [Fact]
        public void PurchaseChargesGrantsAndKeepsTheShopOpen()
        {
            string relic = Open()[0];
            int price = AddressablesManager.Instance.GetRelic(relic).price;
            world.Buy(1);
            // The fixture starts with 100 gold, so the charge equals the relic's price.
            Assert.Equal(100 - price, world.Gold);
            Assert.Equal(new[] { relic }, RelicManager.Instance.Owned);
            // The merchant closes after a purchase, but the shop stays interactable, with no
            // cooldown.
            Assert.False(world.MerchantOpen);
            Assert.True(world.Shop.m_Interactable);
        }

        [Fact]
        public void ReturningShowsTheSameOffersWithTheBoughtSlotSold()
        {
            world.Gold = 1000;
            string[] offers = Open();
            world.Buy(1);
            // The bought slot returns as null in place, and the other offers keep their order.
            Assert.Equal(new[] { null, offers[1], offers[2] }, Open());
            // A sold card shows the bought relic's sprite, and its price label keeps the price
            // with a leading space.
            Assert.Equal(offers[0], world.Cards.GetChild(0).Find("Purchased relic").GetComponent<Image>().sprite.name);
            Assert.Equal(" " + AddressablesManager.Instance.GetRelic(offers[0]).price, world.Prices.GetChild(0).Find("Amount").GetComponent<TMPro.TMP_Text>().text);
            world.Buy(2);
            Assert.Equal(new[] { offers[0], offers[1] }, RelicManager.Instance.Owned);
        }

        [Fact]
        public void RerollAndNewDayGiveFreshOffersAndOpeningKeepsThem()
        {
            string[] first = Open();
            world.Buy(1);
            Open();
            world.Reroll();
            string[] rerolled = world.Offers;
            Assert.NotEqual(first, rerolled);
            // A reroll gives three non-null offers that differ from the first set.
            Assert.Equal(3, rerolled.Count(id => id != null));
            world.Overlays.Cancel(true);
            Assert.Equal(rerolled, Open());
            world.Overlays.Cancel(true);
            world.NextDay();
            string[] next = Open();
            Assert.NotEqual(rerolled, next);
            Assert.Equal(3, next.Count(id => id != null));
        }

        [Fact]
        public void SaveAndLoadKeepTheStockAndTheGameSeesNoCooldown()
        {
            string[] offers = Open();
            world.Buy(2);
            List<int> saved = world.Save();
            // With slot 2 bought, index 3 holds 1 and index 5 holds Tag.
            Assert.Equal(new[] { 0, 0, 0, 1, 0, Tag }, saved.Take(6));
            world.Load(null);
            Assert.Equal(new[] { offers[0], null, offers[2] }, Open());

            // A list without any tag loads with the shop interactable and every sold flag cleared,
            // and the list itself is left unchanged.
            var native = new List<int> { 0, 9, 1, 1, 1 };
            world.Load(native);
            Assert.True(world.Shop.m_Interactable);
            Assert.Equal(new[] { 0, 0, 0 }, world.Shop.m_Sold);
            Assert.Equal(new[] { 0, 9, 1, 1, 1 }, native);
        }

        [Fact]
        public void OlderLedgersLoadAndAZeroGameCounterResetsTheStoredOne()
        {
            // Ledgers are five zeros, a tag, then the tag's own fields and the relic ids; DayTag
            // and SeedTag layouts still load next to Tag.
            world.Load(Ints(0, 0, 0, 0, 0, DayTag, 1, 0, 2, Id("gale"), Id("ember")));
            Assert.Equal(new[] { "gale", "ember" }, Open());
            world.Load(Ints(0, 0, 0, 0, 0, SeedTag, 31, 0, 1, Id("stone")));
            Assert.Equal(new[] { "stone" }, Open());
            world.Load(Ints(0, 0, 0, 0, 0, Tag, 31, 2, 1, 0, 0, Id("frost")));
            Assert.Equal(new[] { "frost" }, Open());
        }

        [Fact]
        public void MalformedLedgersGiveFreshOffers()
        {
            // Each ledger breaks its layout, such as a count of five followed by a single id;
            // every one must still yield three offers.
            var ledgers = new[] {
                Ints(0, 0, 0, 0, 0, Tag, 31, 0, 1, 0, 4, Id("frost")),
                Ints(0, 0, 0, 0, 0, Tag, 31, 0, 1, 0, 0, 0, 0, 0),
                Ints(0, 0, 0, 0, 0, SeedTag, 31, 0, 1, 9, 102, 102),
                Ints(0, 0, 0, 0, 0, SeedTag, 31, 0, 5, Id("gale")),
            };
            foreach (List<int> ledger in ledgers) {
                world.Load(ledger);
                Assert.Equal(3, Open().Count(id => id != null));
            }
        }

        [Fact]
        public void UnavailableOffersAreSoldCardsAndSuppliedRelicsKeepTheirSupplier()
        {
            string[] offers = Open();
            world.Overlays.Cancel(true);
            // Owning a relic, or removing it from the options, turns its slot into a sold null.
            RelicManager.Instance.AddRelic(AddressablesManager.Instance.GetRelic(offers[1]));
            world.Shop.m_Options.Remove(offers[2]);
            Assert.Equal(new[] { offers[0], null, null }, Open());

            world.Overlays.Cancel(true);
            world.Shop.m_Options.Clear();
            world.NextDay();
            // With no options left, a new day gives three empty slots.
            Assert.Equal(new string[3], Open());

            world.Overlays.Cancel(true);
            world.NextDay();
            // A supplied relic takes slot 1 and survives a save and load; supplying another relic
            // and then reloading leaves slot 1 empty.
            world.Supply("thorn");
            Assert.Equal("thorn", Open()[0]);
            world.Save();
            world.Load(null);
            Assert.Equal("thorn", Open()[0]);
            world.Supply("ember");
            world.Load(null);
            Assert.Null(Open()[0]);
        }
    }
}
