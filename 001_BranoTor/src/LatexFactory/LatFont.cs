/*
 * Holds a style, size and color for LaTeX text, along with constant macro strings that can fill
 * them. A new instance and one after ResetFont both have small size with no style or color.
 */
namespace BranoTor.LatexFactory
{
    public class LatFont
    {
        // Text Types Macros
        public const string sTextTypeBOLD = @"\textbf{{{0}}}";
        public const string sTextTypeUnderLine = @"\underline{{{0}}}";
        public const string sTextTypeItalic = @"\textit{{{0}}}";
        public const string sTextTypeDefault = "{0}";

        // Text Sizes Macros
        public const string sTextSizeHuge = @"\Huge";
        public const string sTextSizehuge = @"\huge";
        public const string sTextSizeVLarge = @"\LARGE";
        public const string sTextSizeLarge = @"\Large";
        public const string sTextSizelarge = @"\large";
        public const string sTextSizeNormalSize = @"\normalsize";
        public const string sTextSizeSmall = @"\small";
        public const string sTextSizeFootNote = @"\footnotesize";
        public const string sTextSizeScript = @"\scriptsize";
        public const string sTextSizeTiny = @"\tiny";
        
        /// <summary>
        /// font type regarding style
        /// </summary>
        public string Type { get; set; }
        
        /// <summary>
        /// font type regarding size
        /// </summary>
        public string Size { get; set; }
        
        /// <summary>
        /// font color
        /// </summary>
        public string Color { get; set; }
        
        /// <summary>
        /// Type and Color default to null.
        /// </summary>
        public LatFont(string type = default, string size = sTextSizeSmall, string color = default)
        {
            Type = type;
            Size = size;
            Color = color;
        }
        
        public void ResetFont()
        {
            Type = null;
            Size = sTextSizeSmall;
            Color = null;
        }
    }
}
