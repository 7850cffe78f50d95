/*
 * User control whose constructor only loads its XAML content.
 */
namespace TaldaVia.Manager.View
{
    using System.Windows.Controls;

    public partial class LoadingView : UserControl
    {
        public LoadingView()
        {
            InitializeComponent();
        }
    }
}
