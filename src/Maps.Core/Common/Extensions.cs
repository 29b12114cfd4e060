using Maps.Plugins.Interfaces.Types;

namespace Maps.Common.Extensions
{
    /// <summary>
    /// Conversions between the plug-in measures and Rendario's; base units are meters and degrees.
    /// </summary>
    public static class MeasureExtensions
    {
        public static Rendario.Types.Angle ToRendarioType(this PluginAngle angle)
        {
            return Rendario.Types.Angle.FromDegrees(angle.Degrees);
        }

        public static double ToBaseType(this PluginLength length)
        {
            return length.Meters;
        }

        public static double ToBaseType(this PluginAngle angle)
        {
            return angle.Degrees;
        }
    }
}
