/*
 * Shell view models for the Perseus window. Most wrap Maps view models and turn user actions into
 * raises on the ViewModelBase bus, while the plain option classes only carry a dialog's inputs and
 * answers. The viewer view model holds the plane, visible area and view size that the viewer
 * control reports. Its SaveSelection chains an options prompt, a save-file prompt and a
 * RequestSaveSelection raise, and stops at the first cancel. The file menu builds its commands
 * over the main window view model and gates each with a predicate such as an open project or
 * QuitEnabled. The live imaging model derives a gamma-corrected grey image from LiveImage each
 * time that image is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
using Rendario.Applications.Perseus.ViewModels.LayerControlViewModels;
using MapsVM = Maps.UI.ViewModels;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class ViewerControlViewModel : MapsVM.ViewerControlViewModel
    {
        /// <summary>
        /// Set raises PropertyChanged for Plane, and the viewer control reloads its images in
        /// response.
        /// </summary>
        private int plane;

        /// <summary>
        /// Raised by PickPoint with a point in stage coordinates, which the viewer control sends on
        /// a Ctrl+left-click.
        /// </summary>
        public event EventHandler<Point> PointPicked;

        /// <summary>The plane of each image the view draws (from 0); -1 draws the brightest of all planes.</summary>
        public int Plane { get => plane; set => Set(ref plane, value); }

        /// <summary>The stage area the view shows and its size in pixels, reported by the view.</summary>
        public MapsVM.SelectionArea VisibleArea { get; set; }
        /// <summary>
        /// The viewer control writes both each time ActualFieldOfView changes. The file menu
        /// enables SaveSelectionCommand only while VisibleArea is not null.
        /// </summary>
        public System.Drawing.Size ViewSize { get; set; }

        public void PickPoint(Point stage) => PointPicked?.Invoke(this, stage);

        /// <summary>
        /// Announces a change of "Layers" without changing any value, which makes the viewer
        /// control invalidate its content.
        /// </summary>
        public void Refresh() => OnPropertyChanged("Layers");

        public void SaveSelection()
        {
            // The proposed target size is twice the view's pixel size, so an 800×600 view proposes
            // 1600×1200. The user may change it in the prompt.
            var options = new SaveImageSelectionViewModel { Width = ViewSize.Width * 2, Height = ViewSize.Height * 2 };
            // PromptOptions is false when the user cancels, and also when no window handles the
            // prompt, because the arguments start as Cancel.
            if (!ViewModelBase.PromptOptions(nameof(ViewModelBase.ImageSelectionOptionsPrompted), new ViewModelBase.ImageSelectionOptionsEventArgs { ViewModel = options }))
            {
                return;
            }

            var hdView = options.Format == ImageFormat.HdView;
            // HD View saves offer only .hdv, while TIFF offers TIFF, PNG, JPEG and Bitmap. The
            // file name is null when the dialog is cancelled.
            var file = ViewModelBase.PromptSaveFile("Save Selection", hdView ? "HD View|*.hdv" : options.Format == ImageFormat.Tiff ? "TIFF|*.tif|PNG|*.png|JPEG|*.jpg|Bitmap|*.bmp" : "TIFF|*.tif", "Selection");
            if (file != null)
            {
                // The window does the rendering and writing. This passes it the chosen format,
                // size, scale-bar flag and file, together with the current VisibleArea.
                ViewModelBase.Raise(nameof(ViewModelBase.RequestSaveSelection), this, new SaveSelectionRequestEventArgs { FileFormat = options.Format, Area = VisibleArea,
                    TargetSize = new System.Drawing.Size(options.Width, options.Height), AddScaleBar = options.AddScaleBar, Filename = file });
            }
        }
    }

    public class FileMenuViewModel : ViewModelBase
    {
        private readonly MainWindowViewModel main;
        private bool quitEnabled = true;

        /// <summary>
        /// Each command pairs an action with an optional enable predicate. hasProject requires an
        /// open project and is shared by the folder and properties commands.
        /// </summary>
        public FileMenuViewModel(MainWindowViewModel main)
        {
            this.main = main;
            Func<bool> hasProject = () => main.ProjectManager.CurrentProject != null;
            // Opens the project's folder through the shell with Process.Start.
            OpenProjectFolderCommand = Command(() => Process.Start(main.ProjectManager.CurrentProject.FolderPath), hasProject);
            SaveScreenshotCommand = Command(SaveScreenshot);
            // The history view model is both the sender and the requesting view model. The command
            // is enabled only while main.CanChangeProject is true.
            OpenProjectCommand = Command(() => Raise(nameof(RequestShowProjectHistory), main.ProjectHistoryViewModel, new ShowEventArgs { RequestingViewModel = main.ProjectHistoryViewModel }), () => main.CanChangeProject);
            ProjectPropertiesCommand = Command(() => Raise(nameof(RequestProjectProperties), this, EventArgs.Empty), hasProject);
            TemplatesCommand = Command(() => Raise(nameof(ShowTemplates), this, EventArgs.Empty));
            // Enabled only when the viewer view model is set and has a VisibleArea.
            SaveSelectionCommand = Command(() => ViewerControlViewModel.SaveSelection(), () => ViewerControlViewModel?.VisibleArea != null);
            BugReportCommand = Command(() => Raise(nameof(RequestShowBugReport), this, new ShowEventArgs { RequestingViewModel = new MapsVM.BugReportViewModel() }));
            // The restart request carries the -waitforotherprocess argument. Restart and Quit are
            // both disabled while QuitEnabled is false.
            RestartCommand = Command(() => Raise(nameof(RequestRestart), this, new RestartEventArgs { CommandLineArgs = new[] { "-waitforotherprocess" } }), () => QuitEnabled);
            QuitCommand = Command(Quit, () => QuitEnabled);
        }

        public ICommand OpenProjectFolderCommand { get; }
        public ICommand SaveScreenshotCommand { get; }
        public ICommand OpenProjectCommand { get; }
        public ICommand ProjectPropertiesCommand { get; }
        public ICommand TemplatesCommand { get; }
        public ICommand SaveSelectionCommand { get; }
        public ICommand BugReportCommand { get; }
        public ICommand RestartCommand { get; }
        public ICommand QuitCommand { get; }
        public ViewerControlViewModel ViewerControlViewModel { get; set; }
        public bool QuitEnabled { get => quitEnabled; set => Set(ref quitEnabled, value); }

        /// <summary>
        /// The project is closed first, and only then is the window asked to close.
        /// </summary>
        public void Quit()
        {
            main.ProjectManager.CloseProject();
            Raise(nameof(RequestClose), this, EventArgs.Empty);
        }

        private void SaveScreenshot()
        {
            // The window fills Bitmap in the request's arguments. With no handler or no image it
            // stays null: no file prompt appears, and using skips disposal of a null value.
            using (var bitmap = Raise(nameof(RequestScreenshot), this, new ScreenshotRequestEventArgs()).Bitmap)
            {
                // The default name stamps the local time as year-month-day and
                // hours-minutes-seconds without colons, since colons cannot appear in file names.
                var file = bitmap == null ? null : PromptSaveFile("Save Viewer Screenshot", "PNG|*.png", "Screenshot " + DateTime.Now.ToString("yyyy-MM-dd HHmmss"));
                if (file != null)
                {
                    bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                    // Confirms the saved path in an info message given a 3-second span.
                    ShowMessage("Saved as " + file, "Screenshot", ShowMessageButtons.None, ShowMessageImage.Info, 3);
                }
            }
        }
    }

    public class ActionToolBoxViewModel : MapsVM.ActionToolBoxViewModel
    {
        public ActionToolBoxViewModel(ViewerControlViewModel viewer, LayersViewModel layers) : base(viewer)
        {
            // The command is enabled only when the selected edit control is an image edit control,
            // and the cast relies on that.
            RotateToCommand = ViewModelBase.Command(() =>
            {
                var edit = (ImageEditControlViewModel)layers.SelectedEditControl;
                var text = ViewModelBase.PromptUserInput("Rotate To", "Rotation of '" + edit.Item.Name + "' in degrees:", edit.Rotation.ToString(CultureInfo.CurrentCulture));
                // The value is parsed in the current culture, matching how the current rotation
                // was shown. A cancelled prompt returns null, TryParse fails, and the rotation is
                // unchanged.
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var degrees))
                {
                    // The remainder keeps its sign: 450 becomes 90, 720 becomes 0, and -30 stays
                    // -30.
                    edit.Rotation = degrees % 360;
                }
            }, () => layers.SelectedEditControl is ImageEditControlViewModel);
        }

        public ICommand RotateToCommand { get; }
    }

    public class LiveImagingViewModel : MapsVM.LiveImagingViewModel
    {
        private double gamma = 1;

        public LiveImagingViewModel()
        {
            // Every change of LiveImage is passed on as a change of DisplayImage, so bindings to
            // the corrected image follow new frames.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(LiveImage))
                {
                    OnPropertyChanged(nameof(DisplayImage));
                }
            };
        }

        /// <summary>
        /// Set returns true only when the value differs, so DisplayImage is announced only on a
        /// real change.
        /// </summary>
        public double Gamma { get => gamma; set { if (Set(ref gamma, value)) OnPropertyChanged(nameof(DisplayImage)); } }

        /// <summary>The live image with each grey value v (0..1) shown as v^(1/Gamma).</summary>
        public BitmapSource DisplayImage
        {
            get
            {
                var image = LiveImage;
                // With no image, or with a gamma of exactly 1, the source is returned as it is and
                // skips the grey conversion.
                if (image == null || Gamma == 1)
                {
                    return image;
                }

                // The image is reduced to 8-bit grey, so a colour frame shows in grey once gamma
                // is not 1. At one byte per pixel the stride equals the width.
                var gray = new FormatConvertedBitmap(image, PixelFormats.Gray8, null, 0);
                var pixels = new byte[gray.PixelWidth * gray.PixelHeight];
                gray.CopyPixels(pixels, gray.PixelWidth, 0);
                // A 256-entry table maps each grey value. With Gamma 2, the value 64 gives 255 ×
                // (64/255)^0.5 ≈ 127.7, which rounds to 128, so dark values are lifted.
                var lut = Enumerable.Range(0, 256).Select(v => (byte)Math.Round(255 * Math.Pow(v / 255.0, 1 / Gamma))).ToArray();
                for (var i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = lut[pixels[i]];
                }

                // A new 96 dpi bitmap is built on every read of the property; nothing caches the
                // result.
                return BitmapSource.Create(gray.PixelWidth, gray.PixelHeight, 96, 96, PixelFormats.Gray8, null, pixels, gray.PixelWidth);
            }
        }
    }

    public class SplashScreenViewModel : MapsVM.SplashScreenViewModel
    {
        public SplashScreenViewModel() : base(false) { }
    }

    public class MessageBoxViewButton : MapsVM.MessageBoxViewButton
    {
        /// <summary>
        /// The result is cast to the Maps enum by numeric value, so each ShowMessageResult must
        /// have the same number as its MessageDialog.Result counterpart.
        /// </summary>
        public MessageBoxViewButton(string text, ShowMessageResult result, bool isDefault, bool isCancel)
            : base(text, (MessageDialog.Result)result, isDefault, isCancel) { }
    }

    public class MessageBoxViewModel : MapsVM.MessageBoxViewModel
    {
        /// <summary>
        /// These hide the base properties and convert between the Perseus and Maps enums by numeric
        /// value, in both directions.
        /// </summary>
        public new ShowMessageButtons Buttons { get => (ShowMessageButtons)base.Buttons; set => base.Buttons = (MessageDialog.ButtonPreset)value; }
        public new ShowMessageImage Image { get => (ShowMessageImage)base.Image; set => base.Image = (MessageDialog.DialogIcon)value; }
        public ShowMessageResult Result => (ShowMessageResult)DialogResult;

        /// <summary>
        /// Wraps the Perseus result in a Maps button before it is added.
        /// </summary>
        public void AddCustomButton(string text, ShowMessageResult result, bool isDefault, bool isCancel) => AddCustomButton(new MessageBoxViewButton(text, result, isDefault, isCancel));
    }

    public class WorkingAndProgressViewModel : ViewModelBase
    {
        private string text;
        private int progress;

        /// <summary>
        /// Caption is fixed. RunWithNotice also uses it to title the error it shows when the work
        /// fails.
        /// </summary>
        public WorkingAndProgressViewModel(string caption, string text, bool showsProgress)
        {
            Caption = caption;
            this.text = text;
            ShowsProgress = showsProgress;
        }

        public event EventHandler CloseRequested;

        public string Caption { get; }
        public bool ShowsProgress { get; }
        public bool Closed { get; private set; }
        public string Text { get => text; set => Set(ref text, value); }
        public int Progress { get => progress; set => Set(ref progress, value); }

        /// <summary>
        /// Marshalled to the UI thread so worker code can call it. Closed is set before
        /// CloseRequested, so handlers already see the notice as closed.
        /// </summary>
        public void Close() => OnUIThread(() =>
        {
            Closed = true;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        });
    }

    public class SimplePromptDialogViewModel : ViewModelBase
    {
        private string enteredText;

        public string EnteredText { get => enteredText; set => Set(ref enteredText, value); }
    }

    public class AlignmentQuestionViewModel
    {
        public string Question { get; set; }
        public AlignmentQuestionResult Result { get; set; }
    }

    public class DuplicateProjectViewModel
    {
        public DuplicateProjectViewModel(bool fromSameLocation)
        {
            FromSameLocation = fromSameLocation;
        }

        /// <summary>A project already in the projects folder can only be opened, not copied there again.</summary>
        public bool FromSameLocation { get; }
        public bool CanImportCopy => !FromSameLocation;
        public DuplicateProjectSolution Solution { get; set; }
    }

    public class StitchingOptionsViewModel
    {
        public IList<StitchingProfile> Profiles { get; set; }
        public StitchingProfile Profile { get; set; }
        public IList<string> Channels { get; set; }

        /// <summary>-1: the layer's reference channel.</summary>
        public int ChannelIndex { get; set; } = -1;
    }

    public class ZPlaneSelectViewModel
    {
        public int PlaneCount { get; set; }
        public int PlaneIndex { get; set; }
        public bool UseAllPlanes { get; set; }
    }

    public class MipOptionsViewModel
    {
        public int PlaneCount { get; set; }
        public int FirstPlane { get; set; } = 1;
        public int LastPlane { get; set; }
        public string Name { get; set; }
    }

    public class SaveImageSelectionViewModel
    {
        /// <summary>
        /// Lists every ImageFormat value for the options dialog. By default Tiff is chosen and a
        /// scale bar is requested.
        /// </summary>
        public IList<ImageFormat> Formats { get; } = (ImageFormat[])Enum.GetValues(typeof(ImageFormat));
        public ImageFormat Format { get; set; } = ImageFormat.Tiff;
        public int Width { get; set; }
        public int Height { get; set; }
        public bool AddScaleBar { get; set; } = true;
    }

    public class AnnotationToolTipViewModel
    {
    }
}
