using TopDown.Progression;

namespace TopDown.UI
{
    public sealed partial class BossRushShopPanel
    {
        // Same text and number formatting as the level-up cards. A card with no localised
        // description shows none.
        private static string LocalizedDescription(BossRushLoadoutStore.CardInfo info)
        {
            return UpgradeRewardController.LocalizedDescription(info.Type, info.Magnitude, string.Empty);
        }
    }
}
