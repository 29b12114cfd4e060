/*
 * Small shared types: a point, a two-dimensional size with its unit, an angle in degrees, a
 * generic event-args carrier, the running program's application-data folder and stitching profiles
 * that compare by name.
 */
using System;

namespace Rendario.Types
{
    public enum LinearUnit
    {
        Meters
    }

    public struct PointD
    {
        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        /// <summary>
        /// The numbers use the current culture's formatting.
        /// </summary>
        public override string ToString() => X + ", " + Y;
    }

    public struct SizeLength
    {
        public SizeLength(double width, double height, LinearUnit unit)
        {
            Width = width;
            Height = height;
            Unit = unit;
        }

        public double Width { get; set; }
        public double Height { get; set; }
        public LinearUnit Unit { get; set; }
    }

    public struct Angle
    {
        /// <summary>
        /// A default Angle is zero degrees.
        /// </summary>
        public double Degrees { get; set; }

        public static Angle FromDegrees(double degrees) => new Angle { Degrees = degrees };
    }
}

namespace Rendario.Common
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T data)
        {
            Data = data;
        }

        /// <summary>
        /// Carries one value of any type from the raiser to its handlers.
        /// </summary>
        public T Data { get; }
    }

    internal static class AppDataFolder
    {
        public const string Company = "Brimerel";

        /// <summary>The application-data folder of the running program: %AppData%/Brimerel/&lt;entry assembly&gt;.</summary>
        public static string Product
        {
            get
            {
                var entry = System.Reflection.Assembly.GetEntryAssembly();
                // With no entry assembly the folder falls back to the name Rendario.
                var name = entry != null ? entry.GetName().Name : "Rendario";
                // Read fresh on every access; Log and ConfigurationService both build their paths
                // on this folder.
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Company, name);
            }
        }
    }
}

namespace Rendario.Stitching.Types
{
    /// <summary>A named set of stitching parameters; profiles are equal when their names are.</summary>
    public class StitchingProfile
    {
        public StitchingProfile()
        {
        }

        public StitchingProfile(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        /// <summary>
        /// Only names are compared, so two separately loaded profiles with the same name are equal.
        /// </summary>
        public override bool Equals(object obj) => obj is StitchingProfile other && other.Name == Name;

        /// <summary>
        /// Matches Equals: equal names give equal hashes, and a null name hashes to 0.
        /// </summary>
        public override int GetHashCode() => Name?.GetHashCode() ?? 0;

        public override string ToString() => Name;
    }
}

namespace Rendario.Applications.Perseus.Views.Interfaces
{
    /// <summary>The image viewer a program hands to its viewer services.</summary>
    public interface IViewer
    {
    }
}
