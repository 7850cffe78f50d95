/*
 * User control whose constructor only loads its XAML-defined content.
 */
namespace TaldaVia.Manager.View
{
    using System.Windows.Controls;

    public partial class SplashMask : UserControl
    {
        public SplashMask()
        {
            InitializeComponent();
        }
    }
}
