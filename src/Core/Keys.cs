/*
 * Declares the font family choice and the string keys under which settings are stored and read
 * back through Settings. Keys are grouped by the view that uses them. Each constant is the literal
 * stored key, so changing a value leaves settings saved under the old string unread.
 */
namespace OsmanlicaKlavye.Core
{
    /// <summary>
    /// With default enum numbering, Duz is 0 and Arabi is 1.
    /// </summary>
    public enum OttomanFontFamily
    {
        Duz,
        Arabi,
    }

    /// <summary>Settings key names.</summary>
    public static class Keys
    {
        /// <summary>
        /// BackgroundAgent.Sync registers the scheduled task only when this is true.
        /// </summary>
        public const string SetupCompleted = "setupCompleted";
        public const string SelectedLayout = "selectedLayout";
        public const string Appearance = "appearance";
        public const string DeveloperMode = "developerMode";
        /// <summary>
        /// When true, Updater.FindNewer also accepts appcast items on the test channel.
        /// </summary>
        public const string TestUpdates = "testUpdates";
        /// <summary>
        /// Updater.FeedUrl reads the appcast address from this; without it the address in the code
        /// is used.
        /// </summary>
        public const string UpdateFeedUrl = "updateFeedUrl";

        // Writing view
        public const string WritingDraft = "writingDraft";
        public const string WritingFont = "writingFont";
        public const string WritingSize = "writingSize";
        public const string WritingShowsKeyboard = "writingShowsKeyboard";
        public const string WritingSeparated = "writingSeparated";
        public const string WritingUnicode = "writingUnicode";

        // Training view
        public const string TrainingShowsKeyboard = "trainingShowsKeyboard";
        public const string TrainingShowsReading = "trainingShowsReading";

        // Test view
        public const string TestShowsKeyboard = "testShowsKeyboard";
        public const string TestShowsReading = "testShowsReading";

        // Practice view
        public const string PracticeDuration = "practiceDuration";
        public const string PracticeLevel = "practiceLevel";
        public const string PracticePageMode = "practicePageMode";

        // Fonts
        public const string FontsManaged = "fontsManaged";
        public const string FontsSourceKey = "fontsSourceKey";
        public const string TrainingProgress = "trainingProgress";
    }
}
