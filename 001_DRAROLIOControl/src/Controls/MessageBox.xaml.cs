/*
 * An in-window message overlay. ShowHandlerDialog fills in the text and disables the parent
 * element, and the OK button collapses the overlay and re-enables the parent. SetParent must be
 * called first, because both paths use _parent.
 */
using System.Windows;
using System.Windows.Controls;

namespace DRAROLIO.Control.Controls
{
    public partial class MessageBox : UserControl
    {
        private UIElement _parent;

        public MessageBox()
        {
            InitializeComponent();
            Visibility = System.Windows.Visibility.Collapsed;
        }

        public void SetParent(UIElement parent)
        {
            _parent = parent;
        }

        public void ShowHandlerDialog(string message, string title = "")
        {
            MessageTextBlock.Text = message;
            TitleTextBlock.Text = title;
            Visibility = System.Windows.Visibility.Visible;
            // Disabling the parent blocks input to the rest of the window until OK is pressed.
            _parent.IsEnabled = false;
        }

        private void HideHandlerDialog()
        {
            Visibility = System.Windows.Visibility.Collapsed;
            _parent.IsEnabled = true;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            HideHandlerDialog();
        }
    }
}
