namespace AppCore
{
    /// <summary>
    /// A survey's "limit": how many submissions are allowed.
    /// </summary>
    public class TimeLimitDefinition
    {
        /// <summary>
        /// Null when the text is no number (no limit).
        /// </summary>
        public int? Value { get; private set; }

        public static TimeLimitDefinition Parse(string text)
        {
            return new TimeLimitDefinition { Value = int.TryParse(text?.Trim(), out var value) ? value : (int?)null };
        }
    }
}
