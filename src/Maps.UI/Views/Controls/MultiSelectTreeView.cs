using System.Windows.Controls;

namespace Maps.UI.Views.Controls
{
    /// <summary>The layer tree of LayerControl; the main window finds it by its name, treeViewLayers.</summary>
    public class MultiSelectTreeView : TreeView
    {
    }
}
