/*
 * Modal dialog whose OK button closes it with DialogResult true; closing it any other way leaves
 * the result unset, so ShowDialog returns false.
 */
using System.Windows;
using WpfTranslationLibrary;
using Maps.UI.ViewModels;

namespace Maps
{
    /// <summary>
    /// Interaction logic for SaveImageSelectionDialog.xaml
    /// </summary>
    public partial class SaveImageSelectionDialog : TranslationModal
    {
        public SaveImageSelectionDialog()
        {
            Topmost = ViewModelBase.UseTopMostDialogs;
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
