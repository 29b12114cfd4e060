using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views
{
    public class AlignmentQuestionView : DialogView
    {
        public AlignmentQuestionView()
        {
            Show(Ui.Text("Question"), Answer("1 point", AlignmentQuestionResult.OnePoint), Answer("2 points", AlignmentQuestionResult.TwoPoints),
                Answer("3 points", AlignmentQuestionResult.ThreePoints), Answer("Cancel", AlignmentQuestionResult.Cancel));
        }

        private Button Answer(string text, AlignmentQuestionResult result) => Ui.Button(text, () =>
        {
            ((AlignmentQuestionViewModel)DataContext).Result = result;
            Done();
        }, result == AlignmentQuestionResult.TwoPoints, result == AlignmentQuestionResult.Cancel);
    }

    public class HolderSelectView : DialogView
    {
        public HolderSelectView()
        {
            Show(Ui.Stack(Ui.Label("Sample holder"), Ui.Combo("Holders", "Holder")), Ui.Button("OK", Done, true, true));
        }
    }

    /// <summary>Imports the chosen project folder; its window is disabled (and cannot close) while the import runs.</summary>
    public class ImportProjectView : DialogView
    {
        public ImportProjectView()
        {
            Show(Ui.Stack(Ui.Label("Project folder"), Ui.Row(Ui.Edit("ImportProjectFolder"), Ui.Button("Browse...", "BrowseImportFolderCommand"))),
                Ui.Button("Import", Import, true), Ui.Button("Cancel", Done, false, true));
        }

        private void Import()
        {
            var viewModel = (ProjectHistoryViewModel)DataContext;
            var window = Window.GetWindow(this);
            EventHandler finished = null;
            finished = (s, e) =>
            {
                viewModel.ImportFinished -= finished;
                window.IsEnabled = true;
                DoneIf(viewModel.HasProjectOpened);
            };
            viewModel.ImportFinished += finished;
            window.IsEnabled = false;
            viewModel.ImportProject(false);
        }
    }

    public class LayerGroupsView : DialogView
    {
        public LayerGroupsView()
        {
            Show(Ui.List("Items", "SelectedItem"), Ui.Button("New...", "NewGroupCommand"), Ui.Button("OK", "AcceptCommand"), Ui.Button("Cancel", "CancelCommand"));
        }
    }

    public class NewProjectView : DialogView
    {
        public NewProjectView()
        {
            Show(Ui.Stack(Ui.Label("Project name"), Ui.Edit("NewProjectName")), Ui.Button("Create", () => DoneIf(((ProjectHistoryViewModel)DataContext).CreateProject()), true),
                Ui.Button("Cancel", Done, false, true));
        }
    }

    public class ProjectHistoryView : DialogView
    {
        public ProjectHistoryView()
        {
            Show(Ui.Stack(Ui.Label("Projects"), Ui.List("Projects", "SelectedProject")), Ui.Button("Open", () => DoneIf(ViewModel.OpenSelected()), true),
                Ui.Button("Open file...", () => DoneIf(ViewModel.OpenFile())), Ui.Button("New...", () => DoneThen(ViewModel.NewProjectCommand)),
                Ui.Button("Import...", () => DoneThen(ViewModel.ImportCommand)), Ui.Button("Close", Done, false, true));
        }

        private ProjectHistoryViewModel ViewModel => (ProjectHistoryViewModel)DataContext;

        private void DoneThen(System.Windows.Input.ICommand command)
        {
            Done();
            command.Execute(null);
        }
    }

    public class ProjectPropertiesView : DialogView
    {
        public ProjectPropertiesView()
        {
            Show(Ui.Stack(Ui.Text("Project.Name"), Ui.Text("Project.FolderPath"), Ui.Text("Project.Created"), Ui.Row(Ui.Label("Layers: "), Ui.Text("LayerCount")),
                Ui.Row(Ui.Label("Holder: "), Ui.Text("Holder"))), Ui.Button("Holder...", "SelectHolderCommand"), Ui.Button("Close", Done, true, true));
        }
    }

    public class TileLayerCreateView : DialogView
    {
        public TileLayerCreateView()
        {
            var templates = Ui.Combo("Templates", "SelectedTileSetTemplate");
            templates.DisplayMemberPath = "Name";
            Show(Ui.Stack(Ui.Label("Tile set name"), Ui.Edit("TileLayerName"), Ui.Label("Template"), templates),
                Ui.Button("OK", () => DoneIf(((TileSetCreateViewModel)DataContext).Accept()), true), Ui.Button("Cancel", Done, false, true));
        }
    }

    public class DuplicateProjectView : DialogView
    {
        public DuplicateProjectView()
        {
            var copy = Answer("Import a copy", DuplicateProjectSolution.ImportCopy);
            copy.Bind(IsEnabledProperty, "CanImportCopy", BindingMode.OneWay);
            Show(Ui.Label("A project of this name is already in the projects folder."), Answer("Open it", DuplicateProjectSolution.OpenExisting), copy,
                Answer("Cancel", DuplicateProjectSolution.Cancel));
        }

        private Button Answer(string text, DuplicateProjectSolution solution) => Ui.Button(text, () =>
        {
            ((DuplicateProjectViewModel)DataContext).Solution = solution;
            Done();
        });
    }

    public class StitchingOptionsView : UserControl
    {
        public StitchingOptionsView()
        {
            Content = Ui.Stack(Ui.Label("Stitching profile"), Ui.Combo("Profiles", "Profile"), Ui.Label("Channel"),
                new ComboBox().Bind(ItemsControl.ItemsSourceProperty, "Channels").Bind(Selector.SelectedIndexProperty, "ChannelIndex", BindingMode.TwoWay));
        }
    }

    public class MipOptionsView : UserControl
    {
        public MipOptionsView()
        {
            Content = Ui.Stack(Ui.Row(Ui.Label("Planes: "), Ui.Text("PlaneCount")), Ui.Label("First and last plane"), Ui.Row(Ui.Edit("FirstPlane"), Ui.Edit("LastPlane")),
                Ui.Label("Name of the new tile set"), Ui.Edit("Name"));
        }
    }

    public class ZPlaneSelectView : UserControl
    {
        public ZPlaneSelectView()
        {
            Content = Ui.Stack(Ui.Row(Ui.Label("Planes: "), Ui.Text("PlaneCount")), Ui.Label("Plane (from 0)"), Ui.Edit("PlaneIndex"), Ui.Check("Use all planes", "UseAllPlanes"));
        }
    }

    public class SaveImageSelectionView : UserControl
    {
        public SaveImageSelectionView()
        {
            Content = Ui.Stack(Ui.Label("Format"), Ui.Combo("Formats", "Format"), Ui.Label("Width and height (pixels)"), Ui.Row(Ui.Edit("Width"), Ui.Edit("Height")),
                Ui.Check("Scale bar", "AddScaleBar"));
        }
    }
}
