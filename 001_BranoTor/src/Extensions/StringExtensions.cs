namespace BranoTor.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Lets string.IsNullOrEmpty be called on a value that may be null.
        /// </summary>
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
