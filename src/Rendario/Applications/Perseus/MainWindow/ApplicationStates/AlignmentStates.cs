/*
 * Defines the steps of the application's modal workflows and a sequence that starts one of them.
 * Most states start a task on a main-window view model in OnBegin and subscribe to its Finished
 * event and, where present, its Cancelled event. Those events become Next, Prev or Cancel requests
 * through the base class. OnFinish detaches the handlers, so OnBegin and OnFinish must be called
 * in pairs. AlignmentSequence lists its states in order and raises WantsToStart with an
 * AlignmentData built from a view-model request.
 */
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.Interfaces;
using System;
using System.Collections.Generic;


namespace Rendario.Applications.Perseus.MainWindow.ApplicationStates
{
    #region ApplicationState
	
    /// <summary>
    /// Base for every state here. It holds the application and the layout list that subclasses set
    /// in their constructors, and gives empty OnBegin/OnFinish hooks plus protected helpers that
    /// raise Next, Prev and Cancel.
    /// </summary>
    class ApplicationState : IApplicationState
    {
        public ApplicationState(IPerseusApplication application)
        {
            Application = application;
        }

        public IPerseusApplication Application
        {
            get;
            private set;
        }

        public IList<ILayout> Layouts
        {
            get;
            protected set;
        }

        public virtual void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
           
        }

        public virtual void OnFinish(bool isUndo)
        {
      
        }

        public event EventHandler Next;

        public event EventHandler Prev;

        public event EventHandler Cancel;

        /// <summary>
        /// Each Request helper raises its event with this state as sender and does nothing when no
        /// handler is attached.
        /// </summary>
        protected void RequestNext()
        {
            if (Next != null)
            {
                Next(this, EventArgs.Empty);
            }
        }

        protected void RequestPrev()
        {
            if (Prev != null)
            {
                Prev(this, EventArgs.Empty);
            }
        }

        protected void RequestCancel()
        {
            if (Cancel != null)
            {
                Cancel(this, EventArgs.Empty);
            }
        }
    }
	
    #endregion
	
	#region DefaultAppState
	
    /// <summary>
    /// Idle state that only supplies the default and live-imaging layouts; its overrides just call
    /// the empty base hooks.
    /// </summary>
    class DefaultAppState : ApplicationState
    {
        public DefaultAppState(IPerseusApplication application,
                               MainWindowViewModel mainWindowViewModel)
            : base(application)
        {
            var layoutService = application.ServiceContainer.GetService<ILayoutService>();
            Layouts = new List<ILayout>() { layoutService.DefaultLayout, layoutService.LiveImagingLayout };
        }

        public override void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            base.OnBegin(data, hasPrev, hasNext, isUndo);
        }

        public override void OnFinish(bool isUndo)
        {
            base.OnFinish(isUndo);
        }
    }
	
	#endregion
	
	#region AlignmentAppState
	
    /// <summary>
    /// Runs layer alignment for one visible layer with the alignment and live-imaging layouts.
    /// </summary>
    class AlignmentAppState : ApplicationState
    {
        MainWindowViewModel mainWindowViewModel;

        public AlignmentAppState(IPerseusApplication application,
                                 MainWindowViewModel mainWindowViewModel)
            : base(application)
        {
            this.mainWindowViewModel = mainWindowViewModel;
            var layoutService = application.ServiceContainer.GetService<ILayoutService>();
            Layouts = new List<ILayout>() { layoutService.AlignmentLayout, layoutService.LiveImagingLayout };
        }

        /// <summary>
        /// Set from the data passed to OnBegin and cleared in OnFinish.
        /// </summary>
        AlignmentData Data
        {
            get;
            set;
        }

        public override void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            base.OnBegin(data, hasPrev, hasNext, isUndo);

            // The data must be an AlignmentData: the as-cast gives null otherwise, and the Data
            // accesses below then throw a NullReferenceException.
            Data = data as AlignmentData;
            // On undo, the view model returns from fine alignment with the stored layers instead
            // of starting a new alignment from the visible layer and point mappings.
            if (isUndo)
            {
                mainWindowViewModel.LayerAlignmentControlViewModel.ReturnFromFine(Data.Layers);
            }
            else
            {
                mainWindowViewModel.LayerAlignmentControlViewModel.StartLayerAlignment(Data.VisibleLayer, Data.PointMappings, Data.NumAlignmentPoints);
            }

            // Handlers are added on every OnBegin, so OnFinish must remove them. Without that, a
            // second run would hold two subscriptions and one Finished would request Next twice.
            mainWindowViewModel.LayerAlignmentControlViewModel.Cancelled += LayerAlignmentControlViewModel_Cancelled;
            mainWindowViewModel.LayerAlignmentControlViewModel.Finished += LayerAlignmentControlViewModel_Finished;
        }

        public override void OnFinish(bool isUndo)
        {
            mainWindowViewModel.LayerAlignmentControlViewModel.Cancelled -= LayerAlignmentControlViewModel_Cancelled;
            mainWindowViewModel.LayerAlignmentControlViewModel.Finished -= LayerAlignmentControlViewModel_Finished;
            Data = null;

            base.OnFinish(isUndo);
        }

        /// <summary>
        /// Finished moves forward to the next state, while Cancelled steps back with Prev rather
        /// than raising Cancel.
        /// </summary>
        void LayerAlignmentControlViewModel_Finished(object sender, EventArgs e)
        {
            RequestNext();
        }

        void LayerAlignmentControlViewModel_Cancelled(object sender, EventArgs e)
        {
            RequestPrev();
        }
    }
	
	#endregion
	
	#region GlobalAlignmentAppState
	
    /// <summary>
    /// Runs global alignment over a whole list of layers and hands the aligned layers onward
    /// through the shared AlignmentData.
    /// </summary>
    class GlobalAlignmentAppState : ApplicationState
    {
        MainWindowViewModel mainWindowViewModel;

        public GlobalAlignmentAppState(IPerseusApplication application,
                                       MainWindowViewModel mainWindowViewModel)
            : base(application)
        {
            this.mainWindowViewModel = mainWindowViewModel;
            var layoutService = application.ServiceContainer.GetService<ILayoutService>();
            Layouts = new List<ILayout>() { layoutService.GlobalAlignmentLayout, layoutService.LiveImagingLayout };
        }

        AlignmentData Data
        {
            get;
            set;
        }

        public override void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            base.OnBegin(data, hasPrev, hasNext, isUndo);

            this.Data = data as AlignmentData;
            if (isUndo)
            {
                mainWindowViewModel.GlobalAlignmentViewModel.ReturnFromFine(this.Data.Layers);

            }
            else
            {
                // Unlike AlignmentAppState, this passes the whole layer list and the
                // SetProjectAlignStatus flag to the view model.
                mainWindowViewModel.GlobalAlignmentViewModel.BeginGlobalAlignment(this.Data.Layers, this.Data.NumAlignmentPoints, this.Data.PointMappings, Data.SetProjectAlignStatus);
            }

            mainWindowViewModel.GlobalAlignmentViewModel.Cancelled += GlobalAlignmentViewModel_Cancelled;
            mainWindowViewModel.GlobalAlignmentViewModel.Finished += GlobalAlignmentViewModel_Finished;
        }

        public override void OnFinish(bool isUndo)
        {
            mainWindowViewModel.GlobalAlignmentViewModel.Cancelled -= GlobalAlignmentViewModel_Cancelled;
            mainWindowViewModel.GlobalAlignmentViewModel.Finished -= GlobalAlignmentViewModel_Finished;
            Data = null;
            base.OnFinish(isUndo);
        }

        void GlobalAlignmentViewModel_Finished(object sender, EventArgs e)
        {
            // Writes the view model's result into the AlignmentData instance given to OnBegin, so
            // anyone else holding that object sees the new layers. It must come before
            // RequestNext, because a Next handler can end this state, and OnFinish sets Data to
            // null.
            Data.Layers = mainWindowViewModel.GlobalAlignmentViewModel.Data;
            RequestNext();
        }

        void GlobalAlignmentViewModel_Cancelled(object sender, EventArgs e)
        {
            RequestPrev();
        }
    }
	
	#endregion
	
	#region FineAlignmentAppState
	
    /// <summary>
    /// Runs fine alignment on the layers from the AlignmentData, with the fine-alignment and
    /// live-imaging layouts.
    /// </summary>
    class FineAlignmentAppState : ApplicationState
    {
        MainWindowViewModel mainWindowViewModel;

        public FineAlignmentAppState(IPerseusApplication application,
                                     MainWindowViewModel mainWindowViewModel)
            : base(application)
        {
            this.mainWindowViewModel = mainWindowViewModel;
            var layoutService = application.ServiceContainer.GetService<ILayoutService>();
            Layouts = new List<ILayout>() { layoutService.FineAlignmentLayout, layoutService.LiveImagingLayout };
        }

        AlignmentData Data
        {
            get;
            set;
        }

        public override void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            base.OnBegin(data, hasPrev, hasNext, isUndo);

            Data = data as AlignmentData;

            // Subscribes before BeginFineAlignment, so a Finished or Cancelled raised while it
            // starts is already handled. hasPrev is passed on to the view model.
            mainWindowViewModel.FineAlignmentViewModel.Cancelled += FineAlignmentViewModel_Cancelled;
            mainWindowViewModel.FineAlignmentViewModel.Finished += FineAlignmentViewModel_Finished;
            mainWindowViewModel.FineAlignmentViewModel.BeginFineAlignment(Data.Layers, hasPrev);
        }

        public override void OnFinish(bool isUndo)
        {
            mainWindowViewModel.FineAlignmentViewModel.Cancelled -= FineAlignmentViewModel_Cancelled;
            mainWindowViewModel.FineAlignmentViewModel.Finished -= FineAlignmentViewModel_Finished;
            base.OnFinish(isUndo);
        }

        void FineAlignmentViewModel_Finished(object sender, EventArgs e)
        {
            RequestNext();
        }

        void FineAlignmentViewModel_Cancelled(object sender, EventArgs e)
        {
            RequestPrev();
        }
    }
	
	#endregion
	
	#region PreManualStitchAlignmentAppState
	
    /// <summary>
    /// Shows a progress dialog while a background registration watcher runs on the tile layer. It
    /// then moves Next, or Prev if the watcher was cancelled.
    /// </summary>
    class PreManualStitchAlignmentAppState : ApplicationState
    {
        IMessageService messageService;
        IProgressDialog progressDialog;
        IBackgroundProcess watcher;

        public PreManualStitchAlignmentAppState(IPerseusApplication application,
                                                MainWindowViewModel mainWindowViewModel)
            : base(application)
        {
            messageService = application.ServiceContainer.GetService<IMessageService>();
            var layoutService = application.ServiceContainer.GetService<ILayoutService>();
            Layouts = new List<ILayout>() { layoutService.DefaultLayout, layoutService.LiveImagingLayout };
        }

        public override void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            // The lambda reads the watcher field when the dialog's cancel fires, not when the
            // lambda is built. The null check covers a cancel before the watcher exists or after
            // OnFinish cleared it.
            EventHandler cancelledHandler = (sender, args) =>
            {
                if (watcher != null)
                {
                    watcher.Cancel();
                }
            };

            base.OnBegin(data, hasPrev, hasNext, isUndo);
            // The dialog is shown before the watcher is created, which is why the handler above
            // tolerates a null watcher.
            progressDialog = messageService.ShowProgressDialog("Registering tiles...", "Waiting for registration to finish", cancelledHandler);

            // The data must be a ManualStitchAlignmentData. Handlers are attached before Run, so
            // no progress or finish event is lost.
            watcher = Application.StitchManager.CreateRegistrationWatcher((data as ManualStitchAlignmentData).TileLayer);
            watcher.ProgressChanged += watcher_ProgressChanged;
            watcher.Finished += watcher_Finished;
            watcher.Run();
        }

        public override void OnFinish(bool isUndo)
        {
            // Closes the dialog, then detaches and disposes the watcher. Nulling the fields makes
            // the progress handler and the cancel lambda ignore anything that arrives later.
            progressDialog.Close();
            progressDialog = null;

            watcher.ProgressChanged -= watcher_ProgressChanged;
            watcher.Finished -= watcher_Finished;
            watcher.Dispose();
            watcher = null;

            base.OnFinish(isUndo);
        }

        private void watcher_ProgressChanged(object sender, BackgroundProcessProgressChangedEventArgs e)
        {
            // progressDialog is null after OnFinish, so a progress report arriving then is
            // dropped.
            if (progressDialog != null)
            {
                progressDialog.UpdateProgress(e.ProgressPercentage);
            }
        }

        private void watcher_Finished(object sender, BackgroundProcessFinishedEventArgs e)
        {
            // The watcher's Cancelled flag picks the direction: a cancelled registration returns
            // to the previous state, and a completed one continues.
            if (watcher.Cancelled)
            {
                RequestPrev();
            }
            else
            {
                RequestNext();
            }
        }
    }
	
	#endregion
	
	#region ManualStitchAlignmentAppState
	
    /// <summary>
    /// Runs manual tile alignment on a tile layer. Its only layout is the manual stitch layout,
    /// with no live-imaging layout.
    /// </summary>
    class ManualStitchAlignmentAppState : ApplicationState
    {
        IDispatcherService dispatcherService;
        MainWindowViewModel mainWindowViewModel;
        public ManualStitchAlignmentAppState(IPerseusApplication application,
                                             MainWindowViewModel mainWindowViewModel)
            : base(application)
        {
            dispatcherService = application.ServiceContainer.GetService<IDispatcherService>();

            this.mainWindowViewModel = mainWindowViewModel;
            var layoutService = application.ServiceContainer.GetService<ILayoutService>();
            Layouts = new List<ILayout>() { layoutService.ManualStitchAlignmentLayout };
        }

        ManualStitchAlignmentData Data
        {
            get;
            set;
        }

        public override void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            base.OnBegin(data, hasPrev, hasNext, isUndo);

            Data = data as ManualStitchAlignmentData;
            // The view-model work, including the event subscriptions, runs through the dispatcher
            // service's Invoke. AlignmentInProgress is set before alignment begins.
            dispatcherService.Invoke(new Action(() =>
            {
                mainWindowViewModel.AlignmentInProgress = true;
                mainWindowViewModel.TileAlignmentViewModel.BeginAlignment(Data.TileLayer, Data.PlaneIndex, Data.Selection, Data.UseAllPlanes);
                mainWindowViewModel.TileAlignmentViewModel.Cancelled += TileAlignmentViewModel_Cancelled;
                mainWindowViewModel.TileAlignmentViewModel.Finished += TileAlignmentViewModel_Finished;
            }));
        }

        public override void OnFinish(bool isUndo)
        {
            mainWindowViewModel.TileAlignmentViewModel.Cancelled -= TileAlignmentViewModel_Cancelled;
            mainWindowViewModel.TileAlignmentViewModel.Finished -= TileAlignmentViewModel_Finished;

            // OnFinish resets AlignmentInProgress and detaches handlers directly, not through the
            // dispatcher.
            mainWindowViewModel.AlignmentInProgress = false;
            Data = null;

            base.OnFinish(isUndo);
        }

        void TileAlignmentViewModel_Finished(object sender, EventArgs e)
        {
            // Finishing queues the same layer, plane, selection and all-planes flag for stitching
            // before moving on. Data must still be set, so this has to run before OnFinish clears
            // it.
            mainWindowViewModel.TileSetControlViewModel.EnqueueForStitching(Data.TileLayer, Data.PlaneIndex, Data.Selection, Data.UseAllPlanes);
            RequestNext();
        }

        void TileAlignmentViewModel_Cancelled(object sender, EventArgs e)
        {
            // Unlike the other states, abandoning tile alignment raises Cancel rather than Prev.
            RequestCancel();
        }
    }
	
	#endregion

	#region HolderAlignmentAppState
	
    /// <summary>
    /// Puts the holder alignment view model into align mode and moves Next when it finishes. It
    /// ignores its data and has no cancel path.
    /// </summary>
    class HolderAlignmentAppState : ApplicationState
    {
        MainWindowViewModel mainWindowViewModel;
        public HolderAlignmentAppState(IPerseusApplication application,
                                       MainWindowViewModel mainWindowViewModel)
            : base(application)
        {
            this.mainWindowViewModel = mainWindowViewModel;
            var layoutService = application.ServiceContainer.GetService<ILayoutService>();
            Layouts = new List<ILayout>() { layoutService.HolderAlignmentLayout, layoutService.LiveImagingLayout };
        }


        public override void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            base.OnBegin(data, hasPrev, hasNext, isUndo);
            mainWindowViewModel.HolderAlignmentViewModel.Finished += HolderAlignmentViewModel_Finished;
            mainWindowViewModel.HolderAlignmentViewModel.BeginAlignMode();
        }

        public override void OnFinish(bool isUndo)
        {
            mainWindowViewModel.HolderAlignmentViewModel.Finished -= HolderAlignmentViewModel_Finished;
            base.OnFinish(isUndo);
        }

        void HolderAlignmentViewModel_Finished(object sender, EventArgs e)
        {
            RequestNext();
        }
    }
	
	#endregion
	
	#region ZStackAppState
	
    /// <summary>
    /// Shows only the z-stack viewer layout and waits for the browser view model's Finished event
    /// to move Next. It starts nothing itself.
    /// </summary>
    class ZStackAppState : ApplicationState
    {
        MainWindowViewModel mainWindowViewModel;
        public ZStackAppState(IPerseusApplication application,
                              MainWindowViewModel mainWindowViewModel)
            : base(application)
        {
            this.mainWindowViewModel = mainWindowViewModel;
            var layoutService = application.ServiceContainer.GetService<ILayoutService>();
            Layouts = new List<ILayout>() { layoutService.ZStackViewerLayout };
        }


        public override void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
        {
            base.OnBegin(data, hasPrev, hasNext, isUndo);
            mainWindowViewModel.ZStackBrowserViewModel.Finished += ZStackBrowserViewModel_Finished;
        }

        public override void OnFinish(bool isUndo)
        {
            mainWindowViewModel.ZStackBrowserViewModel.Finished -= ZStackBrowserViewModel_Finished;
            base.OnFinish(isUndo);
        }

        void ZStackBrowserViewModel_Finished(object sender, EventArgs e)
        {
            RequestNext();
        }
    }

    #endregion

    #region ApplicationStateSequence

    /// <summary>
    /// Base for sequences. Subclasses fill States in order and call RequestStart, which raises
    /// WantsToStart with the data wrapped in ApplicationDataEventArgs, or does nothing when no
    /// handler is attached.
    /// </summary>
    class ApplicationStateSequence : IApplicationStateSequence
    {
        public IList<IApplicationState> States
        {
            get;
            protected set;
        }

        public event EventHandler<ApplicationDataEventArgs> WantsToStart;
        protected void RequestStart(IApplicationData appData)
        {
            if (WantsToStart != null)
            {
                WantsToStart(this, new ApplicationDataEventArgs(appData));
            }
        }
    }
	
    #endregion
	
    #region AlignmentSequence
	
    /// <summary>
    /// Runs AlignmentAppState and then FineAlignmentAppState, and is started whenever the static
    /// ViewModelBase.RequestAlignLayer event fires.
    /// </summary>
    class AlignmentSequence : ApplicationStateSequence
    {
        public AlignmentSequence(IPerseusApplication application,
                                 MainWindowViewModel mainWindowViewModel)
        {
            States = new List<IApplicationState>() { new AlignmentAppState(application, mainWindowViewModel),
                                                     new FineAlignmentAppState(application, mainWindowViewModel)};
            // This is a static event, so the subscription keeps this sequence reachable for as
            // long as the event holds it. It is not removed anywhere here.
            ViewModelBase.RequestAlignLayer += ViewModelBase_RequestAlignLayer;
        }

        void ViewModelBase_RequestAlignLayer(object sender, AlignLayerEventArgs e)
        {
            // Uses the single-layer AlignmentData constructor, so the layer list has one entry and
            // SetProjectAlignStatus is false.
            RequestStart(new AlignmentData(e.VisibleLayer, e.Points, e.NumAlignmentPoints));
        }
    }

    #endregion
}
