/*
 * Holds a piece of text with its font and two layout flags: centering and a line break after it.
 */
namespace BranoTor.LatexFactory
{
    public class LatText
    {
        /// <summary>
        /// Latex text 
        /// </summary>
        public string Text { get; private set; }
        
        /// <summary>
        /// Latext font
        /// </summary>
        public LatFont Font { get; set; }
        
        /// <summary>
        /// New line after
        /// </summary>
        public bool IsNewLine { get; set; }
        
        /// <summary>
        ///Writen in center 
        /// </summary>
        public bool IsCenter { get; set; }
        

        public LatText(string text,   LatFont font, bool isCenter = false, bool isNewLine = true)
        {
            Text = text;
            Font = font;
            
            IsNewLine = isNewLine;
            IsCenter = isCenter;
        }

        /// <summary>
        /// The text-only form makes a fresh small font with no style or color, adds a following new
        /// line and does not center.
        /// </summary>
        public LatText(string text)
        {
            Text = text;

            Font = new LatFont();
            
            IsNewLine = true;
            IsCenter = false;
        }
    }
    
}
