namespace TopDown.Progression
{
    /// <summary>
    /// Static request holder so a menu button can tell the scene controller
    /// which mode to start without pre-loading a variable onto the controller.
    /// Consume-once.
    /// </summary>
    public static class GameModeSelection
    {
        public static bool BossRushRequested { get; set; }
        public static bool TutorialRequested { get; set; }

        /// <summary>
        /// Reading clears the flag, so a request applies to exactly one start and later starts fall
        /// back to normal.
        /// </summary>
        public static bool ConsumeBossRushRequest()
        {
            var requested = BossRushRequested;
            BossRushRequested = false;
            return requested;
        }

        public static bool ConsumeTutorialRequest()
        {
            var requested = TutorialRequested;
            TutorialRequested = false;
            return requested;
        }
    }
}
