using TopDown.Progression;

namespace TopDown.UI
{
    public sealed partial class BossRushShopPanel
    {
        // Same text and number formatting as the level-up cards. A card with no localised
        // description shows none.
        private static string LocalizedDescription(BossRushLoadoutStore.CardInfo info)
        {
            var definition = new UpgradeRewardController.UpgradeDefinition(string.Empty, string.Empty, info.Type, info.Magnitude, 0f, 1, default);
            return UpgradeRewardController.LocalizedDescription(definition);
        }
    }
}
