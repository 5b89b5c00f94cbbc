using System.Windows.Media.Imaging;

namespace VelbeTra
{
    /// <summary>
    /// Static entry point for text and bitmap resources; every member is static, so the cached
    /// instance is shared by all callers.
    /// </summary>
    public static class VelbeTraWrapper
    {
        /// <summary>
        /// Created lazily on first lookup and then reused, so it keeps whatever culture was current
        /// when it was built.
        /// </summary>
        private static VelbeTra _commonResources;

        static VelbeTraWrapper()
        {
        }

        /// <summary>
        /// Returns a String resource located in VelbeTra project using the current UI culture
        /// </summary>
        /// <param name="key">Resource key in .resx file</param>
        /// <returns>String resource</returns>
        public static string GetStringResource(string key)
        {
            if (_commonResources == null)
            {
                // Later calls reuse this instance even if the UI culture changes; calling
                // InitResources again rebuilds it.
                InitResources();
            }

            var returnValue = string.Empty;
            // Empty or whitespace keys and keys not found return an empty string rather than
            // throwing.
            if (!string.IsNullOrWhiteSpace(key) && _commonResources.Contains(key))
            {
                // A resource that exists but is not a string gives null here, not an empty string.
                returnValue = _commonResources[key] as string;
            }
            return returnValue;
        }

        /// <summary>
        /// Get resource for expecified culture
        /// </summary>
        /// <param name="key">Resource key in .resx file</param>
        /// <param name="language">
        /// Language to be showed in format wanted ex. "ca-ES"
        /// </param>
        public static string GetStringResource(string key, string language)
        {
            var returnValue = string.Empty;
            if (!string.IsNullOrWhiteSpace(key))
            {
                // We save current UI culture info
                var currentInfo = System.Globalization.CultureInfo.CurrentUICulture;

                // We change current UI culture info to given culture
                System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo(language);

                // We create new VelbeTra
                var newVelbeTra = new VelbeTra();

                // We search key in new VelbeTra (this wait its culture to change)
                if (newVelbeTra.Contains(key))
                {
                    // The temporary culture is restored only after this lookup, so an exception
                    // before that point leaves the thread's UI culture changed.
                    returnValue = newVelbeTra[key] as string;
                }

                // We reset current UI culture info
                System.Globalization.CultureInfo.CurrentUICulture = currentInfo;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns a BitmapImage resource located in VelbeTra project
        /// </summary>
        /// <param name="key">Resource key in .resx file</param>
        /// <returns>BitmapImage resource</returns>
        public static BitmapImage GetBitmapResource(string key)
        {
            if (_commonResources == null)
            {
                InitResources();
            }

            BitmapImage returnValue = null;
            // Returns null for empty keys, unknown keys, or resources that are not BitmapImage.
            if (!string.IsNullOrWhiteSpace(key) && _commonResources.Contains(key))
            {
                returnValue = _commonResources[key] as BitmapImage;
            }
            return returnValue;
        }

        public static void InitResources()
        {
            _commonResources = new VelbeTra();
        }
    }
}
