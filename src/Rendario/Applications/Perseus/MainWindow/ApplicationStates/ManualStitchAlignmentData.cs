/*
 * Read-only carrier for a manual stitch run: the tile layer, the tile selection, the plane index
 * and whether all planes are used. The pre-stitch and manual stitch states read it, and finishing
 * alignment passes the same values on to stitching.
 */
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.MainWindow.ApplicationStates
{
    public class ManualStitchAlignmentData : IApplicationData
    {
        public ManualStitchAlignmentData(TileLayer tileLayer, TileLayerSelection selection, int planeIndex, bool useAllPlanes)
        {
            TileLayer = tileLayer;
            Selection = selection;
            PlaneIndex = planeIndex;
            UseAllPlanes = useAllPlanes;
        }

        public TileLayer TileLayer { get; private set; }
        public TileLayerSelection Selection { get; private set; }
        public int PlaneIndex { get; private set; }
        public bool UseAllPlanes { get; private set; }
    }
}
