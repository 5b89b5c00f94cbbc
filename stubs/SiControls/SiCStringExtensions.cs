// Stand-in for SiControls.SiCStringExtensions of the maker's WPF control library (not available):
// only the members BranoTor calls.
namespace SiControls
{
    public static class SiCStringExtensions
    {
        public static bool IsNullOrEmpty(string value) => string.IsNullOrEmpty(value);
    }
}
