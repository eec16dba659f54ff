/*
 * Opens a PDF through the WinRT storage and PDF APIs and turns its pages into GDI+ bitmaps. The
 * constructor resolves the path to a StorageFile and loads the document once. Render then draws
 * one page into a uniquely named temporary PNG, reads the bytes back into memory and deletes the
 * file. Every asynchronous WinRT call is made synchronous by polling its status on the calling
 * thread, so rendering blocks that thread until the page is done.
 */
using System;
using System.Drawing;
using System.IO;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PelroTor
{
    // Renders a PDF page to an image using the Windows PDF engine
    // (Windows.Data.Pdf). This is the preview over which the seal is
    // positioned.
    internal sealed class PdfPreview : IDisposable
    {
        private readonly PdfDocument doc;
        public readonly int PageCount;

        /// <summary>
        /// Polls every 10 ms for at most 6000 rounds, about 60 seconds. An operation still running
        /// after that, or one that failed or was cancelled, ends in an exception naming its status,
        /// so callers get either the result or a throw.
        /// </summary>
        private static T Wait<T>(Windows.Foundation.IAsyncOperation<T> op)
        {
            int spins = 0;
            while (op.Status == Windows.Foundation.AsyncStatus.Started && spins++ < 6000)
                System.Threading.Thread.Sleep(10);
            if (op.Status != Windows.Foundation.AsyncStatus.Completed)
                throw new InvalidOperationException(
                    "O Windows não conseguiu abrir este PDF (" + op.Status + ").");
            return op.GetResults();
        }

        public PdfPreview(string path)
        {
            StorageFile f = Wait(StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)));
            doc = Wait(PdfDocument.LoadFromFileAsync(f));
            PageCount = (int)doc.PageCount;
        }

        /// <summary>
        /// The index is zero-based and cast to uint for GetPage. Only the output width in pixels is
        /// set on the render options.
        /// </summary>
        public Bitmap Render(int index, int widthPx)
        {
            string tmp = Path.Combine(Path.GetTempPath(),
                "s4u-pagina-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                using (PdfPage page = doc.GetPage((uint)index))
                {
                    // The PNG is written through WinRT storage objects because RenderToStreamAsync
                    // needs an IRandomAccessStream rather than a .NET stream.
                    StorageFolder dir = Wait(StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(tmp)));
                    StorageFile f = Wait(dir.CreateFileAsync(Path.GetFileName(tmp),
                        CreationCollisionOption.ReplaceExisting));
                    using (IRandomAccessStream s = Wait(f.OpenAsync(FileAccessMode.ReadWrite)))
                    {
                        PdfPageRenderOptions o = new PdfPageRenderOptions();
                        o.DestinationWidth = (uint)widthPx;
                        // RenderToStreamAsync returns an action with no result, which does not fit
                        // Wait<T>, so the same polling with the same 60-second limit is written
                        // out here.
                        var op = page.RenderToStreamAsync(s, o);
                        int spins = 0;
                        while (op.Status == Windows.Foundation.AsyncStatus.Started && spins++ < 6000)
                            System.Threading.Thread.Sleep(10);
                        if (op.Status != Windows.Foundation.AsyncStatus.Completed)
                            throw new InvalidOperationException("Não foi possível desenhar a página.");
                        op.GetResults();
                    }
                }
                // Copy the image out of the file before the file is deleted.
                using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(tmp)))
                using (Bitmap raw = new Bitmap(ms))
                    return new Bitmap(raw);
            }
            finally
            {
                try { File.Delete(tmp); } catch (Exception) { /* temp file, best effort */ }
            }
        }

        public void Dispose() { /* PdfDocument is not IDisposable in WinRT */ }
    }
}
