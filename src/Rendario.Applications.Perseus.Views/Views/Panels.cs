/*
 * Code-behind of the main window's panels. PanelView lets a panel whose DataContext is the main
 * window view model pass one of that model's children, named by a property path, to its content.
 * For any other DataContext it clears that binding. The panel constructors call Show after
 * InitializeComponent with the path they need. LayerControl opens a modeless edit window for the
 * selected layer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>A panel of the main window: with the main view model as DataContext its content shows the part named by path.</summary>
    public class PanelView : UserControl
    {
        protected void Show(Func<string> path)
        {
            // Content is captured when Show is called, so Show must come after
            // InitializeComponent.
            var content = (FrameworkElement)Content;
            // The path is a function evaluated on each change, so a Name set from XAML after
            // construction is already known when it is read.
            DataContextChanged += (s, e) =>
            {
                if (DataContext is MainWindowViewModel)
                {
                    // A binding on DataContext resolves against the parent's DataContext, here the
                    // main view model. For example, "LiveImagingViewModel" gives the content that
                    // property's value.
                    content.SetBinding(DataContextProperty, new Binding(path()));
                }
                else
                {
                    // Clearing the value lets the content inherit the panel's own DataContext
                    // again.
                    content.ClearValue(DataContextProperty);
                }
            };
        }
    }

    public partial class LayerControl
    {
        public LayerControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each click makes a new ImageEditView bound to the selected edit control, titled with the
        /// selected layer's name.
        /// </summary>
        private void Edit_Click(object sender, RoutedEventArgs e) =>
            ViewModelBase.ShowModelessDialog("Layer " + ((MainWindowViewModel)DataContext).LayersViewModel.SelectedItem.Name,
                new ImageEditView { DataContext = ((MainWindowViewModel)DataContext).LayersViewModel.SelectedEditControl }, new Point(60, 120));
    }

    public partial class ImageEditView
    {
        public ImageEditView()
        {
            InitializeComponent();
        }
    }

    public partial class JobControl
    {
        public JobControl()
        {
            InitializeComponent();
        }
    }

    public partial class GammaSlider
    {
        public GammaSlider()
        {
            InitializeComponent();
        }
    }

    public partial class FiducialListView
    {
        public FiducialListView()
        {
            InitializeComponent();
            Show(() => "HolderAlignmentViewModel");
        }
    }

    /// <remarks>Without its own DataContext it shows the global alignment when named GlobalAlignmentControl, else the layer alignment.</remarks>
    public partial class ImageAlignmentControl
    {
        public ImageAlignmentControl()
        {
            InitializeComponent();
            Show(() => Name == "GlobalAlignmentControl" ? "GlobalAlignmentViewModel" : "LayerAlignmentControlViewModel");
        }
    }

    public partial class LiveImagingView
    {
        public LiveImagingView()
        {
            InitializeComponent();
            Show(() => "LiveImagingViewModel");
        }
    }

    public partial class ZStackBrowserView
    {
        public ZStackBrowserView()
        {
            InitializeComponent();
            Show(() => "ZStackBrowserViewModel");
        }
    }

    public partial class TileAlignmentView
    {
        public TileAlignmentView()
        {
            InitializeComponent();
            Show(() => "TileAlignmentViewModel");
        }
    }
}
