/*
 * Pairs an image path, fixed once constructed, with an optional caption and caption font, both
 * null unless given.
 */
namespace BranoTor.LatexFactory
{
    public class LatImage
    {
        public string Path { get; private set; }

        public string Caption { get; set; }

        public LatFont CaptionFont { get; set; }

        public LatImage(string path, string caption = default, LatFont font = default)
        {
            Path = path;
            Caption = caption;
            CaptionFont = font;
        }
    }
}
