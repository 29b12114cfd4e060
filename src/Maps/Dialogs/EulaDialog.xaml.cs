using System.Windows;
using System.Windows.Controls;

using WpfTranslationLibrary;

namespace Maps.Dialogs
{
    /// <summary>
    /// Interaction logic for EulaDialog.xaml
    /// </summary>
    public partial class EulaDialog : TranslationModal
    {
        /// <summary>
        /// Bound by the "read" checkbox, which stays disabled until this turns true.
        /// </summary>
        public static readonly DependencyProperty HasScrolledToEndProperty =
            DependencyProperty.Register("HasScrolledToEnd", typeof(bool), typeof(EulaDialog));

        public bool HasScrolledToEnd
        {
            get { return (bool)GetValue(HasScrolledToEndProperty); }
            set { SetValue(HasScrolledToEndProperty, value); }
        }

        public EulaDialog()
        {
            InitializeComponent();
        }

        private void ScrollViewer_ScrollChanged(object sender,
            ScrollChangedEventArgs e)
        {
            // User scroll event : mark the text as read once the end is reached
            if (IsLoaded)
            {
                ScrollViewer scrollViewer = (ScrollViewer)sender;
                // Once set, it is never reset, so scrolling back up keeps the terms marked as
                // read. Text that needs no scrolling gives 0 == 0 and counts as read at the first
                // scroll event.
                if (scrollViewer.VerticalOffset == scrollViewer.ScrollableHeight)
                {
                    // Scroll content is completely visible
                    HasScrolledToEnd = true;
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The OK button is enabled only after both checkboxes are ticked; the true result closes
            // the modal dialog and tells the view model the terms were accepted.
            this.DialogResult = true;
        }
    }
}
