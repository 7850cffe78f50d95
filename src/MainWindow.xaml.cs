/*
 * Main window; once it has loaded, it calls Initialize on its BooksView element.
 */
namespace TaldaVia.Manager
{
    using System.Windows;

    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BooksView.Initialize();
        }
    }
}
