/*
 * ShowHandlerDialog fills in the two texts, shows the control, disables the parent and pushes a
 * nested dispatcher frame. A Yes or No click stores the answer, hides the control, enables the
 * parent again and ends that frame, so the waiting call returns the answer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DRAROLIO.Control.Controls
{
    /// <summary>
    /// A Yes/No question shown inside the window. ShowHandlerDialog returns only once it is
    /// answered, while the window keeps handling its messages.
    /// </summary>
    public partial class ModalDialog : UserControl
    {
        /// <summary>
        /// Must be set through SetParent before the first ShowHandlerDialog. It is disabled while
        /// the question is shown, so only the dialog takes input.
        /// </summary>
        private UIElement _parent;
        private DispatcherFrame _frame;
        private bool _result;

        public ModalDialog()
        {
            InitializeComponent();
            Visibility = System.Windows.Visibility.Collapsed;
        }

        public void SetParent(UIElement parent)
        {
            _parent = parent;
        }

        public bool ShowHandlerDialog(string message, string title = "")
        {
            MessageTextBlock.Text = message;
            TitleTextBlock.Text = title;
            Visibility = System.Windows.Visibility.Visible;
            _parent.IsEnabled = false;
            _frame = new DispatcherFrame();
            // Blocks here and keeps processing messages until HideHandlerDialog sets Continue to
            // false on this frame.
            Dispatcher.PushFrame(_frame);
            return _result;
        }

        private void HideHandlerDialog(bool result)
        {
            _result = result;
            Visibility = System.Windows.Visibility.Collapsed;
            _parent.IsEnabled = true;
            // _result is stored before the frame ends, so the ShowHandlerDialog call that is
            // waiting returns this click's answer.
            _frame.Continue = false;
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            HideHandlerDialog(true);
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            HideHandlerDialog(false);
        }
    }
}
