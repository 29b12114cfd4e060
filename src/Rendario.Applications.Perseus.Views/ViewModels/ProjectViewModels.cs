/*
 * View models for choosing, creating, opening and importing projects, for the open project's
 * properties, and for naming a new tile set. ProjectHistoryViewModel lists project folders under
 * the projects root, newest first. It runs open and create through Run, which turns an exception
 * into an error message and a false result. Import goes through a duplicate check and a worker
 * with a notice, and each outcome ends in Finish, which refreshes the list and raises
 * ImportFinished. ProjectPropertiesViewModel reads the current project from the manager on each
 * access and re-notifies its properties when a project load ends.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Perseus.Common.Project;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class ProjectHistoryViewModel : ViewModelBase
    {
        private readonly IProjectManager projectManager;
        private string selectedProject;
        private string newProjectName;
        private string importProjectFolder;

        public ProjectHistoryViewModel(IProjectManager projectManager)
        {
            this.projectManager = projectManager;
            BrowseImportFolderCommand = Command(() =>
            {
                var args = Raise(nameof(DirectoryPrompted), this, new DirectoryPromptEventArgs { Description = "Project folder to import", SelectedPath = ImportProjectFolder });
                // A cancelled prompt keeps the previous folder.
                ImportProjectFolder = args.Result == PromptResult.Ok ? args.SelectedPath : ImportProjectFolder;
            });
            NewProjectCommand = Command(() => Raise(nameof(RequestShowNewProject), this, new ShowEventArgs { RequestingViewModel = this }));
            ImportCommand = Command(() => Raise(nameof(RequestShowImportProject), this, EventArgs.Empty));
            RefreshDefaults();
        }

        public event EventHandler ImportFinished;

        public ObservableCollection<string> Projects { get; } = new ObservableCollection<string>();
        public string SelectedProject { get => selectedProject; set => Set(ref selectedProject, value); }
        public string NewProjectName { get => newProjectName; set => Set(ref newProjectName, value); }
        public string ImportProjectFolder { get => importProjectFolder; set => Set(ref importProjectFolder, value); }
        public bool HasProjectOpened => projectManager.CurrentProject != null;
        public ICommand BrowseImportFolderCommand { get; }
        public ICommand NewProjectCommand { get; }
        public ICommand ImportCommand { get; }

        public void RefreshDefaults()
        {
            Projects.Clear();
            if (Directory.Exists(projectManager.ProjectsRoot))
            {
                // Only subfolders recognised as project folders are listed, most recently written
                // first.
                foreach (var folder in Directory.GetDirectories(projectManager.ProjectsRoot).Where(ProjectLocations.IsProjectFolder).OrderByDescending(Directory.GetLastWriteTime))
                {
                    Projects.Add(folder);
                }
            }

            // Selects the newest project, or null when there is none. The suggested name carries
            // the current date and time as year-month-day and hour-minute.
            SelectedProject = Projects.FirstOrDefault();
            NewProjectName = "Project " + DateTime.Now.ToString("yyyy-MM-dd HHmm");
        }

        public bool OpenSelected() => Run("Open Project", () => projectManager.OpenProject(SelectedProject));

        public bool OpenFile()
        {
            // Single-file prompt; cancelling yields null and nothing opens. The project is opened
            // by the folder that holds the chosen project file.
            var file = PromptOpenFiles("Open Project", "Projects|*" + ProjectLocations.ProjectFileExtension, false)?[0];
            return file != null && Run("Open Project", () => projectManager.OpenProject(Path.GetDirectoryName(file)));
        }

        public bool CreateProject() => Run("New Project", () => projectManager.CreateProject(NewProjectName?.Trim()));

        /// <summary>
        /// Imports ImportProjectFolder on a worker thread behind a working notice. A project already in the projects folder,
        /// or whose name is taken there, asks first. A failure is shown also when the folder was handed over (by the command
        /// line or another instance).
        /// </summary>
        public void ImportProject(bool handedOver)
        {
            var source = ImportProjectFolder;
            // A null folder is checked as an empty string and fails like any folder without a
            // project.
            if (!ProjectLocations.IsProjectFolder(source ?? string.Empty))
            {
                Finish(new InvalidOperationException("'" + source + "' holds no project."));
                return;
            }

            // Trimming a trailing separator makes GetFileName return the folder's own name, for
            // example Proj for a path ending in Proj and a separator. That name is then looked for
            // under the projects root.
            var full = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
            var existing = Path.Combine(projectManager.ProjectsRoot, Path.GetFileName(full));
            // True when the source folder sits directly in the projects root, compared
            // case-insensitively.
            var sameLocation = string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(projectManager.ProjectsRoot).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            // The user is asked only when the source is already in the root or a folder of the
            // same name exists there; otherwise a copy is imported.
            var solution = sameLocation || Directory.Exists(existing) ? Raise(nameof(DuplicateProjectPrompt), this, new DuplicateProjectEventArgs { FromSameLocation = sameLocation }).Solution : DuplicateProjectSolution.ImportCopy;
            if (solution == DuplicateProjectSolution.Cancel)
            {
                Finish(null);
                return;
            }

            // OpenExisting opens the source itself when it is already in the root, and otherwise
            // the same-named folder there. Any other answer imports the source. Success ends in
            // Finish with no error, and a failure passes its error to Finish.
            RunWithNotice(new WorkingAndProgressViewModel("Import Project", "Importing " + Path.GetFileName(full) + "...", false),
                () => solution == DuplicateProjectSolution.OpenExisting ? projectManager.OpenProject(sameLocation ? full : existing) : projectManager.ImportProject(full),
                project => Finish(null), Finish);
        }

        private void Finish(Exception error)
        {
            // Refreshing here lets an imported project appear in the list; ImportFinished follows
            // in every case.
            RefreshDefaults();
            if (error != null)
            {
                ShowError("Import Project", error);
            }

            ImportFinished?.Invoke(this, EventArgs.Empty);
        }

        private bool Run(string caption, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                ShowError(caption, ex);
                return false;
            }
        }
    }

    public class ProjectPropertiesViewModel : ViewModelBase
    {
        private readonly IProjectManager projectManager;
        private string holder;

        public ProjectPropertiesViewModel(IProjectManager projectManager)
        {
            this.projectManager = projectManager;
            // An empty property name tells bindings that every property changed.
            projectManager.ProjectLoadEnd += (s, e) => OnUIThread(() => OnPropertyChanged(string.Empty));
            SelectHolderCommand = Command(() => Raise(nameof(RequestHolderSelection), this, EventArgs.Empty));
        }

        public PerseusProject Project => projectManager.CurrentProject;
        public int LayerCount => Project?.Layers.Count() ?? 0;
        public ICommand SelectHolderCommand { get; }

        public string[] Holders { get; } = { "Single stub", "Multi stub", "Slide" };
        /// <summary>
        /// Unset, the holder reads as the first entry. It is held in this view model's field, not
        /// in the project.
        /// </summary>
        public string Holder { get => holder ?? Holders[0]; set => Set(ref holder, value); }

        /// <summary>Where the holder's center lies on the stage, micrometres (found by holder alignment, kept with the project).</summary>
        public Point? HolderCenter
        {
            // The project stores metres and this converts both ways: 0.0125 m reads as 12500 µm.
            // No project or no stored center reads as null.
            get => Project?.HolderCenter is PointD c ? new Point(c.X * 1e6, c.Y * 1e6) : (Point?)null;
            set
            {
                // Requires an open project and a non-null value; the project is saved on each set.
                Project.HolderCenter = new PointD(value.Value.X * 1e-6, value.Value.Y * 1e-6);
                Project.Save();
                OnPropertyChanged();
            }
        }
    }

    public class TileSetCreateViewModel : ViewModelBase
    {
        private string tileLayerName;
        private TileSetTemplate selectedTileSetTemplate;

        public TileSetCreateViewModel(IPerseusApplication application, object initialTileLayerManager, string initialTileLayerName)
        {
            var templates = application.ServiceContainer.GetService<Maps.UI.ViewModels.TileSetTemplatesViewModel>();
            // The current template is initialized before it is read as the default selection.
            templates.InitializeCurrentTemplate();
            Templates = templates.Templates;
            selectedTileSetTemplate = templates.CurrentTemplate;
            SelectedTileLayerManager = initialTileLayerManager;
            tileLayerName = initialTileLayerName;
        }

        public ObservableCollection<TileSetTemplate> Templates { get; }
        public object SelectedTileLayerManager { get; }
        public string TileLayerName { get => tileLayerName; set => Set(ref tileLayerName, value); }
        public TileSetTemplate SelectedTileSetTemplate { get => selectedTileSetTemplate; set => Set(ref selectedTileSetTemplate, value); }
        public bool DialogResult { get; set; }

        public bool Accept()
        {
            // Accepting needs a non-blank name and a chosen template. DialogResult records the
            // outcome either way, and a failure shows a warning.
            DialogResult = !string.IsNullOrWhiteSpace(TileLayerName) && SelectedTileSetTemplate != null;
            if (!DialogResult)
            {
                ShowMessage("Enter a name and choose a template (templates are made from tile sets).", "New Tile Set", ShowMessageButtons.OK, ShowMessageImage.Warning);
            }

            return DialogResult;
        }
    }
}
