namespace BranoTor.LatexFactory
{
    public class LatTable
    {
        /// <summary>
        /// Table items, cell matrix
        /// </summary>
        public string[,] Elements { get; private set; }
        
        /// <summary>
        /// Width of each column
        /// </summary>
        public string[] ColumnSizes { get; private set; }
        
        /// <summary>
        /// Column names
        /// </summary>
        public string[] ColumnNames { get; private set; }
        
        /// <summary>
        /// Table text font
        /// </summary>
        public LatFont Font { get; set; } //Font of the element
        
        /// <summary>
        /// Is table centered in middle of the slide
        /// </summary>
        public bool IsCentered { get; set; }

        /// <summary>
        ///  Are cell and column names confined with lines
        /// </summary>
        public bool Borders { get; set; }
        
        /// <summary>
        /// Column names color
        /// </summary>
        public string HeaderColor { get; set; }
        
        /// <summary>
        /// Column names fotn
        /// </summary>
        public LatFont HeaderFont { get; set; }

        /// <summary>
        /// Nothing checks that the column sizes and names match the column count of Elements. The
        /// arrays are kept by reference, so later changes to them show in the table. Named
        /// arguments must use the spelling isCenetered.
        /// </summary>
        public LatTable(string[,] elements, string[] columnSizes, string[] columnNames, LatFont font, LatFont headerFont, string headerColor = "black", bool isCenetered = true, bool borders = true)
        {
            Elements = elements;
            ColumnSizes = columnSizes;
            ColumnNames = columnNames;
            Font = font;

            HeaderFont = headerFont;
            HeaderColor = headerColor;

            Borders = borders;
            IsCentered = isCenetered;
        }
    }
    
}
