using System.Globalization;

namespace VelbeTra
{
    /// <summary>
    /// The resources of one UI culture, fixed when the instance is created; keys missing in that
    /// culture fall back to the neutral (English) strings.
    /// </summary>
    public class VelbeTra
    {
        private readonly CultureInfo _culture;

        public VelbeTra()
        {
            _culture = CultureInfo.CurrentUICulture;
        }

        /// <summary>
        /// Whether a resource with the given key exists.
        /// </summary>
        public bool Contains(string key)
        {
            return this[key] != null;
        }

        /// <summary>
        /// The resource with the given key, or null when there is none.
        /// </summary>
        public object this[string key]
        {
            get { return Resources.ResourceManager.GetObject(key, _culture); }
        }
    }
}
