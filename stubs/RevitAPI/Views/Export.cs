// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System.IO.Compression;

namespace Autodesk.Revit.DB
{
    /// <summary>Options for <c>Document.ExportImage</c>.</summary>
    public class ImageExportOptions : APIObject
    {
        internal List<ElementId> ViewsAndSheets { get; } = new List<ElementId>();

        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public string FilePath { get; set; } = string.Empty;
        public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
        /// <summary>
        /// The file types are ignored here, and the output is always PNG; Revit writes the format
        /// chosen for each kind of view, for example JPEG, BMP or TIFF. Resolution, fit direction
        /// and zoom are ignored too, while Revit sizes the image by them.
        /// </summary>
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;
        public int PixelSize { get; set; } = 512;
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;

        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets)
        {
            ViewsAndSheets.Clear();
            ViewsAndSheets.AddRange(viewsAndSheets);
        }
    }

    /// <summary>
    /// The stand-in's image export: one blank (white) PNG per view, <c>PixelSize</c> pixels wide and as high as the
    /// view's aspect (its extent, else square) makes it. The current view goes to "FilePath.png"; a set of
    /// views to "FilePath - &lt;view type&gt; - &lt;view name&gt;.png" each.
    /// </summary>
    internal static class ImageExporter
    {
        /// <summary>
        /// Revit's ExportImage renders what the view shows, but this stub draws nothing; only the
        /// image size follows the view.
        /// </summary>
        internal static void Export(Document document, ImageExportOptions options)
        {
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The export options are null.");
            if (string.IsNullOrWhiteSpace(options.FilePath)) throw new Autodesk.Revit.Exceptions.ArgumentException("The export file path is empty.");
            if (options.PixelSize < 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The pixel size must be positive.");
            var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(options.FilePath));
            if (!System.IO.Directory.Exists(directory))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The folder '{directory}' does not exist.");
            var prefix = options.FilePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? options.FilePath[..^4] : options.FilePath;
            if (options.ExportRange == ExportRange.SetOfViews)
            {
                if (options.ViewsAndSheets.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No views are set for the export.");
                var views = options.ViewsAndSheets.Select(id => document.GetElement(id) as View).ToList();
                if (views.Any(v => v == null || v.IsTemplate))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("One of the views cannot be exported.");
                foreach (var view in views)
                    WriteView(view, $"{prefix} - {TypeLabel(view)} - {Safe(view.Name)}.png", options);
                return;
            }
            var active = document.ActiveView
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has no active view to export.");
            if (active.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("A view template cannot be exported.");
            WriteView(active, prefix + ".png", options);
        }

        private static void WriteView(View view, string path, ImageExportOptions options)
        {
            var (width, height) = view.ModelExtent();
            double aspect = width > 1e-9 && height > 1e-9 ? height / width : 1.0;
            int h = Math.Max(1, (int)Math.Round(options.PixelSize * aspect));
            System.IO.File.WriteAllBytes(path, BlankPng(options.PixelSize, Math.Min(h, 16384)));
        }

        private static string TypeLabel(View view) => view.ViewType switch
        {
            ViewType.FloorPlan => "Floor Plan",
            ViewType.CeilingPlan => "Ceiling Plan",
            ViewType.ThreeD => "3D View",
            ViewType.DrawingSheet => "Sheet",
            ViewType.EngineeringPlan => "Structural Plan",
            ViewType.AreaPlan => "Area Plan",
            ViewType.DraftingView => "Drafting View",
            _ => view.ViewType.ToString(),
        };

        private static string Safe(string name) => string.Concat((name ?? string.Empty).Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));

        /// <summary>A white RGB PNG of the size.</summary>
        internal static byte[] BlankPng(int width, int height)
        {
            using var raw = new System.IO.MemoryStream();
            var row = new byte[1 + width * 3];
            for (int i = 1; i < row.Length; i++) row[i] = 0xFF;
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
                for (int y = 0; y < height; y++) z.Write(row, 0, row.Length);
            using var png = new System.IO.MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            BigEndian(header, 0, width);
            BigEndian(header, 4, height);
            header[8] = 8;
            header[9] = 2;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Chunk(System.IO.Stream stream, string type, byte[] data)
        {
            var length = new byte[4];
            BigEndian(length, 0, data.Length);
            stream.Write(length);
            var body = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
            Buffer.BlockCopy(data, 0, body, 4, data.Length);
            stream.Write(body);
            var crc = new byte[4];
            BigEndian(crc, 0, (int)Crc32(body));
            stream.Write(crc);
        }

        private static void BigEndian(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }

    /// <summary>Walks a 3D view and reports what it shows to an <see cref="IExportContext"/>: each visible element, the
    /// instances in its geometry, and one polymesh per solid face (its distinct vertices).</summary>
    public class CustomExporter : IDisposable
    {
        private readonly Document _document;
        private readonly IExportContext _context;

        public CustomExporter(Document document, IExportContext context)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The document is null.");
            _context = context ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The export context is null.");
        }

        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; } = true;

        public void Export(View view)
        {
            if (view is not View3D || view.IsTemplate || view.Document != _document)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only a 3D view of the exporter's document can be exported.");
            if (!_context.Start()) return;
            try
            {
                _context.OnViewBegin(new ViewNode());
                // OnMaterial, OnLight, OnRPC and OnLinkBegin are never called here, so no
                // materials, lights, RPC content or linked models are reported; Revit calls
                // OnMaterial ahead of the polymeshes that use that material.
                foreach (var element in view.VisibleModelElements().ToList())
                {
                    if (_context.IsCanceled()) break;
                    try
                    {
                        // The RenderNodeAction returned by the Begin callbacks is ignored, so an
                        // element's geometry is walked anyway; Revit skips an element's content
                        // when OnElementBegin returns Skip.
                        _context.OnElementBegin(element.Id);
                        var geometry = element.GetGeometry(new Options { DetailLevel = view.DetailLevel });
                        if (geometry != null) Walk(geometry);
                        _context.OnElementEnd(element.Id);
                    }
                    catch (Exception ex) when (!ShouldStopOnError && ex is not OutOfMemoryException)
                    {
                        System.Diagnostics.Trace.TraceWarning($"[RevitAPI stand-in] export skipped element {element.Id}: {ex.Message}");
                    }
                }
                _context.OnViewEnd(view.Id);
            }
            finally
            {
                _context.Finish();
            }
        }

        private void Walk(GeometryElement geometry)
        {
            foreach (var item in geometry)
            {
                switch (item)
                {
                    case GeometryInstance instance:
                        var node = new InstanceNode();
                        _context.OnInstanceBegin(node);
                        var symbol = instance.GetSymbolGeometry();
                        if (symbol != null) Walk(symbol);
                        _context.OnInstanceEnd(node);
                        break;
                    case Solid solid:
                        foreach (Face face in solid.Faces)
                        {
                            var faceNode = new FaceNode();
                            _context.OnFaceBegin(faceNode);
                            var points = new HashSet<(double, double, double)>();
                            foreach (EdgeArray loop in face.EdgeLoops)
                                foreach (Edge edge in loop)
                                    foreach (var p in edge.Tessellate())
                                        points.Add((Math.Round(p.X, 9), Math.Round(p.Y, 9), Math.Round(p.Z, 9)));
                            // The polymesh carries only a point count, taken from the distinct
                            // points of the face's edge tessellation, with no facets, normals or
                            // UVs; Revit passes the triangulated face with its points, facets,
                            // normals and UVs.
                            _context.OnPolymesh(new PolymeshTopology { NumberOfPoints = points.Count });
                            _context.OnFaceEnd(faceNode);
                        }
                        break;
                }
            }
        }

        public void Dispose() { }
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public class RenderNode
    {
    }

    public class GroupNode : RenderNode
    {
    }

    public class ViewNode : RenderNode
    {
    }

    public class FaceNode : RenderNode
    {
    }

    public class MaterialNode : RenderNode
    {
    }

    public class InstanceNode : GroupNode
    {
    }

    public class LinkNode : GroupNode
    {
    }

    public class LightNode : GroupNode
    {
    }

    public class RPCNode : GroupNode
    {
    }

    public class PolymeshTopology : APIObject
    {
        public int NumberOfPoints { get; internal set; }
    }

    public enum RenderNodeAction
    {
        /// <summary>
        /// Only Proceed is defined here; Revit's enum also has Skip.
        /// </summary>
        Proceed = 0,
    }

    public enum ExportRange
    {
        CurrentView = 0,
        VisibleRegionOfCurrentView = 1,
        SetOfViews = 2,
    }

    public enum FitDirectionType
    {
        Horizontal = 0,
    }

    public enum ImageFileType
    {
        PNG = 4,
    }

    public enum ImageResolution
    {
        DPI_72 = 0,
    }

    public enum ZoomFitType
    {
        FitToPage = 0,
    }
}
