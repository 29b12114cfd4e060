using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views
{
    public class LayerControl : UserControl
    {
        public LayerControl()
        {
            var list = Ui.List("LayersViewModel.Items", "LayersViewModel.SelectedItem");
            list.ItemTemplate = (DataTemplate)XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Orientation='Horizontal'>" +
                "<CheckBox IsChecked='{Binding Visible}' IsEnabled='{Binding IsVisibleLayer}'/><Border Width='10' Height='10' Margin='4,0' Background='{Binding Brush}'/>" +
                "<TextBlock Text='{Binding Name}'/><TextBlock Text='{Binding Group, StringFormat=\" ({0})\"}' Foreground='Gray'/></StackPanel></DataTemplate>");
            var edit = Ui.Button("Edit...", () => ViewModelBase.ShowModelessDialog("Layer " + ((MainWindowViewModel)DataContext).LayersViewModel.SelectedItem.Name,
                new ImageEditView { DataContext = ((MainWindowViewModel)DataContext).LayersViewModel.SelectedEditControl }, new Point(60, 120)));
            edit.Bind(IsEnabledProperty, "LayersViewModel.SelectedItem.IsVisibleLayer");
            var fine = Ui.Stack(Ui.Label("Fine alignment (micrometres, degrees)"), Ui.Row(Ui.Edit("StepSize"), Ui.Edit("AngleStep")),
                Ui.Row(Ui.Button("Left", "LeftCommand"), Ui.Button("Right", "RightCommand"), Ui.Button("Up", "UpCommand"), Ui.Button("Down", "DownCommand")),
                Ui.Row(Ui.Button("Turn left", "TurnLeftCommand"), Ui.Button("Turn right", "TurnRightCommand")),
                Ui.Row(Ui.Button("Back", "CancelCommand"), Ui.Button("Done", "AcceptCommand")))
                .Bind(DataContextProperty, "FineAlignmentViewModel");
            Content = Ui.Stack(list,
                Ui.Row(Ui.Button("Add images...", "LayersViewModel.AddImagesCommand"), Ui.Button("Rename...", "LayersViewModel.RenameCommand"), edit),
                Ui.Row(Ui.Button("Color...", "LayersViewModel.ColorCommand"), Ui.Button("Group...", "LayersViewModel.MoveToGroupCommand"), Ui.Button("Z stack", "ZStackBrowserViewModel.ShowCommand")),
                Ui.Row(Ui.Button("Align...", "LayersViewModel.AlignCommand"), Ui.Button("Align all", "LayersViewModel.GlobalAlignCommand"), Ui.Button("Fine align", "LayersViewModel.FineAlignCommand")),
                Ui.Row(Ui.Button("Holder alignment", "LayersViewModel.HolderAlignmentCommand"), Ui.Button("Fiducials", "HolderAlignmentViewModel.ShowFiducialListCommand"), Ui.Button("Rotate to...", "ActionToolBoxViewModel.RotateToCommand"),
                    Ui.Button("Save view...", "FileMenuViewModel.SaveSelectionCommand")),
                Ui.Label("Tile sets"),
                Ui.Row(Ui.Button("New...", "TileSetControlViewModel.NewTileSetCommand"), Ui.Button("Images...", "TileSetControlViewModel.AssignImagesCommand"), Ui.Button("Stitch...", "TileSetControlViewModel.StitchCommand")),
                Ui.Row(Ui.Button("Manual stitch...", "TileSetControlViewModel.ManualStitchCommand"), Ui.Button("MIP...", "TileSetControlViewModel.MipCommand")),
                Ui.Row(Ui.Button("New template...", "TileSetControlViewModel.NewTemplateCommand"), Ui.Button("Templates...", "FileMenuViewModel.TemplatesCommand")),
                Ui.Row(fine).Bind(VisibilityProperty, "FineAlignmentControlsVisibility"));
        }
    }

    public class ImageEditView : UserControl
    {
        public ImageEditView()
        {
            Content = Ui.Stack(Ui.Label("Center X, Y (micrometres)"), Ui.Row(Ui.Edit("X"), Ui.Edit("Y")), Ui.Label("Rotation (degrees)"), Ui.Edit("Rotation"));
        }
    }

    public class JobControl : UserControl
    {
        public JobControl()
        {
            Content = new ItemsControl
            {
                ItemTemplate = (DataTemplate)XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Margin='0,2'>" +
                    "<TextBlock><Run Text='{Binding Name, Mode=OneWay}'/> - <Run Text='{Binding State, Mode=OneWay}'/></TextBlock><ProgressBar Height='6' Value='{Binding Progress, Mode=OneWay}'/></StackPanel></DataTemplate>")
            }.Bind(ItemsControl.ItemsSourceProperty, "TileSetControlViewModel.Jobs");
        }
    }

    public class GammaSlider : Slider
    {
        public GammaSlider()
        {
            Minimum = 0.2;
            Maximum = 5;
            Value = 1;
            ToolTip = "Gamma";
            this.Bind(ValueProperty, "LiveImagingViewModel.Gamma", BindingMode.TwoWay);
        }
    }

    public class FiducialListView : PanelView
    {
        public FiducialListView()
        {
            Show(Ui.Stack(Ui.Label("Fiducials found (micrometres; Ctrl+click them in the viewer)"), Ui.List("Fiducials", null),
                Ui.Row(Ui.Button("Clear", "ClearCommand"), Ui.Button("Done", "DoneCommand"))), () => "HolderAlignmentViewModel");
        }
    }

    /// <remarks>Without its own DataContext it shows the global alignment when named GlobalAlignmentControl, else the layer alignment.</remarks>
    public class ImageAlignmentControl : PanelView
    {
        public ImageAlignmentControl()
        {
            var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, MinHeight = 100 }.Bind(ItemsControl.ItemsSourceProperty, "Points")
                .Bind(DataGrid.SelectedItemProperty, "SelectedPoint", BindingMode.TwoWay);
            foreach (var column in new[] { "Number", "FromX", "FromY", "ToX", "ToY" })
            {
                grid.Columns.Add(new DataGridTextColumn { Header = column, Binding = new Binding(column), IsReadOnly = column == "Number" });
            }

            Show(Ui.Stack(Ui.Text("Title"), Ui.Label("Point pairs in micrometres; Ctrl+click the viewer: first where a feature is, then where it belongs."), grid,
                Ui.Row(Ui.Button("Accept", "AcceptCommand"), Ui.Button("Cancel", "CancelCommand"))), () => Name == "GlobalAlignmentControl" ? "GlobalAlignmentViewModel" : "LayerAlignmentControlViewModel");
        }
    }

    public class LiveImagingView : PanelView
    {
        public LiveImagingView()
        {
            Show(Ui.Stack(Ui.Row(Ui.Button("Start live", "StartLiveCommand"), Ui.Button("Stop live", "StopLiveCommand")), new Image().Bind(Image.SourceProperty, "DisplayImage")),
                () => "LiveImagingViewModel");
        }
    }

    public class ZStackBrowserView : PanelView
    {
        public ZStackBrowserView()
        {
            var slider = new Slider { IsSnapToTickEnabled = true, TickFrequency = 1 }.Bind(RangeBase.MaximumProperty, "MaxPlaneIndex").Bind(RangeBase.ValueProperty, "PlaneIndex", BindingMode.TwoWay);
            Show(Ui.Stack(Ui.Text("Name"), new Image { MaxHeight = 400 }.Bind(Image.SourceProperty, "Plane"), slider, Ui.Button("Close", "CloseCommand")), () => "ZStackBrowserViewModel");
        }
    }

    public class TileAlignmentView : PanelView
    {
        public TileAlignmentView()
        {
            var list = Ui.List("Tiles", "SelectedTile");
            list.ItemTemplate = (DataTemplate)XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><TextBlock>" +
                "Tile <Run Text='{Binding Row, Mode=OneWay}'/>, <Run Text='{Binding Column, Mode=OneWay}'/></TextBlock></DataTemplate>");
            Show(Ui.Stack(list, Ui.Label("Step (micrometres)"), Ui.Edit("StepSize"),
                Ui.Row(Ui.Button("Left", "LeftCommand"), Ui.Button("Right", "RightCommand"), Ui.Button("Up", "UpCommand"), Ui.Button("Down", "DownCommand")),
                Ui.Row(Ui.Button("Accept", "AcceptCommand"), Ui.Button("Cancel", "CancelCommand"))), () => "TileAlignmentViewModel");
        }
    }
}
