/*
 * Holds paragraph text with an optional heading and one font used for both. Setters are private,
 * so all three are fixed once constructed.
 */
namespace BranoTor.LatexFactory
{
    public class LatParagraph
    {
        /// <summary>
        /// Paragraph text
        /// </summary>
        public string Text { get; private set; }
        
        /// <summary>
        /// Heading texts
        /// </summary>
        public string Heading { get; private set; }
        
        /// <summary>
        /// Heading and Text font property
        /// </summary>
        public LatFont Font { get; private set; } //Font of the element

        public LatParagraph(string heading, string text)
        {
            Heading = heading;
            Text = text;
           
            Font = new LatFont(default, LatFont.sTextSizeSmall);
        }

        /// <summary>
        /// Without a heading, Heading becomes an empty string, not null.
        /// </summary>
        public LatParagraph(string text)
        {
            Heading = "";
            Text = text;
            
            Font = new LatFont(default, LatFont.sTextSizeSmall);
        }

        /// <summary>
        /// The font is stored as given, so passing null leaves Font null, unlike the other
        /// constructors, which build a small unstyled font.
        /// </summary>
        public LatParagraph(string heading, string text, LatFont font)
        {
            Heading = heading;
            Text = text;
            
            Font = font;
        }
    }
}
