// A small working replacement of the netDxf library (no registry serves it): the members part 007's export
// calls, writing a real ASCII DXF file (LAYER and STYLE tables, TEXT, POLYLINE/VERTEX/SEQEND).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;

namespace netDxf
{
    /// <summary>
    /// Unlike netDxf, where an RGB colour maps to the nearest entry of the whole index palette,
    /// this stub only ever picks one of the indexes 1 to 7, and an exact tie between pure black and
    /// pure white both gives 7.
    /// </summary>
    public struct Vector2f
    {
        public float X, Y;
        public Vector2f(float x, float y) { X = x; Y = y; }
    }

    public struct Vector3f
    {
        public float X, Y, Z;
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    /// <summary>An AutoCAD colour index; 256 is "by layer".</summary>
    public class AciColor
    {
        public short Index;
        public static AciColor Default => new AciColor { Index = 7 };
        AciColor() { }

        /// <summary>The nearest of the standard colours 1 to 7 (red, yellow, green, cyan, blue, magenta, white/black).</summary>
        public AciColor(System.Drawing.Color color)
        {
            var standard = new[] { (1, 255, 0, 0), (2, 255, 255, 0), (3, 0, 255, 0), (4, 0, 255, 255), (5, 0, 0, 255), (6, 255, 0, 255), (7, 0, 0, 0), (7, 255, 255, 255) };
            Index = (short)standard.OrderBy(c => (c.Item2 - color.R) * (c.Item2 - color.R) + (c.Item3 - color.G) * (c.Item3 - color.G) + (c.Item4 - color.B) * (c.Item4 - color.B)).First().Item1;
        }
    }

    public enum TextAlignment { TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

    public class DxfDocument
    {
        readonly List<EntityObject> entities = new List<EntityObject>();

        public void AddEntity(EntityObject entity) => entities.Add(entity);

        public void Save(string file, DxfVersion version)
        {
            var w = new DxfWriter();
            w.Pair(0, "SECTION"); w.Pair(2, "HEADER");
            w.Pair(9, "$ACADVER"); w.Pair(1, version.ToString());
            w.Pair(0, "ENDSEC");
            w.Pair(0, "SECTION"); w.Pair(2, "TABLES");
            w.Table("LAYER", entities.Select(e => e.Layer).Where(l => l != null).GroupBy(l => l.Name).Select(g => g.First()), (l, x) =>
            {
                x.Pair(0, "LAYER"); x.Pair(2, l.Name); x.Pair(70, 0); x.Pair(62, 7); x.Pair(6, "CONTINUOUS");
            });
            w.Table("STYLE", entities.OfType<Text>().Select(t => t.Style).GroupBy(s => s.Name).Select(g => g.First()), (s, x) =>
            {
                x.Pair(0, "STYLE"); x.Pair(2, s.Name); x.Pair(70, 0); x.Pair(40, 0.0); x.Pair(41, 1.0); x.Pair(50, 0.0); x.Pair(71, 0); x.Pair(42, 1.0); x.Pair(3, s.FontFile); x.Pair(4, "");
            });
            w.Pair(0, "ENDSEC");
            w.Pair(0, "SECTION"); w.Pair(2, "ENTITIES");
            foreach (var entity in entities) entity.Write(w);
            w.Pair(0, "ENDSEC");
            w.Pair(0, "EOF");
            File.WriteAllText(file, w.ToString());
        }
    }

    /// <summary>Group code / value pairs, one per line each.</summary>
    class DxfWriter
    {
        readonly StringWriter text = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\r\n" };
        public void Pair(int code, object value)
        {
            text.WriteLine(code.ToString().PadLeft(3));
            text.WriteLine(value is double d ? d.ToString("0.0###############", CultureInfo.InvariantCulture) : System.Convert.ToString(value, CultureInfo.InvariantCulture));
        }
        public void Table<T>(string name, IEnumerable<T> items, System.Action<T, DxfWriter> write)
        {
            var list = items.ToList();
            Pair(0, "TABLE"); Pair(2, name); Pair(70, list.Count);
            foreach (var item in list) write(item, this);
            Pair(0, "ENDTAB");
        }
        public override string ToString() => text.ToString();
    }
}

namespace netDxf.Header
{
    public enum DxfVersion { AutoCad12 = 1, AutoCad2000 = 2, AutoCad2004 = 3, AutoCad2007 = 4 }
}

namespace netDxf.Tables
{
    public class Layer
    {
        public string Name;
        public Layer(string name) { Name = name; }
    }

    public class TextStyle
    {
        public string Name, FontFile;
        public TextStyle(string name, string fontFile) { Name = name; FontFile = fontFile; }
    }
}

namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        public Layer Layer = new Layer("0");
        /// <summary>
        /// New entities here start with colour index 7, whereas netDxf entities default to the
        /// by-layer colour (index 256).
        /// </summary>
        public AciColor Color = AciColor.Default;
        internal abstract void Write(DxfWriter w);
        internal void Common(DxfWriter w, string type) { w.Pair(0, type); w.Pair(8, Layer.Name); w.Pair(62, Color.Index); }
    }

    public class Text : EntityObject
    {
        public string Value;
        public Vector3f BasePoint;
        public float Height;
        public float Rotation;
        public TextStyle Style;
        public TextAlignment Alignment;

        public Text(string value, Vector3f basePoint, float height, TextStyle style) { Value = value; BasePoint = basePoint; Height = height; Style = style; }

        internal override void Write(DxfWriter w)
        {
            Common(w, "TEXT");
            w.Pair(10, (double)BasePoint.X); w.Pair(20, (double)BasePoint.Y); w.Pair(30, (double)BasePoint.Z);
            w.Pair(40, (double)Height); w.Pair(1, Value); w.Pair(50, (double)Rotation); w.Pair(7, Style.Name);
            int column = (int)Alignment % 3, line = 3 - (int)Alignment / 3;
            w.Pair(72, column); w.Pair(11, (double)BasePoint.X); w.Pair(21, (double)BasePoint.Y); w.Pair(31, (double)BasePoint.Z); w.Pair(73, line);
        }
    }

    public class PolylineVertex
    {
        public Vector2f Location;
        public PolylineVertex(Vector2f location) { Location = location; }
    }

    public class Polyline : EntityObject
    {
        public List<PolylineVertex> Vertexes;
        public bool IsClosed;
        public float Thickness;

        public Polyline(List<PolylineVertex> vertexes, bool isClosed) { Vertexes = vertexes; IsClosed = isClosed; }

        internal override void Write(DxfWriter w)
        {
            Common(w, "POLYLINE");
            w.Pair(66, 1); w.Pair(10, 0.0); w.Pair(20, 0.0); w.Pair(30, 0.0); w.Pair(39, (double)Thickness); w.Pair(70, IsClosed ? 1 : 0);
            foreach (var v in Vertexes)
            {
                w.Pair(0, "VERTEX"); w.Pair(8, Layer.Name); w.Pair(10, (double)v.Location.X); w.Pair(20, (double)v.Location.Y); w.Pair(30, 0.0);
            }
            w.Pair(0, "SEQEND"); w.Pair(8, Layer.Name);
        }
    }
}
