/*
 * Carries the inputs for one alignment run: the layers to align, the point mappings, the wanted
 * number of alignment points and a flag for the project's align status. Alignment states read it
 * in OnBegin. The global alignment state writes its resulting layers back through Layers, so one
 * instance is shared and changed during a run.
 */
using System.Collections;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow.ApplicationStates
{
    public class AlignmentData : IApplicationData
    {
        IList<ILayer> layers;
        IList<PointMapping> pointMappings;
        int numAlignmentPoints;
        bool setProjectAlignStatus;

        /// <summary>
        /// Wraps the single layer in a new one-element list, so VisibleLayer returns it. The
        /// align-status flag is always false here.
        /// </summary>
        public AlignmentData(IVisibleLayer layer, IList<PointMapping> points, int numAlignmentPoints)
        {
            layers = new List<ILayer>() { layer };
            pointMappings = points;
            this.numAlignmentPoints = numAlignmentPoints;
            setProjectAlignStatus = false;
        }

        public AlignmentData(IList<ILayer> layers, IList<PointMapping> points, int numAlignmentPoints, bool setProjectAlignStatus)
        {
            this.layers = layers;
            pointMappings = points;
            this.numAlignmentPoints = numAlignmentPoints;
            this.setProjectAlignStatus = setProjectAlignStatus;
        }

        /// <summary>
        /// Reads only the first layer. It yields null when the list is null or empty, or when that
        /// layer is not an IVisibleLayer.
        /// </summary>
        public IVisibleLayer VisibleLayer
        {
            get
            {
                if (layers == null || layers.Count == 0)
                {
                    return null;
                }
                return layers[0] as IVisibleLayer;
            }
        }

        public IList<ILayer> Layers
        {
            get { return layers; }
            set { layers = value; }
        }

        public int NumAlignmentPoints
        {
            get { return numAlignmentPoints; }
        }

        public IList<PointMapping> PointMappings
        {
            get { return pointMappings; }
        }

        public bool SetProjectAlignStatus
        {
            get { return setProjectAlignStatus; }
        }
    }
}
