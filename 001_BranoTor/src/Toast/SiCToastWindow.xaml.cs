/*
 * Code-behind that loads the XAML layout of the toast host window.
 */
using System.Windows;

namespace BranoTor.Toast
{
    public partial class SiCToastWindow : Window
    {

        #region Constructor
        public SiCToastWindow()
        {
            InitializeComponent();
        }
        #endregion

    }
}
