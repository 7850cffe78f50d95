/*
 * Save writes NameBox's text into the Book, which raises PropertyChanged, then saves the library
 * through ViewModel.Instance and raises Closed. Cancel only raises Closed. DataContext must be a
 * Book when Save is clicked.
 */
namespace TaldaVia.Manager.View
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using TaldaVia.Model;

    /// <summary>
    /// Edits the name of the Book it gets as DataContext.
    /// </summary>
    public partial class EditorView : UserControl
    {
        public EditorView()
        {
            InitializeComponent();
        }

        public event EventHandler Closed;

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as Book).Name = NameBox.Text;
            ViewModel.Instance.Save();
            Closed?.Invoke(this, EventArgs.Empty);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
