/*
 * View models for the program's dialogs. A EULA base class takes its file name from each subclass
 * and records acceptance in the application settings. A holder picker collects holders from the
 * active plug-ins and keeps the last choice in a static property. Registration and multi-channel
 * dialogs only preselect or expose choices. A workflow picker closes itself and then starts the
 * chosen workflow through the workflow service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.ViewLookupService;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels.Dialogs
{
    /// <summary>
    /// The EULA the user accepts once per program version; its file name is kept in the version's
    /// application settings, so accepting the release EULA does not pass the prerelease one.
    /// ShowDialog returns Yes only when the EULA file exists and the dialog returned true.
    /// </summary>
    public abstract class EulaViewModelBase
    {
        /// <summary>
        /// Each subclass returns a bare file name; ShowDialog stores this same name in AcceptedEula
        /// on acceptance.
        /// </summary>
        protected abstract string EulaFileName { get; }

        /// <summary>
        /// ViewModelBase.BesideExe builds the path from the folder name "Eula" and the subclass's
        /// file name.
        /// </summary>
        private string EulaFile => ViewModelBase.BesideExe("Eula", EulaFileName);

        /// <summary>
        /// Reads the whole file on every access. ShowDialog only creates the view after checking
        /// that the file exists.
        /// </summary>
        public string EulaText => File.ReadAllText(EulaFile);

        /// <summary>
        /// The settings are looked up through the service locator on every access, not cached.
        /// </summary>
        private static IApplicationSettings Settings => MapsServices.GetService<IConfigurationService>().GetSettings<IApplicationSettings>();

        /// <summary>
        /// The check passes only when the stored name equals the file-name part of
        /// LicenseTermsViewModel.EulaFilePath. For example, "Release.txt" stored after accepting
        /// the release EULA matches only a path ending in Release.txt.
        /// </summary>
        public static bool IsCurrentVersionEulaConfirmed() => Settings.AcceptedEula == Path.GetFileName(LicenseTermsViewModel.EulaFilePath);

        public Result ShowDialog()
        {
            // The short-circuit skips the view lookup when the file is absent. A null view from
            // the lookup is handled the same way.
            var window = File.Exists(EulaFile) ? MapsServices.GetService<IViewLookupService>().CreateDialogView(this) : null;
            if (window == null)
            {
                Log.Error("The EULA " + EulaFile + " or its dialog is missing.");
                return Result.No;
            }

            window.Topmost = ViewModelBase.UseTopMostDialogs;
            // Window.ShowDialog returns a nullable bool, so both false and null count as a refusal
            // and leave the settings untouched.
            if (window.ShowDialog() != true)
            {
                return Result.No;
            }

            Settings.AcceptedEula = EulaFileName;
            return Result.Yes;
        }
    }

    public class EulaReleaseDialogViewModel : EulaViewModelBase
    {
        protected override string EulaFileName => "Release.txt";
    }

    public class EulaPrereleaseDialogViewModel : EulaViewModelBase
    {
        protected override string EulaFileName => "Prerelease.txt";
    }

    public class HolderSelectDialogViewModel
    {
        private readonly Func<IHolderInfo, bool> holderFilter;

        public HolderSelectDialogViewModel(Func<IHolderInfo, bool> holderFilter)
        {
            this.holderFilter = holderFilter;
        }

        /// <summary>
        /// Static, so the choice is shared by every instance and survives between dialogs. It is
        /// null until the first choice is made with Ok.
        /// </summary>
        public static IHolderInfo CurrentHolder { get; private set; }

        public void ShowDialog()
        {
            // Each active plug-in contributes its controls and itself. Only those that are
            // IHolderInfo are kept, and a null filter admits all of them. Distinct drops an object
            // reached twice, such as a plug-in listed among its own controls.
            var holders = MapsServices.GetService<IPerseusApplication>().PluginContainer.Plugins.Values.Where(p => p.Active)
                .SelectMany(p => p.Controls.Append(p)).OfType<IHolderInfo>().Where(h => holderFilter == null || holderFilter(h)).Distinct().ToList();
            var content = new HolderSelectViewModel(holders, CurrentHolder);
            if (MapsServices.GetService<IDialogService>().ShowCustomContentDialog("Select Holder", content, ButtonPreset.OkCancel, HorizontalAlignment.Right) == Result.Ok)
            {
                // Ok with nothing selected keeps the previous holder. Cancel changes nothing.
                CurrentHolder = content.SelectedHolder ?? CurrentHolder;
            }
        }
    }

    public class RegistrationDialogViewModel
    {
        public RegistrationDialogViewModel(string message, List<ChannelDef> channels, int currentChannelIndex, List<StitchingProfile> profiles,
            StitchingProfile defaultProfile)
        {
            Message = message;
            Channels = channels;
            Profiles = profiles;
            // ElementAtOrDefault gives null for an index outside the list. With 3 channels and
            // index 5 (or -1), the first channel is chosen instead. An empty list gives null.
            SelectedChannel = channels.ElementAtOrDefault(currentChannelIndex) ?? channels.FirstOrDefault();
            // The default profile is used even if it is not in the list. Without one, the first
            // profile is used, or null if the list is empty.
            SelectedProfile = defaultProfile ?? profiles.FirstOrDefault();
        }

        public string Message { get; }
        public List<ChannelDef> Channels { get; }
        public List<StitchingProfile> Profiles { get; }
        public ChannelDef SelectedChannel { get; set; }
        public StitchingProfile SelectedProfile { get; set; }
    }

    public class MultiChannelDialogViewModel
    {
        public MultiChannelDialogViewModel(TileLayer layer)
        {
            // A copy taken at construction, so channels added to the layer later do not appear.
            Channels = layer.ChannelDefinitions.ToList();
        }

        public IList<ChannelDef> Channels { get; }
        /// <summary>
        /// Starts empty; the dialog's selection is read from this collection.
        /// </summary>
        public ObservableCollection<ChannelDef> SelectedChannels { get; } = new ObservableCollection<ChannelDef>();
    }

    public class WorkflowSelectionDialogViewModel : DialogViewModelBase
    {
        public WorkflowSelectionDialogViewModel()
        {
            var service = MapsServices.GetService<IWorkflowService>();
            Workflows = service.GetWorkflows().ToList();
            // The first workflow is preselected. With no workflows it is null, and the start
            // command stays disabled.
            SelectedWorkflow = Workflows.FirstOrDefault();
            StartWorkflowCommand = new UiRelayCommand(() =>
            {
                // The dialog is closed with Ok first, and only then is the selected workflow
                // handed to the service.
                Close(Result.Ok);
                service.StartWorkflow(SelectedWorkflow);
            }, () => SelectedWorkflow != null);
        }

        public IList<IWorkflow> Workflows { get; }
        public IWorkflow SelectedWorkflow { get; set; }
        public ICommand StartWorkflowCommand { get; }
    }
}
