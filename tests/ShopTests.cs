/*
 * These tests drive the boss-rush shop by clicking rows at fixed screen positions. They check
 * buying cards, equipping them into slots, unlocking and upgrading slots, buying rush lives and
 * the two-press reset. Balances and the loadout are seeded through prefs and read back from the
 * on-screen labels. The first test restarts the game from the saved prefs to check that everything
 * persists.
 */
using Xunit;

namespace TopDown.Tests
{
    public class ShopTests
    {
        /// <summary>From the main menu to the shop: Shop is the third entry.</summary>
        private static readonly string OpenShop = "5\n" + Ui.Press("S", "S", "Enter");

        // Row centres on the screen (x 400): card i at 569 - 34 i, then Rush Life, the four slots, Reset.
        private static string ClickCard(int i) => Ui.Click(400, 569 - 34 * i);
        /// <summary>
        /// Directly below card 9 (569 − 34·9 = 263): 263 − 34 = 229.
        /// </summary>
        private static readonly string ClickRushLife = Ui.Click(400, 229);
        /// <summary>
        /// Slot 0 sits at 187, 42 below Rush Life, and slot 3 sits at 85.
        /// </summary>
        private static string ClickSlot(int i) => Ui.Click(400, 187 - 34 * i);
        /// <summary>
        /// 42 below slot 3 (85 − 42 = 43).
        /// </summary>
        private static readonly string ClickReset = Ui.Click(400, 43);

        [Fact]
        public void BuyEquipUnlockAndBuyALifeThenSeeItAllAtTheNextStart()
        {
            string saved;
            // Starts with 500 souls and nothing owned.
            using (var game = new Game(prefsJson: Ui.Prefs(("meta.souls", 500))))
            {
                // Card 0 costs 30 souls: 500 − 30 = 470.
                game.Play(OpenShop + ClickCard(0));
                Assert.Equal("Souls: 470", Ui.Text("Canvas/Souls"));
                Assert.Contains("✓ Owned", Ui.Text("Row_Card_0/Label"));
                Assert.Equal("+12% movement speed.", Ui.Text("DetailCard/CardDesc"));

                // Clicking a card already owned enters slot-picking mode instead of buying it
                // again.
                game.Play(ClickCard(0));
                Assert.StartsWith("Pick a slot", Ui.Text("BossRushShopPanel/Hint"));
                game.Play(ClickSlot(0));
                Assert.Contains("Light Feet", Ui.Text("Row_Slot_0/Label"));

                // Clicking locked slot 2 unlocks it for 400 souls: 470 − 400 = 70.
                game.Play(ClickSlot(1));
                Assert.Equal("Souls: 70", Ui.Text("Canvas/Souls"));
                Assert.StartsWith("Slot 2 · Lv 1 · Empty", Ui.Text("Row_Slot_1/Label"));

                // Card 9 costs 75 souls and only 70 are left, so the purchase is refused and the
                // balance is unchanged.
                game.Play(ClickCard(9));
                Assert.Equal("Souls: 70", Ui.Text("Canvas/Souls"));
                Assert.Contains("75 souls", Ui.Text("Row_Card_9/Label"));

                // The first rush life costs 25 souls (70 → 45); its label then shows the next
                // price of 40.
                game.Play(ClickRushLife);
                Assert.Equal("Souls: 45", Ui.Text("Canvas/Souls"));
                saved = game.Prefs;
            }

            // The new game reads the prefs written by the first one.
            using var next = new Game(prefsJson: saved);
            next.Play(OpenShop);
            Assert.Equal("Souls: 45", Ui.Text("Canvas/Souls"));
            Assert.Contains("Slot 1", Ui.Text("Row_Card_0/Label"));
            Assert.StartsWith("Slot 1 · Lv 1 · <color=#73D9FF>Light Feet</color>", Ui.Text("Row_Slot_0/Label"));
            Assert.StartsWith("Slot 2 · Lv 1 · Empty", Ui.Text("Row_Slot_1/Label"));
            Assert.Contains("40</color> souls (owned: 1)", Ui.Text("Row_RushLife_0/Label"));
        }

        [Theory]
        [InlineData(3, "-0.08s dodge cooldown.")]
        [InlineData(7, "Perfect parries deal 1 damage back to the attacker.")]
        [InlineData(6, "Counter hits leave a patch of fire that burns enemies.")]
        public void TheDetailCardShowsTheLocalizedDescriptionWithItsMagnitude(int card, string description)
        {
            using var game = new Game();
            // Only hovering, no click; for card 3 the pointer sits at y = 569 − 102 = 467.
            game.Play(OpenShop + $"1 Mouse=400,{569 - 34 * card}\n");
            Assert.Equal(description, Ui.Text("DetailCard/CardDesc"));
        }

        [Fact]
        public void PricesRiseAndEveryRefusalLeavesTheBalance()
        {
            // 64 souls and 4 crystals to begin with.
            using var game = new Game(prefsJson: Ui.Prefs(("meta.souls", 64), ("meta.crystals", 4)));
            // The first life costs 25 (64 → 39); the second would cost 40, more than 39, so it is
            // refused.
            game.Play(OpenShop + ClickRushLife + ClickRushLife);
            Assert.Equal("Souls: 39", Ui.Text("Canvas/Souls"));
            Assert.Contains("40</color> souls (owned: 1)", Ui.Text("Row_RushLife_0/Label"));

            // Slot 2's unlock costs 400 souls; slot 3's costs 3 crystals, then slot 1's upgrade 2 more than are left.
            Assert.Contains("400</color> souls", Ui.Text("Row_Slot_1/Label"));
            // The slot 2 unlock (400 souls) is refused. Slot 3 opens for 3 crystals (4 → 1). Slot
            // 1's upgrade is refused, leaving it at Lv 1.
            game.Play(ClickSlot(1) + ClickSlot(2) + ClickSlot(0));
            Assert.Equal("Souls: 39", Ui.Text("Canvas/Souls"));
            Assert.Equal("Crystals: 1", Ui.Text("Canvas/Crystals"));
            Assert.StartsWith("Slot 2 · Locked", Ui.Text("Row_Slot_1/Label"));
            Assert.StartsWith("Slot 3 · Lv 1", Ui.Text("Row_Slot_2/Label"));
            Assert.StartsWith("Slot 1 · Lv 1", Ui.Text("Row_Slot_0/Label"));
        }

        [Fact]
        public void AnOwnedCardGoesOnlyIntoAnUnlockedSlotAndEscapeLeavesTheChoice()
        {
            // Slot levels [1,0,0,0] leave only slot 1 unlocked, and -1 marks an empty slot.
            string loadout = "{\"rushLives\":0,\"purchased\":[2],\"slotLevels\":[1,0,0,0],\"equipped\":[-1,-1,-1,-1]}";
            using var game = new Game(prefsJson: Ui.Prefs(("meta.bossrush.loadout", loadout)));
            // Slot 4 is still locked, so the pick is refused and picking mode stays on.
            game.Play(OpenShop + ClickCard(0) + ClickSlot(3));
            Assert.StartsWith("Slot 4 · Locked", Ui.Text("Row_Slot_3/Label"));
            Assert.StartsWith("Pick a slot", Ui.Text("BossRushShopPanel/Hint"));

            // The mouse moves off every row first, so hovering cannot move the highlight before
            // Escape.
            game.Play("1 Mouse=10,700\n" + Ui.Press("Escape"));
            Assert.StartsWith("Enter — buy", Ui.Text("BossRushShopPanel/Hint"));
            Assert.EndsWith("Row_Card_0", Ui.Highlighted("BossRushShopPanel"));
            Assert.Contains("Empty", Ui.Text("Row_Slot_0/Label"));
        }

        [Fact]
        public void ResetWipesOnlyOnASecondPressWithinThreeSeconds()
        {
            string loadout = "{\"rushLives\":2,\"purchased\":[2],\"slotLevels\":[1,0,0,0],\"equipped\":[2,-1,-1,-1]}";
            // Seeded balances and a loadout with a life, a card and an equipped slot, all of which
            // the reset must clear.
            using var game = new Game(prefsJson: Ui.Prefs(("meta.souls", 100), ("meta.crystals", 2), ("meta.bossrush.loadout", loadout)));
            game.Play(OpenShop + ClickReset);
            Assert.Contains("Are you sure?", Ui.Text("Row_Reset_0/Label"));
            // Waiting 190 frames lets the confirmation lapse, so the label returns to its plain
            // text.
            game.Play("190\n");
            Assert.Equal("Reset progress (testing)", Ui.Text("Row_Reset_0/Label"));

            // This press only re-arms the confirmation; the balance is untouched until the second
            // press.
            game.Play(ClickReset);
            Assert.Equal("Souls: 100", Ui.Text("Canvas/Souls"));
            game.Play(ClickReset);
            Assert.Equal("Souls: 0", Ui.Text("Canvas/Souls"));
            Assert.Equal("Crystals: 0", Ui.Text("Canvas/Crystals"));
            Assert.Contains("30 souls", Ui.Text("Row_Card_0/Label"));
            Assert.Contains("(owned: 0)", Ui.Text("Row_RushLife_0/Label"));
            // No meta key of any kind remains in the prefs.
            Assert.DoesNotContain("meta.", game.Prefs);
        }
    }
}
