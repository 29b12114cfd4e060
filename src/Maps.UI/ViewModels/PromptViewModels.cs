/*
 * Holds the view models behind prompts, layer editing panels, settings pages, the about and
 * license views, the splash screen and bug reports. The layer editing models read their values
 * straight from layer and group objects. Their setters write back and then save through the owning
 * LayerControlViewModel or the current project. MipViewModel collects the image planes of a stack
 * and runs a background job that keeps, byte by byte, the highest value seen across all planes,
 * writes the result as a PNG, and on success adds it to the stack as a new image layer. The
 * settings view models expose configuration settings objects directly, so a binding change is
 * written to those objects immediately.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Configuration.InputsProfiles;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
using Rendario.Types;
using Maps.Common.Services;
using Maps.Licensing;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.Plugins.Views;
using Maps.Plugins.ViewModels;
using ProjectImageFormat = Rendario.Applications.Perseus.Project.ImageFormat;
using Result = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result;
using Size = System.Drawing.Size;

namespace Maps.UI.ViewModels
{
    public class GridSquaresViewModel
    {
        public GridSquaresViewModel(TileLayer layer)
        {
            Layer = layer;
        }

        public TileLayer Layer { get; }
        public string Name => Layer.DisplayName;
        /// <summary>
        /// The template is rebuilt from the layer on every read, for both rows and columns.
        /// </summary>
        public int Rows => LayerControlViewModel.TemplateFrom(Layer).Rows;
        public int Columns => LayerControlViewModel.TemplateFrom(Layer).Columns;
        /// <summary>
        /// Overlap is stored as a fraction, so 0.15 is shown as 15.
        /// </summary>
        public double HorizontalOverlapPercent => Layer.HorizontalOverlap * 100;
        public double VerticalOverlapPercent => Layer.VerticalOverlap * 100;
        public int RegisteredTiles => Layer.Tiles.Count(t => t.Registered);
    }

    public class MultiChannelCorrelationViewModel
    {
        public MultiChannelCorrelationViewModel(TileLayer layer)
        {
            Layer = layer;
        }

        public TileLayer Layer { get; }
        public IList<ChannelDef> Channels => Layer.ChannelDefinitions;

        public ChannelDef ReferenceChannel
        {
            // ElementAtOrDefault returns null when the stored index is outside the channel list.
            get => Channels.ElementAtOrDefault(Layer.ReferenceChannelIndex);
            set
            {
                // IndexOf stores -1 for a channel not in the list. The project is then saved, if
                // one is loaded.
                Layer.ReferenceChannelIndex = Channels.IndexOf(value);
                LayerControlViewModel.Project?.Save();
            }
        }
    }

    public class ImageEditControlViewModel
    {
        private readonly LayerControlViewModel owner;

        public ImageEditControlViewModel(LayerControlViewModel owner, ImageLayer layer)
        {
            this.owner = owner;
            Layer = layer;
        }

        public ImageLayer Layer { get; }
        public string ImagePath => Layer.ImagePath;
        /// <summary>
        /// Every change to visibility saves the project through the owner.
        /// </summary>
        public bool Visible { get => Layer.Visible; set { Layer.Visible = value; owner.SaveProject(); } }
        /// <summary>
        /// Treats Position as metres and scales by a million, so 0.0025 is shown as 2500
        /// micrometres.
        /// </summary>
        public double PositionXMicrometers => Layer.Position.X * 1e6;
        public double PositionYMicrometers => Layer.Position.Y * 1e6;
        public double RotationDegrees => Layer.Rotation.Degrees;
    }

    public class GroupEditControlViewModel
    {
        private readonly LayerControlViewModel owner;

        public GroupEditControlViewModel(LayerControlViewModel owner, LayerGroup group)
        {
            this.owner = owner;
            Group = group;
        }

        public LayerGroup Group { get; }
        public int LayerCount => Group.Layers.Count;

        /// <summary>
        /// Renaming the group saves the project immediately.
        /// </summary>
        public string Name { get => Group.Name; set { Group.Name = value; owner.SaveProject(); } }
    }

    public class AnnotationViewModel : ViewModelBase
    {
        private readonly LayerControlViewModel owner;
        private string text;
        private double fontSize;

        public AnnotationViewModel(LayerControlViewModel owner, string text, PointD position, double fontSize)
        {
            this.owner = owner;
            this.text = text;
            // A zero or negative size falls back to 12.
            this.fontSize = fontSize > 0 ? fontSize : 12;
            Position = position;
        }

        public PointD Position { get; }
        /// <summary>
        /// A new command is created on each read. It asks the owner to remove this annotation.
        /// </summary>
        public ICommand DeleteCommand => new UiRelayCommand(() => owner.RemoveAnnotation(this));
        /// <summary>
        /// Saves only when Set reports that the text actually changed.
        /// </summary>
        public string Text { get => text; set { if (Set(ref text, value)) owner.SaveProject(); } }
        /// <summary>
        /// Values of zero or less are ignored, and unchanged values do not save.
        /// </summary>
        public double FontSize { get => fontSize; set { if (value > 0 && Set(ref fontSize, value)) owner.SaveProject(); } }
    }

    public class FontFormatTabViewModel
    {
        public FontFormatTabViewModel(AnnotationViewModel annotation)
        {
            Annotation = annotation;
        }

        public AnnotationViewModel Annotation { get; }
        public double[] FontSizes { get; } = { 8, 10, 12, 14, 18, 24, 36, 48 };
    }

    /// <summary>
    /// Adds no members, so it shows the same project properties and close command.
    /// </summary>
    public class OverviewViewerControlViewModel : ProjectPropertiesViewModel
    {
    }

    public class MeasurementViewModel
    {
        public MeasurementViewModel(MeasurementLayer layer)
        {
            CurrentMeasurementLayer = layer;
        }

        public MeasurementLayer CurrentMeasurementLayer { get; }
    }

    public class HolderLayerViewModel
    {
        public HolderLayerViewModel(IHolderInfo holder)
        {
            Holder = holder;
        }

        public IHolderInfo Holder { get; }
    }

    public class PluginLayerEditControlViewModel
    {
        public PluginLayerEditControlViewModel(object editControl)
        {
            EditControl = editControl;
        }

        public object EditControl { get; }
    }

    public class StitchingOptionsViewModel : DialogViewModelBase
    {
        public StitchingOptionsViewModel(TileLayer layer)
        {
            Layer = layer;
            // When the service or its settings are missing, the list is empty, SelectedProfile is
            // null and OK is disabled.
            var settings = MapsServices.GetService<IConfigurationService>()?.GetSettings<IStitchingSettings>();
            Profiles = settings?.StitchingProfiles ?? new List<StitchingProfile>();
            // The stored preset wins, with the first profile as fallback.
            SelectedProfile = settings?.StitchingPreset ?? Profiles.FirstOrDefault();
            // Starts from the layer's reference channel, falling back to the first channel when
            // that index is out of range.
            SelectedChannel = Channels.ElementAtOrDefault(layer.ReferenceChannelIndex) ?? Channels.FirstOrDefault();
            OkCommand = new UiRelayCommand(() => Close(Result.Ok), () => SelectedProfile != null);
            CancelCommand = new UiRelayCommand(() => Close(Result.Cancel));
        }

        public TileLayer Layer { get; }
        public IList<StitchingProfile> Profiles { get; }
        public StitchingProfile SelectedProfile { get; set; }
        public IList<ChannelDef> Channels => Layer.ChannelDefinitions;
        public ChannelDef SelectedChannel { get; set; }
        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// The channel is passed by its index in the layer's list, which is -1 for a null
        /// selection. Failures are shown through Try instead of being thrown.
        /// </summary>
        public void Queue() => ProjectHelperViewModel.Try("Stitching",
            () => MapsServices.GetService<IRegistrationService>().QueueRegistrationTiles(Layer, SelectedProfile, Channels.IndexOf(SelectedChannel)));
    }

    public class MipViewModel
    {
        public MipViewModel(LayerGroup stack)
        {
            Stack = stack;
            // A stack named Z gives the default output name Z MIP.
            OutputName = stack.Name + " MIP";
        }

        public LayerGroup Stack { get; }
        public int PlaneCount => Stack.ImageLayers.Count;
        public string OutputName { get; set; }

        internal void Run(LayerControlViewModel owner)
        {
            // Planes whose files are missing are skipped, while the stack order is kept.
            var planes = Stack.ImageLayers.Where(l => File.Exists(l.ImagePath)).ToList();
            if (planes.Count == 0)
            {
                ProjectHelperViewModel.ShowError("MIP", "The stack holds no image files.");
                return;
            }

            // The output goes to a MIP subfolder of the project. Invalid file name characters are
            // replaced by underscores, so A/B MIP becomes A_B MIP.png.
            var file = Path.Combine(LayerControlViewModel.Project.FolderPath, "MIP", string.Join("_", OutputName.Split(Path.GetInvalidFileNameChars())) + ".png");
            var job = new MipJob(planes.Select(p => p.ImagePath).ToList(), file);
            job.Finished += (s, e) =>
            {
                // On an error or cancellation, no layer is added and the reason is shown.
                if (e.Error != null || e.Cancelled)
                {
                    ProjectHelperViewModel.ShowError("MIP", "The projection was not made. " + e.Error?.Message);
                    return;
                }

                var first = planes[0];
                // The new layer copies the placement of the first existing plane and is added to
                // the same stack.
                owner.AddImageLayer(new ImageLayer { DisplayName = OutputName, ImagePath = file, Position = first.Position, Size = first.Size, Rotation = first.Rotation }, Stack);
            };
            // The job is handed to the job monitor before it starts.
            JobMonitor.Track(job);
            job.Run();
        }

        private class MipJob : BackgroundProcess
        {
            private readonly List<string> images;
            private readonly string output;

            public MipJob(List<string> images, string output)
            {
                this.images = images;
                this.output = output;
            }

            /// <summary>
            /// The first readable plane fixes the canvas size. Every plane is converted to 32-bit
            /// BGRA, so the maximum is taken per colour channel and for alpha too.
            /// </summary>
            protected override void DoWork(IProgress<int> progress, CancellationToken token)
            {
                byte[] max = null;
                int width = 0, height = 0;
                for (var i = 0; i < images.Count; i++)
                {
                    // Cancellation is checked once per plane, before each file is loaded.
                    token.ThrowIfCancellationRequested();
                    // OnLoad reads the whole image during creation, so the file is not kept open
                    // afterwards.
                    BitmapSource plane = new FormatConvertedBitmap(BitmapFrame.Create(new Uri(Path.GetFullPath(images[i])), BitmapCreateOptions.None,
                        BitmapCacheOption.OnLoad), PixelFormats.Bgra32, null, 0);
                    if (max == null)
                    {
                        width = plane.PixelWidth;
                        height = plane.PixelHeight;
                        max = new byte[width * height * 4];
                    }
                    else if (plane.PixelWidth != width || plane.PixelHeight != height)
                    {
                        // A plane of a different size is scaled to the canvas. With a 1000x800
                        // canvas and a 500x400 plane, both scale factors are 2.
                        plane = new TransformedBitmap(plane, new ScaleTransform((double)width / plane.PixelWidth, (double)height / plane.PixelHeight));
                    }

                    var pixels = new byte[max.Length];
                    // The stride is width * 4 because each BGRA pixel takes four bytes.
                    plane.CopyPixels(pixels, width * 4, 0);
                    for (var p = 0; p < pixels.Length; p++)
                    {
                        max[p] = Math.Max(max[p], pixels[p]);
                    }

                    // Integer percent after each plane: with 3 planes it reports 33, 66 and 100.
                    progress.Report((i + 1) * 100 / images.Count);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(output));
                var encoder = new PngBitmapEncoder();
                // The maxima are encoded at 96 DPI in the same BGRA layout.
                encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, max, width * 4)));
                using (var stream = File.Create(output))
                {
                    encoder.Save(stream);
                }
            }
        }
    }

    public class ZPlaneSelectViewModel
    {
        public ZPlaneSelectViewModel(LayerGroup stack)
        {
            Planes = stack.ImageLayers;
            // Preselects the first visible plane, else the first plane, else null for an empty
            // stack.
            SelectedPlane = Planes.FirstOrDefault(p => p.Visible) ?? Planes.FirstOrDefault();
        }

        public IList<ImageLayer> Planes { get; }
        public ImageLayer SelectedPlane { get; set; }
    }

    public class CreateAnnotationViewModel : ViewModelBase
    {
        /// <summary>
        /// OK only records Ok in Result. It does not close anything, and Result stays Cancel unless
        /// OK is used.
        /// </summary>
        public CreateAnnotationViewModel() =>
            OKCommand = new UiRelayCommand(() => Result = Result.Ok, () => !string.IsNullOrWhiteSpace(Text));

        public string DialogTitle => "Create Annotation";
        public string Text { get; set; }
        public ICommand OKCommand { get; }
        public Result Result { get; private set; } = Result.Cancel;
    }

    public class SaveImageSelectionViewModel : ViewModelBase
    {
        private readonly double aspect;
        private string filename;
        private int width;

        public SaveImageSelectionViewModel(Size regionPixels)
        {
            // Aspect is height over width, and a zero width uses 1. A 2000x1000 region gives 0.5,
            // so a width of 800 yields a height of 400.
            aspect = regionPixels.Width > 0 ? (double)regionPixels.Height / regionPixels.Width : 1;
            // Width is kept at 1 or more.
            width = Math.Max(1, regionPixels.Width);
            // Without a loaded project, the file defaults to the user's Pictures folder with a
            // timestamped name.
            var folder = LayerControlViewModel.Project?.FolderPath ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            filename = Path.Combine(folder, "Selection_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".tif");
            BrowseCommand = new UiRelayCommand(() =>
            {
                var dialog = new SaveFileDialog { Filter = "TIFF image (*.tif)|*.tif", FileName = Path.GetFileName(Filename) };
                if (dialog.ShowDialog() == true)
                {
                    Filename = dialog.FileName;
                }
            });
        }

        public ProjectImageFormat[] FileFormats { get; } = { ProjectImageFormat.PflScaleTiff, ProjectImageFormat.TiledTiff };
        public ProjectImageFormat FileFormat { get; set; } = ProjectImageFormat.PflScaleTiff;
        public bool AddScaleBar { get; set; } = true;
        public ICommand BrowseCommand { get; }
        public string Filename { get => filename; set => Set(ref filename, value); }
        /// <summary>
        /// Values of zero or less are ignored. An accepted change also notifies Height, which is
        /// derived from it.
        /// </summary>
        public int Width { get => width; set { if (value > 0 && Set(ref width, value)) OnPropertyChanged(nameof(Height)); } }
        /// <summary>
        /// Rounded and never below 1.
        /// </summary>
        public int Height => Math.Max(1, (int)Math.Round(width * aspect));
        public Size TargetSize => new Size(Width, Height);
    }

    public class AlignmentQuestionViewModel
    {
        public AlignmentQuestionViewModel(string question)
        {
            Question = question;
        }

        public string Question { get; }
    }

    public class SelectImageSeriesViewModel : ViewModelBase
    {
        private string[] files = new string[0];

        public SelectImageSeriesViewModel() => BrowseCommand = new UiRelayCommand(() =>
        {
            var dialog = new OpenFileDialog { Multiselect = true, Filter = "Images|*.png;*.tif;*.tiff;*.jpg;*.bmp" };
            // A cancelled dialog keeps the earlier selection.
            Files = dialog.ShowDialog() == true ? dialog.FileNames : Files;
        });

        public string[] Files { get => files; private set => Set(ref files, value); }
        public ICommand BrowseCommand { get; }
    }

    public class HolderSelectViewModel
    {
        public HolderSelectViewModel(IList<IHolderInfo> holders, IHolderInfo current)
        {
            Holders = holders;
            // A current holder that is not in the list is replaced by the first holder, or by null
            // when the list is empty.
            SelectedHolder = holders.Contains(current) ? current : holders.FirstOrDefault();
        }

        public IList<IHolderInfo> Holders { get; }
        public IHolderInfo SelectedHolder { get; set; }
    }

    public class PresentationModeViewModel
    {
        public bool HideControls { get; set; } = true;
    }

    public class SettingsViewModel
    {
        /// <summary>
        /// The collection is taken from the UI population service once, when the view model is
        /// built.
        /// </summary>
        public ObservableCollection<SettingsTabControlPlugin> Tabs { get; } = MapsServices.GetService<IUIPopulationService>().SettingsTabs;
    }

    public class ApplicationSettingsViewModel : ViewModelBase
    {
        private readonly ILanguageSettings language;
        private readonly IViewerSettings viewer;
        private readonly string startLanguage;

        private ApplicationSettingsViewModel(IConfigurationService configuration)
        {
            language = configuration.GetSettings<ILanguageSettings>();
            viewer = configuration.GetSettings<IViewerSettings>();
            // The language at construction is kept so that Restart can tell whether it has
            // changed.
            startLanguage = language.Language;
            // Restart closes Maps without the quit prompt, so it waits, as quitting does, until no job runs.
            RestartCommand = new UiRelayCommand(() => RaiseRestart(this, new[] { "-waitforotherprocess" }),
                () => language.Language != startLanguage && !JobMonitor.IsAnyRunning);
        }

        public static ApplicationSettingsViewModel Create(IPerseusApplication app) => new ApplicationSettingsViewModel(app.ServiceContainer.GetService<IConfigurationService>());

        public IList<string> Languages { get; } = new[] { "en-US", "de-DE", "fr-FR", "ja-JP", "zh-CN" };
        /// <summary>
        /// The keys of the standard inputs profiles, or an empty list when no inputs settings are
        /// returned.
        /// </summary>
        public IList<string> InputsProfiles { get; } = InputsHelper.GetInputsSettings()?.StandardInputs.Keys.ToList() ?? new List<string>();
        public ICommand RestartCommand { get; }
        /// <summary>
        /// These setters write straight into the settings objects; the view model keeps no copy.
        /// </summary>
        public string Language { get => language.Language; set => language.Language = value; }
        public bool HotKeysEnabled { get => language.HotKeysEnabled; set => language.HotKeysEnabled = value; }
        public string InputsProfile { get => viewer.InputsProfile; set => viewer.InputsProfile = value; }
    }

    public class StitchingSettingsViewModel
    {
        /// <summary>
        /// Fetched once when the view model is built.
        /// </summary>
        private readonly IStitchingSettings settings = MapsServices.GetService<IConfigurationService>().GetSettings<IStitchingSettings>();

        public IList<StitchingProfile> StitchingProfiles => settings.StitchingProfiles;
        public StitchingProfile StitchingPreset { get => settings.StitchingPreset; set => settings.StitchingPreset = value; }
    }

    public class InternalSettingsViewModel
    {
        private readonly string currentVersionAppDataFullPath;
        private readonly ILanguageSettings language;

        public InternalSettingsViewModel(string currentVersionAppDataFullPath, IConfigurationService configuration)
        {
            this.currentVersionAppDataFullPath = currentVersionAppDataFullPath;
            language = configuration.GetSettings<ILanguageSettings>();
            // The folder is created if it is missing before it is opened.
            OpenAppDataFolderCommand = new UiRelayCommand(() => ProjectHelperViewModel.OpenInShell(currentVersionAppDataFullPath));
        }

        public string AppDataPath => currentVersionAppDataFullPath;
        public ICommand OpenAppDataFolderCommand { get; }
        public bool EditTranslationsEnabled { get => language.EditTranslationsEnabled; set => language.EditTranslationsEnabled = value; }
    }

    public class AboutViewModel
    {
        /// <summary>
        /// Uses the entry assembly's attributes, or this library's when there is no entry assembly.
        /// </summary>
        private static readonly Assembly Entry = Assembly.GetEntryAssembly() ?? typeof(AboutViewModel).Assembly;

        /// <summary>
        /// Falls back to the assembly's simple name when no product attribute is set.
        /// </summary>
        public string ProductName => Entry.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? Entry.GetName().Name;
        public string Version => Entry.GetName().Version.ToString();
        public string Copyright => Entry.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
    }

    public class LicenseTermsViewModel
    {
        /// <summary>
        /// Resolves to Eula\Prerelease.txt or Eula\Release.txt under the application folder,
        /// depending on the prerelease flag.
        /// </summary>
        public static string EulaFilePath => ViewModelBase.BesideExe("Eula", PrereleaseTrial.IsPrereleaseVersion ? "Prerelease.txt" : "Release.txt");

        public bool CanShowLicense => File.Exists(EulaFilePath);
        /// <summary>
        /// The file is read again on every access. It is empty when the file is missing.
        /// </summary>
        public string EulaText => CanShowLicense ? File.ReadAllText(EulaFilePath) : string.Empty;
    }

    /// <summary>The splash screen's text; Message may be set from any thread.</summary>
    public class SplashScreenViewModel : ViewModelBase
    {
        /// <summary>
        /// Volatile, so a reader on another thread sees the latest assignment.
        /// </summary>
        private volatile string message = "Starting...";

        public SplashScreenViewModel(bool offlineViewer)
        {
            Title = offlineViewer ? "Maps Offline Viewer" : "Maps";
        }

        public string Title { get; }
        public string Version => new AboutViewModel().Version;

        public string Message
        {
            get => message;
            set
            {
                message = value;
                // PropertyChanged is raised on whichever thread set the message.
                OnPropertyChanged();
            }
        }
    }

    /// <summary>Writes the user's description beside the log files and opens their folder, for the report to be sent; then Done.</summary>
    public class BugReportViewModel
    {
        public BugReportViewModel()
        {
            CreateReportCommand = new UiRelayCommand(() =>
            {
                // The report goes into the folder of the current log file, which is created if it
                // is missing.
                var folder = Path.GetDirectoryName(Rendario.Logging.Log.LogFilePath);
                var about = new AboutViewModel();
                // The report is a line with product, version and operating system, then the
                // description. A failed write shows an error and leaves the dialog open without
                // raising Done.
                if (ProjectHelperViewModel.Try("Bug Report", () => File.WriteAllText(
                        Path.Combine(Directory.CreateDirectory(folder).FullName, "BugReport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"),
                        about.ProductName + " " + about.Version + ", " + Environment.OSVersion + Environment.NewLine + Description)))
                {
                    ProjectHelperViewModel.OpenInShell(folder);
                    Done?.Invoke(this, EventArgs.Empty);
                }
            });
            CancelCommand = new UiRelayCommand(() => Done?.Invoke(this, EventArgs.Empty));
        }

        public event EventHandler Done;

        public string Description { get; set; }
        public ICommand CreateReportCommand { get; }
        public ICommand CancelCommand { get; }
    }
}
