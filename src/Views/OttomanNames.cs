namespace OsmanlicaKlavye.Views
{
    public enum Page { Overview, Training, Practice, Keys, Writing, Settings }

    /// <summary>
    /// Duz and Arabi have the same values as in OttomanFontFamily. System has no counterpart there.
    /// </summary>
    public enum WritingFont { Duz = 0, Arabi = 1, System = 2 }

    /// <summary>Names written in the Ottoman alphabet.</summary>
    public static class OttomanNames
    {
        /// <summary>"Osmanlıca" in the Ottoman alphabet.</summary>
        public const string Short = "عثمانلیجه";

        /// <summary>Full name.</summary>
        public const string Full = "عثمانلیجه قلاويه";

        /// <summary>
        /// Name of a single character (its Turkish letter name, else its Unicode name); null for
        /// longer text.
        /// </summary>
        public static string? Name(string text) =>
            text.EnumerateRunes().ToList() is [var r]
                ? TrainingNames.Name(Training.TypingText.Canonical(r) ?? r)
                : null;
    }
}
