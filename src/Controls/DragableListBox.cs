namespace TaldaVia.Manager.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// A ListBox whose selected item, when pressed, keeps the selection until the button comes
    /// up, so that a drag started on it carries every selected item.
    /// </summary>
    public class DragableListBox : ListBox
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DragableListBoxItem();
        }

        private class DragableListBoxItem : ListBoxItem
        {
            private bool pressedOnSelection;

            protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
            {
                pressedOnSelection = IsSelected && Keyboard.Modifiers == ModifierKeys.None;
                if (pressedOnSelection)
                {
                    e.Handled = true;
                }
                else
                {
                    base.OnMouseLeftButtonDown(e);
                }
            }

            protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
            {
                if (pressedOnSelection)
                {
                    pressedOnSelection = false;
                    base.OnMouseLeftButtonDown(e);
                }
                base.OnMouseLeftButtonUp(e);
            }
        }
    }
}
