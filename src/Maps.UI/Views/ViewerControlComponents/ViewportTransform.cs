using System;
using System.Windows;
using System.Windows.Media;
using Maps.Plugins.Interfaces.Types;
using Rendario.Types;

namespace Maps.UI.Views.ViewerControlComponents
{
    /// <summary>
    /// Maps stage coordinates (metres) to view pixels: the stage point Center sits in the middle of a
    /// view of ViewSize, Scale pixels per metre, turned by Rotation degrees. StageR orients the stage
    /// axes on screen (stage Y grows upwards).
    /// </summary>
    public class ViewportTransform
    {
        public static readonly Matrix StageAxesYUp = new Matrix(1, 0, 0, -1, 0, 0);

        public ViewportTransform(Point center, double scale, double rotation, Matrix stageR, Size viewSize)
        {
            Center = center;
            Scale = scale;
            Rotation = rotation;
            StageR = stageR;
            ViewSize = viewSize;
        }

        public Point Center { get; }
        public double Scale { get; }
        public double Rotation { get; }
        public Matrix StageR { get; }
        public Size ViewSize { get; }

        public Matrix StageToView
        {
            get
            {
                var m = new Matrix(1, 0, 0, 1, -Center.X, -Center.Y);
                m.Append(StageR);
                m.Rotate(Rotation);
                m.Scale(Scale, Scale);
                m.Translate(ViewSize.Width / 2, ViewSize.Height / 2);
                return m;
            }
        }

        public Point ToStage(Point view)
        {
            var m = StageToView;
            m.Invert();
            return m.Transform(view);
        }

        /// <summary>The stage rectangle around everything the view shows.</summary>
        public Rect VisibleStageArea
        {
            get
            {
                var m = StageToView;
                m.Invert();
                return Rect.Transform(new Rect(ViewSize), m);
            }
        }

        public ViewportTransform WithViewSize(Size size) => new ViewportTransform(Center, Scale, Rotation, StageR, size);

        public ViewportTransform Pan(Vector viewDelta) => new ViewportTransform(
            ToStage(new Point(ViewSize.Width / 2 - viewDelta.X, ViewSize.Height / 2 - viewDelta.Y)), Scale, Rotation, StageR, ViewSize);

        /// <summary>Zooms by factor keeping the stage point under viewPoint in place.</summary>
        public ViewportTransform ZoomAt(Point viewPoint, double factor)
        {
            var zoomed = new ViewportTransform(Center, Scale * factor, Rotation, StageR, ViewSize);
            return zoomed.Pan(viewPoint - zoomed.StageToView.Transform(ToStage(viewPoint)));
        }

        /// <summary>A transform showing the whole stage rectangle in the fraction fill of the view.</summary>
        public static ViewportTransform Fit(Rect stageArea, double rotation, Matrix stageR, Size viewSize, double fill)
        {
            var center = new Point(stageArea.X + stageArea.Width / 2, stageArea.Y + stageArea.Height / 2);
            var shown = Rect.Transform(stageArea, new ViewportTransform(center, 1, rotation, stageR, viewSize).StageToView);
            var scale = fill * Math.Min(viewSize.Width / shown.Width, viewSize.Height / shown.Height);
            return new ViewportTransform(center, scale > 0 && !double.IsInfinity(scale) ? scale : 1e5, rotation, stageR, viewSize);
        }

        public static ViewportTransform CreateFromStageArea(PointD location, RegionSize size, PluginAngle rotation, Matrix stageR,
            System.Drawing.Size targetSize) =>
            CreateFromStageArea(new Point(location.X, location.Y), size.Width.Meters, size.Height.Meters, rotation.Degrees, stageR, targetSize);

        /// <summary>
        /// The transform rendering a stage area into an image of targetSize: location is the stage
        /// point at the image's top-left corner, width and height in metres, rotation in degrees.
        /// </summary>
        public static ViewportTransform CreateFromStageArea(Point location, double width, double height, double rotation, Matrix stageR,
            System.Drawing.Size targetSize)
        {
            var scale = Math.Min(targetSize.Width / width, targetSize.Height / height);
            var toView = stageR;
            toView.Rotate(rotation);
            toView.Invert();
            var half = toView.Transform(new Vector(targetSize.Width / 2.0 / scale, targetSize.Height / 2.0 / scale));
            return new ViewportTransform(location + half, scale, rotation, stageR, new Size(targetSize.Width, targetSize.Height));
        }
    }
}
