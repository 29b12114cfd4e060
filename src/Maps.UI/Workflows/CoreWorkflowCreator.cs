/*
 * Builds the guided workflows the main window offers and runs them step by step.
 * CoreWorkflowCreator assembles CoreWorkflow objects whose steps are closures over the main
 * window's view models and, for fiducial alignment, the microscope service. CoreWorkflow.Start
 * runs the steps in order and stops at the first one that returns false or throws, or once its run
 * is no longer the current one. Steps of one workflow share state through captured locals, so a
 * later step relies on what an earlier one set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services;
using Maps.UI.ViewModels;

namespace Maps.UI.Workflows
{
    /// <summary>
    /// Takes the application for its service container and application info, and the main window
    /// view model whose layer and viewer view models the steps drive.
    /// </summary>
    public class CoreWorkflowCreator
    {
        private readonly IPerseusApplication application;
        private readonly MainWindowViewModel mainWindowViewModel;

        public CoreWorkflowCreator(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            this.application = application;
            this.mainWindowViewModel = mainWindowViewModel;
        }

        /// <summary>
        /// The sequence is lazy, so the microscope lookup happens only when enumeration goes past
        /// tile registration. Fiducial alignment is offered only when a microscope service exists
        /// and the application is not the offline viewer.
        /// </summary>
        public IEnumerable<IWorkflow> GetWorkflows()
        {
            yield return TileRegistration();
            var microscope = application.ServiceContainer.GetService<IMicroscopeService>();
            if (microscope != null && !application.PerseusApplicationInfo.IsOfflineViewer)
            {
                yield return FiducialAlignment(microscope);
            }
        }

        private IWorkflow TileRegistration()
        {
            // Shared by both steps: the first sets it and the second registers it, so the steps
            // must run in this order.
            TileLayer layer = null;
            var workflow = new CoreWorkflow("Tile Registration", "Registers the selected tile set.");
            workflow.AddStep("Select tile set", () =>
            {
                // Prefers the tile set selected in the layer control, else the project's first
                // tile set; with no project or no tile sets the step fails and the workflow stops
                // here.
                layer = mainWindowViewModel.LayerControlViewModel.SelectedTileLayer ?? LayerControlViewModel.Project?.TileLayers.FirstOrDefault();
                if (layer == null)
                {
                    ProjectHelperViewModel.ShowError("Tile Registration", "The project holds no tile set.");
                }

                return layer != null;
            });
            workflow.AddStep("Choose channel and profile and register", async () =>
            {
                workflow.ShowRegistrationDialog(layer);
                // A false result ends the workflow without the notification.
                var ok = await mainWindowViewModel.LayerControlViewModel.WatchRegistration(layer);
                if (ok)
                {
                    // With no notification service no popup is shown, but the step still succeeds.
                    MapsServices.GetService<INotificationPopupService>()?.ShowNotification(layer.DisplayName + " is registered.");
                }

                return ok;
            });
            return workflow;
        }

        /// <summary>The fiducial is a bright mark in the live image; once found the viewer centres on the stage position.</summary>
        private IWorkflow FiducialAlignment(IMicroscopeService microscope)
        {
            // Three steps: check the connection, look for the fiducial, centre the viewer on the
            // stage. The first two run on a thread pool thread, so the five-second frame waits do
            // not hold up the caller's thread.
            var workflow = new CoreWorkflow("Fiducial Alignment", "Finds the holder's fiducial with the microscope.");
            workflow.AddStep("Prepare microscope", () => Task.Run(() =>
            {
                workflow.PromptFiducial(false, null);
                // A disconnected microscope ends the workflow after the prompt.
                return microscope.IsConnected;
            }));
            workflow.AddStep("Find fiducial", () => Task.Run(() =>
            {
                // Three looks; the user is asked to adjust the microscope only before another one.
                for (var attempt = 1; !FiducialVisible(microscope); attempt++)
                {
                    // Running turns false once the workflow is ended or started again, so a
                    // superseded run stops instead of prompting again.
                    if (attempt == 3 || !workflow.Running)
                    {
                        return false;
                    }

                    workflow.PromptFiducial(true, "The fiducial was not found in the live image. Adjust focus, brightness or stage position and try again.");
                }

                return true;
            }));
            workflow.AddStep("Center on fiducial", () =>
            {
                var viewer = mainWindowViewModel.ViewerControlViewModel;
                // Keeps the current field-of-view size, or a 1e-3 by 1e-3 square when the viewer
                // has none. Example: stage at (0.01, 0.02) with a 0.002 wide view gives a rect
                // spanning x 0.009 to 0.011.
                var size = viewer.ActualFieldOfView.IsEmpty ? new Size(1e-3, 1e-3) : viewer.ActualFieldOfView.Size;
                viewer.CurrentFieldOfView = new Rect(microscope.StageX - size.Width / 2, microscope.StageY - size.Height / 2, size.Width, size.Height);
                return true;
            });
            return workflow;
        }

        /// <summary>
        /// Looks at one live frame: subscribes, starts live, waits up to five seconds for a frame,
        /// then stops live and unsubscribes. The fiducial counts as visible only if a frame arrived
        /// and its brightest pixel is at least 200. The wait blocks the calling thread; both
        /// callers here invoke it inside Task.Run.
        /// </summary>
        private static bool FiducialVisible(IMicroscopeService microscope)
        {
            var frame = new TaskCompletionSource<LiveFrameEventArgs>();
            // TrySetResult keeps only the first frame; frames arriving before the unsubscribe are
            // ignored instead of throwing.
            EventHandler<LiveFrameEventArgs> handler = (s, e) => frame.TrySetResult(e);
            microscope.LiveFrameReceived += handler;
            microscope.StartLive();
            var received = frame.Task.Wait(TimeSpan.FromSeconds(5));
            microscope.StopLive();
            microscope.LiveFrameReceived -= handler;
            return received && frame.Task.Result.Pixels?.Length > 0 && frame.Task.Result.Pixels.Max() >= 200;
        }
    }

    internal class WorkflowStep : IWorkflowStep
    {
        public WorkflowStep(string name, Func<Task<bool>> run)
        {
            Name = name;
            Run = run;
        }

        public string Name { get; }
        public Func<Task<bool>> Run { get; }
    }

    /// <summary>
    /// Holds the ordered steps and runs them; CurrentStep raises change notification so a view can
    /// show the active step.
    /// </summary>
    internal class CoreWorkflow : ViewModelBase, IWorkflow
    {
        private IWorkflowStep currentStep;

        public CoreWorkflow(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
        public IList<IWorkflowStep> Steps { get; } = new List<IWorkflowStep>();
        public IWorkflowStep CurrentStep { get => currentStep; private set => Set(ref currentStep, value); }

        public void AddStep(string stepName, Func<Task<bool>> run) => Steps.Add(new WorkflowStep(stepName, run));
        /// <summary>
        /// Wraps a synchronous step: run is called when the step's turn comes, on the thread
        /// running Start, and its result is returned as a completed task.
        /// </summary>
        public void AddStep(string stepName, Func<bool> run) => AddStep(stepName, () => Task.FromResult(run()));
        internal void ShowRegistrationDialog(TileLayer layer) => RaiseShowRegistrationDialog(this, layer);
        internal void PromptFiducial(bool retry, string info) => RaiseFiducialPrompt(this, new FiducialPromptEventArgs(retry, info, this));

        // Each start is a run of its own; a run is over once the workflow is ended or started again.
        private readonly System.Threading.AsyncLocal<int> run = new System.Threading.AsyncLocal<int>();
        /// <summary>
        /// Counts starts; compared with the async-local run value it tells the newest run from
        /// older ones.
        /// </summary>
        private int runs;

        /// <summary>
        /// Because run is AsyncLocal, code started by a run, including the Task.Run bodies of the
        /// fiducial steps, sees that run's number. Example: a first Start sets run and runs to 1; a
        /// second Start sets them to 2, so the first run's context still reads 1 and stops at its
        /// next check.
        /// </summary>
        internal bool Running => run.Value == runs && MapsServices.GetService<IWorkflowService>().CurrentWorkflow == this;

        public async void Start()
        {
            // The stepper row shows the steps only at a size other than its initial one.
            var workflows = MapsServices.GetService<IWorkflowService>();
            // Set before anything awaits, so the whole run and the tasks it starts carry its
            // number.
            run.Value = ++runs;
            workflows.RequestSteppersSize(RequestedWorkflowStepperSize.Minimal);
            try
            {
                // The loop ends when a step returns false or the run is no longer current; later
                // steps do not run.
                foreach (WorkflowStep step in Steps)
                {
                    if (!Running)
                    {
                        break;
                    }

                    CurrentStep = step;
                    if (!await step.Run())
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Start is async void, so exceptions are caught here rather than escaping to the
                // synchronization context.
                Log.Error("Workflow " + Name + " failed.", ex);
                ProjectHelperViewModel.ShowError(Name, ex.Message);
            }
            finally
            {
                // Only the newest run tidies up, either while it is still current or once the
                // service has no current workflow; a superseded run leaves the stepper and the
                // newer run alone.
                if (Running || run.Value == runs && workflows.CurrentWorkflow == null)
                {
                    CurrentStep = null;
                    workflows.RequestSteppersSize(RequestedWorkflowStepperSize.InitialState);
                    workflows.EndWorkflow();
                }
            }
        }

        public override string ToString() => Name;
    }
}
