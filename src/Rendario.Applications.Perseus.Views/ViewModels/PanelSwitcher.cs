/*
 * Stores the main window's panel visibility and expansion flags in one dictionary keyed by
 * property name, so layouts can set them and the window's bindings are notified. Each property
 * passes its own name through CallerMemberName. Reads fall back to the property's default until a
 * value is stored.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>The panel states the layouts set (panels start collapsed); the main window binds its panels to them.</summary>
    public partial class MainWindowViewModel
    {
        /// <summary>
        /// Seeds the two flags that start true. Their getters default to false, so without these
        /// entries they would read false. The keys use nameof, so they stay matched if a property
        /// is renamed.
        /// </summary>
        private readonly Dictionary<string, object> panels = new Dictionary<string, object> { { nameof(MainControlsIsExpanded), true }, { nameof(CanChangeProject), true } };

        public Visibility PluginPanelVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility ZStackViewerVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility MiniViewerVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility MainViewerVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility GlobalAlignmentViewerVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility AlignmentViewerVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility AlignmentSplitterVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility FineAlignmentControlsVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility LiveImagingVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility ManualStitchAlignmentVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility HolderAlignmentPaneVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility MicroscopePanelVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility MainControlsVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility JobControlVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public Visibility RangeEditPanelVisibility { get => Get(Visibility.Collapsed); set => Put(value); }
        public bool MicroscopePanelIsExpanded { get => Get(false); set => Put(value); }
        public bool MainControlsIsExpanded { get => Get(false); set => Put(value); }
        public bool CanChangeProject { get => Get(false); set => Put(value); }

        /// <summary>
        /// The stored value is cast to T, so it must be of the property's type.
        /// </summary>
        private T Get<T>(T unset, [CallerMemberName] string name = null) => panels.TryGetValue(name, out var value) ? (T)value : unset;

        private void Put(object value, [CallerMemberName] string name = null)
        {
            // An unset entry compares as null, so the first set always stores and notifies, even
            // when it equals the getter's default. Setting the same value again raises nothing.
            if (!Equals(Get<object>(null, name), value))
            {
                panels[name] = value;
                OnPropertyChanged(name);
            }
        }
    }
}
