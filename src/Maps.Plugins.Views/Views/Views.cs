/*
 * Code-behind for four XAML views: each constructor only calls InitializeComponent, which loads
 * the control's markup, named elements and bindings. No other logic or state lives in these
 * classes.
 */
using System.Windows.Controls;

namespace Maps.Plugins.Views
{
    public partial class MetadataViewerWindow
    {
        public MetadataViewerWindow()
        {
            InitializeComponent();
        }
    }

    public partial class ShowMetadataButton : UserControl
    {
        public ShowMetadataButton()
        {
            InitializeComponent();
        }
    }
}

namespace Maps.Plugins.Views.Controls.EdsAcquisitionParameters
{
    public partial class EdsElementsSelectionView : UserControl
    {
        public EdsElementsSelectionView()
        {
            InitializeComponent();
        }
    }
}

namespace Maps.Plugins.Views.Controls.EdsAcquisitionParameters.ElementsWithColors
{
    public partial class EdsElementColorSelectionView : UserControl
    {
        public EdsElementColorSelectionView()
        {
            InitializeComponent();
        }
    }
}
