using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services;
using Maps.UI.ViewModels;

namespace Maps.UI.Workflows;

/// <summary>The workflows Maps itself offers: tile registration, and fiducial alignment when a microscope is registered.</summary>
public class CoreWorkflowCreator(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
{
    public IEnumerable<IWorkflow> GetWorkflows()
    {
        yield return TileRegistration();
        var microscope = application.ServiceContainer.GetService<IMicroscopeService>();
        if (microscope != null && !application.PerseusApplicationInfo.IsOfflineViewer)
        {
            yield return FiducialAlignment(microscope);
        }
    }

    /// <summary>Select a tile set, choose channel and profile (the registration dialog queues the job), wait for the job.</summary>
    private IWorkflow TileRegistration()
    {
        TileLayer layer = null;
        var workflow = new CoreWorkflow("Tile Registration", "Registers the tiles of the selected tile set with a chosen channel and profile.");
        workflow.AddStep("Select tile set", () =>
        {
            layer = mainWindowViewModel.LayerControlViewModel.SelectedTileLayer ?? LayerControlViewModel.Project?.TileLayers.FirstOrDefault();
            if (layer == null)
            {
                ProjectHelperViewModel.ShowError("Tile Registration", "The project holds no tile set.");
            }

            return layer != null;
        });
        workflow.AddStep("Choose channel and profile", () =>
        {
            workflow.ShowRegistrationDialog(layer);
            return (application.ServiceContainer.GetService<IRegistrationService>() as RegistrationService)?.FindJob(layer) != null ||
                   layer.Tiles.Count > 0 && layer.Tiles.All(t => t.Registered);
        });
        workflow.AddStep("Register tiles", async () =>
        {
            var watcher = application.StitchManager.CreateRegistrationWatcher(layer);
            var done = new TaskCompletionSource<bool>();
            watcher.Finished += (s, e) => done.TrySetResult(!e.Cancelled && e.Error == null);
            JobMonitor.Track(watcher);
            watcher.Run();
            var ok = await done.Task;
            watcher.Dispose();
            if (ok)
            {
                mainWindowViewModel.LayerControlViewModel.SaveProject();
                MapsServices.GetService<INotificationPopupService>()?.ShowNotification(layer.DisplayName + " is registered.");
            }

            return ok;
        });
        return workflow;
    }

    /// <summary>Prepare the microscope, find the fiducial (a bright mark) in a live image, centre the viewer on the stage position.</summary>
    private IWorkflow FiducialAlignment(IMicroscopeService microscope)
    {
        var workflow = new CoreWorkflow("Fiducial Alignment", "Finds the holder's fiducial with the microscope and centres the viewer on it.");
        workflow.AddStep("Prepare microscope", () => Task.Run(() =>
        {
            workflow.PromptFiducial(false, null);
            return microscope.IsConnected;
        }));
        workflow.AddStep("Find fiducial", () => Task.Run(() =>
        {
            for (var attempt = 0; attempt < 3; attempt++)
            {
                if (FiducialVisible(microscope))
                {
                    return true;
                }

                workflow.PromptFiducial(true, "The fiducial was not found in the live image. Adjust focus, brightness or stage position and try again.");
            }

            return false;
        }));
        workflow.AddStep("Centre on fiducial", () =>
        {
            var viewer = mainWindowViewModel.ViewerControlViewModel;
            var size = viewer.ActualFieldOfView.IsEmpty ? new Size(1e-3, 1e-3) : viewer.ActualFieldOfView.Size;
            viewer.CurrentFieldOfView = new Rect(microscope.StageX - size.Width / 2, microscope.StageY - size.Height / 2, size.Width, size.Height);
            Log.Info("Fiducial found at stage " + microscope.StageX + ", " + microscope.StageY + " m.");
            return true;
        });
        return workflow;
    }

    /// <summary>One live frame (5 s at most); the fiducial shows as pixels near full brightness.</summary>
    private static bool FiducialVisible(IMicroscopeService microscope)
    {
        LiveFrameEventArgs frame = null;
        using (var received = new ManualResetEventSlim())
        {
            EventHandler<LiveFrameEventArgs> handler = (s, e) =>
            {
                frame = e;
                received.Set();
            };
            microscope.LiveFrameReceived += handler;
            microscope.StartLive();
            received.Wait(TimeSpan.FromSeconds(5));
            microscope.StopLive();
            microscope.LiveFrameReceived -= handler;
        }

        return frame?.Pixels?.Length > 0 && frame.Pixels.Max() >= 200;
    }
}

internal class WorkflowStep(string name, Func<Task<bool>> run) : IWorkflowStep
{
    public string Name { get; } = name;
    public Func<Task<bool>> Run { get; } = run;
}

/// <summary>Runs its steps in order from Start; a step returning false (or failing) ends the workflow early.</summary>
internal class CoreWorkflow(string name, string description) : ViewModelBase, IWorkflow
{
    private IWorkflowStep currentStep;

    public string Name { get; } = name;
    public string Description { get; } = description;
    public IList<IWorkflowStep> Steps { get; } = new List<IWorkflowStep>();
    public IWorkflowStep CurrentStep { get => currentStep; private set => Set(ref currentStep, value); }

    public void AddStep(string stepName, Func<Task<bool>> run) => Steps.Add(new WorkflowStep(stepName, run));
    public void AddStep(string stepName, Func<bool> run) => AddStep(stepName, () => Task.FromResult(run()));
    internal void ShowRegistrationDialog(TileLayer layer) => RaiseShowRegistrationDialog(this, layer);
    internal void PromptFiducial(bool retry, string info) => RaiseFiducialPrompt(this, new FiducialPromptEventArgs(retry, info, this));

    public async void Start()
    {
        try
        {
            foreach (WorkflowStep step in Steps)
            {
                CurrentStep = step;
                if (!await step.Run())
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Workflow " + Name + " failed.", ex);
            ProjectHelperViewModel.ShowError(Name, ex.Message);
        }
        finally
        {
            CurrentStep = null;
            MapsServices.GetService<IWorkflowService>().EndWorkflow();
        }
    }

    public override string ToString() => Name;
}
