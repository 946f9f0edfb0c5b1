/*
 * Wraps another paginator so each page it returns gets an outer margin plus a header and footer
 * built from the given types. The constructor measures a throwaway header and footer to learn how
 * much height to reserve, then shrinks the wrapped paginator's page size to what remains. GetPage
 * builds fresh header and footer instances for each page and shifts the content below the header
 * and inside the margin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObnoTec.Helpers
{
    public class DocumentPaginatorWrapper : DocumentPaginator
    {
        private Size pageSize;
        private Size outerSize;
        private Size innerSize;
        private Thickness innerMargin;
        private Thickness outerMargin;
        private DocumentPaginator paginator;
        private Type headerType;
        private Type footerType;

        public object? DataContext { get; set; }
        public int PageOffset { get; set; }

        public override bool IsPageCountValid => paginator.IsPageCountValid;

        public override int PageCount => paginator.PageCount;

        /// <summary>
        /// Reads and writes go to the wrapped paginator, which holds the content-area size rather
        /// than the full page size.
        /// </summary>
        public override Size PageSize { get => paginator.PageSize; set => paginator.PageSize = value; }

        public override IDocumentPaginatorSource Source => paginator.Source;

        public DocumentPaginatorWrapper(DocumentPaginator paginator, Size pageSize, Thickness margin, Type headerType = null, Type footerType = null)
        {
            this.pageSize = pageSize;
            this.paginator = paginator;
            this.headerType = headerType;
            this.footerType = footerType;

            outerMargin = margin;
            innerMargin = new Thickness();

            outerSize = new Size(pageSize.Width - (outerMargin.Left + outerMargin.Right), pageSize.Height - (outerMargin.Top + outerMargin.Bottom));

            if (headerType != null)
            {
                // This instance only measures height and has no DataContext; GetPage creates the
                // instances that are drawn.
                UIElement headerElement = (UIElement)Activator.CreateInstance(headerType);
                headerElement.Measure(outerSize);
                innerMargin.Top += headerElement.DesiredSize.Height;
            }

            if (footerType != null)
            {
                UIElement footerElemnt = (UIElement)Activator.CreateInstance(footerType);
                footerElemnt.Measure(outerSize);
                innerMargin.Bottom += footerElemnt.DesiredSize.Height;
            }

            // Example: an 800x1000 page with 50 on each side gives 700x900 outer; a 40-high header
            // and a 30-high footer then leave 700x830 for content.
            innerSize = new Size(outerSize.Width - (innerMargin.Left + innerMargin.Right), outerSize.Height - (innerMargin.Top + innerMargin.Bottom));
            this.paginator.PageSize = innerSize;
        }

        public override DocumentPage GetPage(int pageNumber)
        {
            try
            {
                DocumentPage page = paginator.GetPage(pageNumber);
                ContainerVisual outerVisual = new ContainerVisual();
                ContainerVisual innerVisual = new ContainerVisual();
                ContainerVisual docVisual = new ContainerVisual();

                docVisual.Children.Add(page.Visual);

                // PageOffset converts this document's page index to its place in the combined
                // output. For example, page 0 after 3 earlier pages passes 3, which is shown as 4.
                FrameworkElement headerElement = PrintDocument.CreateElement(headerType, DataContext, pageNumber + PageOffset);
                if (headerElement != null)
                {
                    headerElement.LayoutElement(outerSize);
                    outerVisual.Children.Add(headerElement);
                }

                FrameworkElement footerElement = PrintDocument.CreateElement(footerType, DataContext, pageNumber + PageOffset);
                if (footerElement != null)
                {
                    footerElement.LayoutElement(outerSize);
                    outerVisual.Children.Add(footerElement);
                }

                innerVisual.Children.Add(docVisual);
                // The content shifts down by the header height and the whole page shifts by the
                // margin, so the content starts at margin plus header.
                innerVisual.Transform = new TranslateTransform(innerMargin.Left, innerMargin.Top);
                outerVisual.Children.Add(innerVisual);

                outerVisual.Transform = new TranslateTransform(outerMargin.Left, outerMargin.Top);

                return new DocumentPage(outerVisual, pageSize, Move(page.BleedBox), Move(page.ContentBox));
            }
            catch (Exception ex)
            {
                // Any failure shows the exception text and then passes the exception on to the caller.
                MessageBox.Show(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Applies the same two offsets to a page box, and empty boxes stay empty. Example: (0,0)
        /// with a 50 margin and a 40-high header becomes (50,90).
        /// </summary>
        private Rect Move(Rect rect)
        {
            if (rect.IsEmpty)
            {
                return rect;
            }
            else
            {
                return new Rect(rect.Left + outerMargin.Left + innerMargin.Left, rect.Top + outerMargin.Top + innerMargin.Top, rect.Width, rect.Height);
            }
        }
    }
}
