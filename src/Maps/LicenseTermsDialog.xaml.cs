using System.Windows;
using WpfTranslationLibrary;

namespace Maps
{
    /// <summary>
    /// Shows the EULA file of the install folder (Help > License Terms).
    /// </summary>
    public partial class LicenseTermsDialog : TranslationModal
    {
        public LicenseTermsDialog()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
