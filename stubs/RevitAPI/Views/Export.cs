// Stands in for the Revit API so that the add-in builds and runs without Revit.

namespace Autodesk.Revit.DB
{
    /// <summary>Options for <c>Document.ExportImage</c>.</summary>
    public class ImageExportOptions : APIObject
    {
        internal List<ElementId> ViewsAndSheets { get; } = new List<ElementId>();

        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public string FilePath { get; set; } = string.Empty;
        public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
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

    /// <summary>Walks a view and reports what it shows to an <see cref="IExportContext"/>.</summary>
    public class CustomExporter : IDisposable
    {
        private readonly IExportContext _context;

        public CustomExporter(Document document, IExportContext context)
        {
            _context = context;
        }

        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; }

        public void Export(View view)
        {
            if (_context.Start()) _context.Finish();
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
