using System;
using System.Collections.Generic;
using System.ComponentModel;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.UI.ViewModels;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using ApplicationService = Rendario.Applications.Perseus.Plugin.Services.ApplicationService;
using ILayout = Maps.Plugins.Interfaces.Services.ILayout;
using ILayoutService = Maps.Plugins.Interfaces.Services.ILayoutService;

namespace Maps
{
    /// <summary>
    /// Sets the application service's default state and the sequences that enter Maps' layouts:
    /// live imaging while the microscope streams, manual stitch alignment while a tile set is aligned,
    /// the Z-stack viewer while the stack browser is open. A plug-in's default state rests in the plug-in
    /// (volume scope) layout; Maps' own rests in the right panel layout when a microscope is there,
    /// else in the default layout.
    /// </summary>
    public static class StatesInitializer
    {
        private static bool sequencesAdded;

        public static void Initialize(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            var layoutService = (LayoutService)application.ServiceContainer.GetService<ILayoutService>();
            var hasMicroscope = application.ServiceContainer.GetService<IMicroscopeService>() != null;
            Initialize(application, mainWindowViewModel,
                new LayoutState(application, hasMicroscope ? layoutService.RightPanelLayout : layoutService.DefaultLayout));
        }

        public static void Initialize(IPerseusApplication application, MainWindowViewModel mainWindowViewModel, IApplicationState defaultState)
        {
            var appService = application.ServiceContainer.GetService<ApplicationService>();
            var layoutService = (LayoutService)application.ServiceContainer.GetService<ILayoutService>();
            if (!sequencesAdded)
            {
                sequencesAdded = true;
                appService.StateEntered += (s, e) =>
                    layoutService.SwitchToLayout((e.Data as LayoutState)?.Layout ?? layoutService.VolumeScopeLayout);

                var live = mainWindowViewModel.LiveImagingViewModel;
                appService.AddStateSequence(new WhileSequence(new LayoutState(application, layoutService.LiveImagingLayout),
                    live, nameof(LiveImagingViewModel.IsLive), () => live.IsLive));

                var layers = mainWindowViewModel.LayerControlViewModel;
                appService.AddStateSequence(new WhileSequence(new LayoutState(application, layoutService.ZStackViewerLayout),
                    layers, nameof(LayerControlViewModel.IsZStackBrowserOpen), () => layers.IsZStackBrowserOpen));

                var alignment = mainWindowViewModel.TileAlignmentViewModel;
                appService.AddStateSequence(new WhileSequence(new LayoutState(application, layoutService.ManualStitchAlignmentLayout),
                    alignment, nameof(TileAlignmentViewModel.AlignedTileLayer), () => alignment.AlignedTileLayer != null));
            }

            appService.DefaultState = defaultState;
        }

        /// <summary>A state shown in one layout; Done leaves it.</summary>
        private class LayoutState : IApplicationState
        {
            public LayoutState(IPerseusApplication application, ILayout layout)
            {
                Application = application;
                Layout = layout;
            }

            public IPerseusApplication Application { get; }
            public ILayout Layout { get; }

            public event EventHandler Next;
            public event EventHandler Prev;
            public event EventHandler Cancel;

            // The state's whole work is its layout, switched on StateEntered; it keeps no data.
            public void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
            {
            }

            public void OnFinish(bool isUndo)
            {
            }

            public void Done() => Next?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Runs its one state while a view-model condition holds.</summary>
        private class WhileSequence : IApplicationStateSequence
        {
            public WhileSequence(LayoutState state, INotifyPropertyChanged source, string property, Func<bool> condition)
            {
                States = new List<IApplicationState> { state };
                source.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName != property)
                    {
                        return;
                    }

                    if (condition())
                    {
                        WantsToStart?.Invoke(this, new ApplicationDataEventArgs(null));
                    }
                    else
                    {
                        state.Done();
                    }
                };
            }

            public IList<IApplicationState> States { get; }

            public event EventHandler<ApplicationDataEventArgs> WantsToStart;
        }
    }
}
