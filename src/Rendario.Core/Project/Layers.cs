using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    public enum ImageFormat
    {
        Tiff,
        HdView,
        PflScaleTiff,
        TiledTiff
    }

    public enum MeasurementType
    {
        Angle,
        Line
    }

    /// <summary>A line (its two ends) or an angle (its vertex, then a point on each arm); stage points in metres.</summary>
    public class MeasurementLayer
    {
        public MeasurementType MeasurementType { get; set; }
        public List<PointD> Points { get; set; } = new List<PointD>();

        /// <summary>A line's length in micrometres, an angle in degrees (0 to 180).</summary>
        public double Value
        {
            get
            {
                var u = new PointD(Points[1].X - Points[0].X, Points[1].Y - Points[0].Y);
                if (MeasurementType == MeasurementType.Line)
                {
                    return Math.Sqrt(u.X * u.X + u.Y * u.Y) * 1e6;
                }

                var v = new PointD(Points[2].X - Points[0].X, Points[2].Y - Points[0].Y);
                return Math.Abs(Math.Atan2(u.X * v.Y - u.Y * v.X, u.X * v.X + u.Y * v.Y)) * 180 / Math.PI;
            }
        }

        public override string ToString() => Math.Round(Value, 2) + (MeasurementType == MeasurementType.Line ? " µm" : "°");
    }

    public interface ILayer
    {
        string DisplayName { get; set; }

        /// <summary>The color the viewer outlines the layer in, as #AARRGGBB; null for none.</summary>
        string Color { get; set; }

        string Group { get; set; }
    }

    /// <summary>A layer the viewer draws: an image placed on the stage.</summary>
    public interface IVisibleLayer : ILayer
    {
        bool Visible { get; set; }

        /// <summary>Stage position of the image centre, in metres.</summary>
        PointD Position { get; set; }

        SizeLength Size { get; set; }
        Angle Rotation { get; set; }
        string ImagePath { get; set; }
    }

    public class ImageLayer : IVisibleLayer
    {
        public string DisplayName { get; set; }
        public string Color { get; set; }
        public string Group { get; set; }
        public bool Visible { get; set; } = true;
        public PointD Position { get; set; }
        public SizeLength Size { get; set; }
        public Angle Rotation { get; set; }
        public string ImagePath { get; set; }
    }

    public class ChannelDef
    {
        public string Name { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>One image of a tile set: its grid cell and, once registered, its stage position in metres.</summary>
    public class Tile
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public string ImagePath { get; set; }
        public PointD Position { get; set; }
        public bool Registered { get; set; }
    }

    /// <summary>
    /// A grid of tiles imaged in several channels. Overlaps are fractions of a tile (0.1 = 10 %);
    /// tile sizes and the origin (the centre of tile 0,0) are in metres.
    /// </summary>
    public class TileLayer : ILayer
    {
        public string DisplayName { get; set; }
        public string Color { get; set; }
        public string Group { get; set; }

        public List<ChannelDef> ChannelDefinitions { get; set; } = new List<ChannelDef>();

        public int ReferenceChannelIndex { get; set; }
        public double HorizontalOverlap { get; set; }
        public double VerticalOverlap { get; set; }
        public double TileWidth { get; set; }
        public double TileHeight { get; set; }
        public PointD Origin { get; set; }
        public List<Tile> Tiles { get; set; } = new List<Tile>();

        /// <summary>The profile and channel of the last registration, null before any.</summary>
        public string RegistrationProfile { get; set; }

        public int RegistrationChannelIndex { get; set; } = -1;

        /// <summary>A registered tile sits at its position, any other at its grid cell (the origin is the centre of tile 0,0).</summary>
        public PointD TileCenter(Tile tile) => tile.Registered ? tile.Position
            : new PointD(Origin.X + tile.Column * TileWidth * (1 - HorizontalOverlap), Origin.Y + tile.Row * TileHeight * (1 - VerticalOverlap));

        /// <summary>The tiles that have an image, as the image layers a viewer draws, in the tile set's color.</summary>
        public IEnumerable<ImageLayer> TileImages() => Tiles.Where(t => t.ImagePath != null).Select(t => new ImageLayer
        {
            ImagePath = t.ImagePath, Color = Color, Position = TileCenter(t), Size = new SizeLength(TileWidth, TileHeight, LinearUnit.Meters)
        });
    }

    public class TileLayerSelection
    {
        public List<Tile> Tiles { get; set; } = new List<Tile>();
    }

    /// <summary>A correspondence between a point of an image (pixels) and the stage (metres).</summary>
    public class PointMapping
    {
        public PointD ImagePoint { get; set; }
        public PointD StagePoint { get; set; }
    }

    /// <summary>The shape of a tile set to acquire: grid, overlaps and channels.</summary>
    public class TileSetTemplate
    {
        public string Name { get; set; }
        public int Rows { get; set; }
        public int Columns { get; set; }
        public double HorizontalOverlap { get; set; }
        public double VerticalOverlap { get; set; }
        public List<ChannelDef> Channels { get; set; } = new List<ChannelDef>();

        public TileLayer CreateTileLayer(string displayName)
        {
            var layer = new TileLayer
            {
                DisplayName = displayName,
                HorizontalOverlap = HorizontalOverlap,
                VerticalOverlap = VerticalOverlap,
                ChannelDefinitions = Channels.Select(c => new ChannelDef { Name = c.Name }).ToList()
            };
            for (var row = 0; row < Rows; row++)
            {
                for (var column = 0; column < Columns; column++)
                {
                    layer.Tiles.Add(new Tile { Row = row, Column = column });
                }
            }

            return layer;
        }

        public override string ToString() => Name;
    }
}
