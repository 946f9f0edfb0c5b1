/*
 * Builds one printable document from pre-rendered pages, appended in call order from flow
 * documents and single controls. Both add methods pass the running page count on, so header and
 * footer numbers continue across everything added. SaveAsXps serializes the pages to a stream, and
 * CreateXpsDocument uses it to hand back an in-memory XpsDocument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using ObnoTec;

namespace ObnoTec.Helpers
{
    public class PrintDocument : DocumentPaginator
    {
        public override bool IsPageCountValid => true;

        public override int PageCount => pages.Count;

        public override Size PageSize { get; set; }

        public override IDocumentPaginatorSource Source => null;

        private List<DocumentPage> pages = new List<DocumentPage>();

        /// <summary>
        /// Pages are stored already rendered; an index outside 0..PageCount-1 throws from the list.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            return pages[pageNumber];
        }

        public void AddDocumentPages(FlowDocument document, Size pageSize, Thickness margin, Type header = null, Type footer = null, object dataContext = null)
        {
            DocumentPaginatorWrapper paginator = new DocumentPaginatorWrapper(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, pageSize, margin, header, footer);
            paginator.DataContext = dataContext;
            paginator.PageOffset = pages.Count;

            // ComputePageCount paginates synchronously, so PageCount is final before the loop
            // copies every page.
            if (!paginator.IsPageCountValid)
            {
                paginator.ComputePageCount();
            }

            for (int i = 0; i < paginator.PageCount; i++)
            {
                pages.Add(paginator.GetPage(i));
            }
        }

        public void AddControlPage(FrameworkElement element, Size pageSize, Thickness margin, Type header = null, Type footer = null, object dataContext = null)
        {
            // Both elements get the index this page will take, which is shown as that index plus
            // one.
            FrameworkElement headerElement = CreateElement(header, dataContext, pages.Count);
            FrameworkElement footerElement = CreateElement(footer, dataContext, pages.Count);
            DockPanel panel = new DockPanel();

            if (headerElement != null)
            {
                panel.AddChild(Dock.Top, headerElement);
            }

            if (footerElement != null)
            {
                panel.AddChild(Dock.Bottom, footerElement);
            }

            Size size = new Size(pageSize.Width - (margin.Left + margin.Right), pageSize.Height - (margin.Top + margin.Bottom));
            // The content is added after the header and footer so it is the DockPanel's last
            // child, which by default fills the space left between them.
            panel.Children.Add(element);
            panel.LayoutElement(size);

            ContainerVisual outerVisual = new ContainerVisual();
            outerVisual.Children.Add(panel);
            outerVisual.Transform = new TranslateTransform(margin.Left, margin.Top);

            // Bleed and content boxes are both the area inside the margin, e.g. an 800x1000 page
            // with 50 margins gives (50,50,700,900).
            Rect rect = new Rect(margin.Left, margin.Top, size.Width, size.Height);
            pages.Add(new DocumentPage(outerVisual, pageSize, rect, rect));
        }

        public static FrameworkElement? CreateElement(Type type, object? dataContext, int pageNumber)
        {
            FrameworkElement element = null;

            if (type != null)
            {
                element = (FrameworkElement)Activator.CreateInstance(type);
                element.DataContext = dataContext;

                // Only IPagePart elements receive a number, and it is one-based: index 0 becomes
                // page 1.
                if (element is IPagePart)
                {
                    ((IPagePart)element).PageNumber = pageNumber + 1;
                }
            }

            return element;
        }

        public XpsDocument CreateXpsDocument()
        {
            MemoryStream stream = new MemoryStream();
            this.SaveAsXps(stream);
            stream.Seek(0, SeekOrigin.Begin);

            Random random = new Random();
            // The saved bytes are reopened as a package and registered in PackageStore under a
            // generated URI so that XpsDocument can resolve it; the MemoryStream must stay open
            // while the document is used.
            Package package = Package.Open(stream, FileMode.Open);
            string uriString = "memorystream://" + random.NextString(10) + ".xps";
            PackageStore.AddPackage(new Uri(uriString), package);
            return new XpsDocument(package, CompressionOption.Fast, uriString);
        }

        public void SaveAsXps(Stream stream)
        {
            // Disposing the package and document at the end of this block flushes the XPS parts
            // into the stream, which CreateXpsDocument then rewinds and reopens.
            using (Package package = Package.Open(stream, FileMode.Create))
            using (XpsDocument document = new XpsDocument(package, CompressionOption.Fast))
            {
                XpsSerializationManager manager = new XpsSerializationManager(new XpsPackagingPolicy(document), false);
                manager.SaveAsXaml(this);
            }
        }
    }
}
