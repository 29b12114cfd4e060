/*
 * Checks a measurement layer's Value, with point coordinates given in metres.
 */
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Xunit;

namespace Maps.Tests.Rendario
{
    public class MeasurementTests
    {
        [Fact]
        public void LineIsMeasuredInMicrometersAndAngleInDegrees()
        {
            var line = new MeasurementLayer
            {
                MeasurementType = MeasurementType.Line,
                Points = { new PointD(1e-3, 2e-3), new PointD(1.003e-3, 2.004e-3) }
            };
            var angle = new MeasurementLayer
            {
                MeasurementType = MeasurementType.Angle,
                Points = { new PointD(1e-3, 1e-3), new PointD(3e-3, 1e-3), new PointD(0, 2e-3) }
            };

            // dx 3e-6 and dy 4e-6 give a length of 5e-6 m, expected back as 5 micrometres.
            Assert.Equal(5, line.Value, 6);
            // Seen from the first point, the others lie along (2,0) and (-1,1) mm, and those
            // directions meet at 135 degrees.
            Assert.Equal(135, angle.Value, 6);
        }
    }
}
