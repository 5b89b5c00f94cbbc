/*
 * Stores four page margins, which can be given one by one, as one value for all four, or as
 * defaults.
 */
namespace BranoTor.LatexFactory
{
    public class LatMargin
    {

        public double Top { get; set; }
        public double Bottom { get; set; }
        public double Left { get; set; }
        public double Right { get; set; }

        public LatMargin(double top, double bottom, double left, double right)
        {

            Top = top;
            Bottom = bottom;
            Left = left;
            Right = right;
        }

        public LatMargin(double margin)
        {

            Top = margin;
            Bottom = margin;
            Left = margin;
            Right = margin;
        }

        /// <summary>
        /// The default gives 2.5 for top and bottom and 2 for left and right.
        /// </summary>
        public LatMargin()
        {

            Top = 2.5;
            Bottom = 2.5;
            Left = 2;
            Right = 2;
        }

    }
}
