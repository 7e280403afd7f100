// A plain stand-in for the Godot engine: the 2D nodes (sprite, line, polygon, CPU particles, tile map layer
// and its tile set). Property holders; nothing is drawn or simulated.
using System;
using System.Collections.Generic;

namespace Godot
{
    public class Sprite2D : Node2D
    {
        public new class MethodName : Node2D.MethodName
        {
        }

        public new class SignalName : Node2D.SignalName
        {
        }

        private Texture2D _texture;

        public Sprite2D()
        {
        }

        public Texture2D Texture
        {
            get => _texture;
            set
            {
                if (_texture == value)
                    return;
                _texture = value;
                QueueRedraw();
            }
        }

        public bool Centered { get; set; } = true;
        public bool FlipH { get; set; }
        public bool FlipV { get; set; }
        public Vector2 Offset { get; set; }
        public bool RegionEnabled { get; set; }
        public Rect2 RegionRect { get; set; }
    }

    public class Line2D : Node2D
    {
        public new class MethodName : Node2D.MethodName
        {
        }

        public new class SignalName : Node2D.SignalName
        {
        }

        public enum LineCapMode : long
        {
            None = 0,
            Box = 1,
            Round = 2
        }

        private Vector2[] _points = Array.Empty<Vector2>();

        public Line2D()
        {
        }

        /// <summary>A copy of the points, as the engine's packed array is.</summary>
        public Vector2[] Points
        {
            get => (Vector2[])_points.Clone();
            set => _points = value == null ? Array.Empty<Vector2>() : (Vector2[])value.Clone();
        }

        public float Width { get; set; } = 10.0f;
        public Color DefaultColor { get; set; } = new Color(1, 1, 1, 1);
        public bool Closed { get; set; }
        public bool Antialiased { get; set; }
        public LineCapMode BeginCapMode { get; set; } = LineCapMode.None;
        public LineCapMode EndCapMode { get; set; } = LineCapMode.None;

        /// <summary>Appends the point, or inserts it at index (negative counts from the end).</summary>
        public void AddPoint(Vector2 position, int index = -1)
        {
            var points = new List<Vector2>(_points);
            if (index < 0 || index >= points.Count)
                points.Add(position);
            else
                points.Insert(index, position);
            _points = points.ToArray();
            QueueRedraw();
        }
    }

    public class Polygon2D : Node2D
    {
        public new class MethodName : Node2D.MethodName
        {
        }

        public new class SignalName : Node2D.SignalName
        {
        }

        private Vector2[] _polygon = Array.Empty<Vector2>();
        private Color[] _vertexColors = Array.Empty<Color>();

        public Polygon2D()
        {
        }

        public Vector2[] Polygon
        {
            get => (Vector2[])_polygon.Clone();
            set => _polygon = value == null ? Array.Empty<Vector2>() : (Vector2[])value.Clone();
        }

        public Color Color { get; set; } = new Color(1, 1, 1, 1);

        public Color[] VertexColors
        {
            get => (Color[])_vertexColors.Clone();
            set => _vertexColors = value == null ? Array.Empty<Color>() : (Color[])value.Clone();
        }
    }

    public class CpuParticles2D : Node2D
    {
        public new class MethodName : Node2D.MethodName
        {
        }

        public new class SignalName : Node2D.SignalName
        {
        }

        public enum EmissionShapeEnum : long
        {
            Point = 0,
            Sphere = 1,
            SphereSurface = 2,
            Rectangle = 3,
            Points = 4,
            DirectedPoints = 5,
            Max = 6
        }

        private int _amount = 8;

        public CpuParticles2D()
        {
        }

        public bool Emitting { get; set; } = true;

        public int Amount
        {
            get => _amount;
            set
            {
                if (value < 1)
                {
                    GD.PushError("Number of particles cannot be smaller than 1.");
                    return;
                }
                _amount = value;
            }
        }

        public double Lifetime { get; set; } = 1.0;
        public bool OneShot { get; set; }
        public double Preprocess { get; set; }
        public float Explosiveness { get; set; }
        public float Randomness { get; set; }
        public bool LocalCoords { get; set; }
        public Texture2D Texture { get; set; }
        public EmissionShapeEnum EmissionShape { get; set; } = EmissionShapeEnum.Point;
        public Vector2 EmissionRectExtents { get; set; } = new Vector2(1, 1);
        public Vector2[] EmissionPoints { get; set; } = Array.Empty<Vector2>();
        public Vector2 Direction { get; set; } = new Vector2(1, 0);
        public float Spread { get; set; } = 45.0f;
        public Vector2 Gravity { get; set; } = new Vector2(0, 980);
        public float InitialVelocityMin { get; set; }
        public float InitialVelocityMax { get; set; }
        public float AngularVelocityMin { get; set; }
        public float AngularVelocityMax { get; set; }
        public float OrbitVelocityMin { get; set; }
        public float OrbitVelocityMax { get; set; }
        public float DampingMin { get; set; }
        public float DampingMax { get; set; }
        public float ScaleAmountMin { get; set; } = 1.0f;
        public float ScaleAmountMax { get; set; } = 1.0f;
        public Color Color { get; set; } = new Color(1, 1, 1, 1);
        public Gradient ColorRamp { get; set; }
        public Gradient ColorInitialRamp { get; set; }
        public float AnimSpeedMin { get; set; }
        public float AnimSpeedMax { get; set; }

        /// <summary>Starts the emission over.</summary>
        public void Restart()
        {
            // Restart here only sets Emitting again, because no particles exist to clear; in
            // Godot, restart also drops the live particles and starts the emission time from zero.
            Emitting = true;
        }
    }

    public class TileMapLayer : Node2D
    {
        public new class MethodName : Node2D.MethodName
        {
        }

        public new class SignalName : Node2D.SignalName
        {
        }

        private readonly Dictionary<Vector2I, (int Source, Vector2I Atlas, int Alternative)> _cells =
            new Dictionary<Vector2I, (int, Vector2I, int)>();

        public TileMapLayer()
        {
        }

        public TileSet TileSet { get; set; }

        /// <summary>Puts a tile in the cell; a source id of -1 or atlas coords of (-1, -1) erase it.</summary>
        public void SetCell(Vector2I coords, int sourceId = -1, Vector2I? atlasCoords = null, int alternativeTile = 0)
        {
            Vector2I atlas = atlasCoords ?? new Vector2I(-1, -1);
            if (sourceId == -1 || atlas == new Vector2I(-1, -1))
                _cells.Remove(coords);
            else
                _cells[coords] = (sourceId, atlas, alternativeTile);
            QueueRedraw();
        }

        public void EraseCell(Vector2I coords) => SetCell(coords);

        public void Clear()
        {
            _cells.Clear();
            QueueRedraw();
        }

        public int GetCellSourceId(Vector2I coords) => _cells.TryGetValue(coords, out var cell) ? cell.Source : -1;

        public Vector2I GetCellAtlasCoords(Vector2I coords) =>
            _cells.TryGetValue(coords, out var cell) ? cell.Atlas : new Vector2I(-1, -1);

        /// <summary>The centre of the cell in local coordinates (square tiles).</summary>
        public Vector2 MapToLocal(Vector2I mapPosition)
        {
            Vector2 tile = TileSet?.TileSize ?? new Vector2I(16, 16);
            return new Vector2((mapPosition.X + 0.5f) * tile.X, (mapPosition.Y + 0.5f) * tile.Y);
        }

        public Vector2I LocalToMap(Vector2 localPosition)
        {
            Vector2 tile = TileSet?.TileSize ?? new Vector2I(16, 16);
            return new Vector2I(Mathf.FloorToInt(localPosition.X / tile.X), Mathf.FloorToInt(localPosition.Y / tile.Y));
        }
    }

    public class TileSet : Resource
    {
        public new class MethodName : Resource.MethodName
        {
        }

        public new class SignalName : Resource.SignalName
        {
        }

        private readonly SortedDictionary<int, TileSetSource> _sources = new SortedDictionary<int, TileSetSource>();
        private int _nextSourceId;

        public TileSet()
        {
        }

        public Vector2I TileSize { get; set; } = new Vector2I(16, 16);

        /// <summary>Adds the source under the given id, or the next free id; returns the id (-1 if taken).</summary>
        public int AddSource(TileSetSource source, int atlasSourceIdOverride = -1)
        {
            int id = atlasSourceIdOverride >= 0 ? atlasSourceIdOverride : _nextSourceId;
            if (_sources.ContainsKey(id))
            {
                GD.PushError($"Cannot create TileSet source. Another source exists with id {id}.");
                return -1;
            }
            _sources[id] = source;
            _nextSourceId = Math.Max(_nextSourceId, id + 1);
            return id;
        }

        public TileSetSource GetSource(int sourceId)
        {
            if (_sources.TryGetValue(sourceId, out TileSetSource source))
                return source;
            GD.PushError($"No TileSet atlas source with id {sourceId}.");
            return null;
        }
    }

    public class TileSetSource : Resource
    {
        public new class MethodName : Resource.MethodName
        {
        }

        public new class SignalName : Resource.SignalName
        {
        }

        internal TileSetSource()
        {
        }

        public bool HasTile(Vector2I atlasCoords) => StandInHasTile(atlasCoords);

        internal virtual bool StandInHasTile(Vector2I atlasCoords) => false;
    }

    public class TileSetAtlasSource : TileSetSource
    {
        public new class MethodName : TileSetSource.MethodName
        {
        }

        public new class SignalName : TileSetSource.SignalName
        {
        }

        private sealed class Tile
        {
            public readonly Dictionary<int, TileData> Alternatives = new Dictionary<int, TileData>();
            public int NextAlternative = 1;
            public int AnimationColumns;
            public int AnimationFrames = 1;
            public readonly Dictionary<int, float> FrameDurations = new Dictionary<int, float>();
        }

        private readonly Dictionary<Vector2I, Tile> _tiles = new Dictionary<Vector2I, Tile>();

        public TileSetAtlasSource()
        {
        }

        public Texture2D Texture { get; set; }
        public Vector2I TextureRegionSize { get; set; } = new Vector2I(16, 16);

        /// <summary>
        /// The size argument is ignored here, so every tile takes one atlas cell, while Godot's
        /// create_tile gives the tile that many cells.
        /// </summary>
        public void CreateTile(Vector2I atlasCoords, Vector2I? size = null)
        {
            if (_tiles.ContainsKey(atlasCoords))
            {
                GD.PushError($"Cannot create tile at position {atlasCoords}: a tile is already there.");
                return;
            }
            var tile = new Tile();
            tile.Alternatives[0] = new TileData();
            _tiles[atlasCoords] = tile;
        }

        internal override bool StandInHasTile(Vector2I atlasCoords) => _tiles.ContainsKey(atlasCoords);

        public int CreateAlternativeTile(Vector2I atlasCoords, int alternativeIdOverride = -1)
        {
            if (!_tiles.TryGetValue(atlasCoords, out Tile tile))
            {
                GD.PushError($"TileSetAtlasSource has no tile at {atlasCoords}.");
                return -1;
            }
            int id = alternativeIdOverride >= 0 ? alternativeIdOverride : tile.NextAlternative;
            if (tile.Alternatives.ContainsKey(id))
            {
                GD.PushError($"Cannot create alternative tile. Another alternative exists with id {id}.");
                return -1;
            }
            tile.Alternatives[id] = new TileData();
            tile.NextAlternative = Math.Max(tile.NextAlternative, id + 1);
            return id;
        }

        public TileData GetTileData(Vector2I atlasCoords, int alternativeTile)
        {
            if (_tiles.TryGetValue(atlasCoords, out Tile tile) && tile.Alternatives.TryGetValue(alternativeTile, out TileData data))
                return data;
            GD.PushError($"TileSetAtlasSource has no tile at {atlasCoords} alternative {alternativeTile}.");
            return null;
        }

        /// <summary>
        /// These animation setters only store the value, with no range check, and nothing animates.
        /// Godot rejects a negative column count, a frame count below 1 and a duration that is not
        /// positive.
        /// </summary>
        public void SetTileAnimationColumns(Vector2I atlasCoords, int frameColumns)
        {
            if (_tiles.TryGetValue(atlasCoords, out Tile tile))
                tile.AnimationColumns = frameColumns;
        }

        public void SetTileAnimationFramesCount(Vector2I atlasCoords, int framesCount)
        {
            if (_tiles.TryGetValue(atlasCoords, out Tile tile))
                tile.AnimationFrames = framesCount;
        }

        public void SetTileAnimationFrameDuration(Vector2I atlasCoords, int frameIndex, float duration)
        {
            if (_tiles.TryGetValue(atlasCoords, out Tile tile))
                tile.FrameDurations[frameIndex] = duration;
        }
    }

    public class TileData : GodotObject
    {
        public new class MethodName : GodotObject.MethodName
        {
        }

        public new class SignalName : GodotObject.SignalName
        {
        }

        public Vector2I TextureOrigin { get; set; }
        public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
    }
}
