/*
 * Sends a paginator to the local "Microsoft Print to PDF" queue and checks whether that queue
 * exists, reporting every failure as false rather than as an exception.
 */
using System.Printing;
using System.Windows.Documents;

namespace ObnoTec.Helpers
{
    public static class PdfPrinter
    {
        private const string PrinterName = "Microsoft Print to PDF";

        /// <summary>
        /// Prints the specified paginator to the "Microsoft Print to PDF" printer
        /// </summary>
        /// <param name="paginator">The paginator to print</param>
        /// <returns>True if printing was successful; otherwise, false</returns>
        public static bool Print(DocumentPaginator paginator)
        {
            try
            {
                // Opening the queue by name throws when no queue has that exact name, and the
                // catch turns that into false.
                using (var server = new LocalPrintServer())
                using (var queue = new PrintQueue(server, PrinterName))
                {
                    var writer = PrintQueue.CreateXpsDocumentWriter(queue);
                    // Write runs synchronously, so true means the whole paginator was handed to the
                    // queue without an exception.
                    writer.Write(paginator);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if the "Microsoft Print to PDF" printer is available
        /// </summary>
        /// <returns>True if the printer is available; otherwise, false</returns>
        public static bool IsAvailable()
        {
            try
            {
                using (PrintServer server = new LocalPrintServer())
                using (PrintQueueCollection queues = server.GetPrintQueues())
                {
                    foreach (var queue in queues)
                    {
                        using (queue)
                        {
                            // The name must match exactly, including case.
                            if (queue.Name == PrinterName)
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
