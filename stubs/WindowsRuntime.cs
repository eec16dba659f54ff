// Substituto (fora do Windows) do renderizador de PDF do Windows Runtime:
// os tipos de Windows.Foundation, Windows.Storage, Windows.Storage.Streams e
// Windows.Data.Pdf que o PdfPreview chama, e só eles. O desenho da página é
// feito pelo poppler-utils do sistema: `pdfinfo` conta as páginas e
// `pdftoppm` desenha a página pedida em PNG. Quando algo falha, a operação
// termina com AsyncStatus.Error, como no Windows.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    internal enum AsyncStatus { Started, Completed, Error }

    internal interface IAsyncOperation<T>
    {
        AsyncStatus Status { get; }
        T GetResults();
    }

    internal interface IAsyncAction
    {
        AsyncStatus Status { get; }
        void GetResults();
    }

    // Uma operação assíncrona sobre uma Task do .NET.
    internal sealed class AsyncOperation<T> : IAsyncOperation<T>, IAsyncAction
    {
        private readonly Task<T> task;

        private AsyncOperation(Task<T> task) { this.task = task; }

        public static AsyncOperation<T> Run(Func<T> work) { return new AsyncOperation<T>(Task.Run(work)); }

        public AsyncStatus Status
        {
            get
            {
                if (task.IsFaulted) return AsyncStatus.Error;
                return task.IsCompleted ? AsyncStatus.Completed : AsyncStatus.Started;
            }
        }

        public T GetResults() { return task.GetAwaiter().GetResult(); }

        void IAsyncAction.GetResults() { GetResults(); }
    }
}

namespace Windows.Storage.Streams
{
    internal interface IRandomAccessStream : IDisposable
    {
        Stream AsStream();
    }

    internal sealed class FileRandomAccessStream : IRandomAccessStream
    {
        private readonly FileStream stream;

        public FileRandomAccessStream(FileStream stream) { this.stream = stream; }

        public Stream AsStream() { return stream; }

        public void Dispose() { stream.Dispose(); }
    }
}

namespace Windows.Storage
{
    internal enum CreationCollisionOption { ReplaceExisting }

    internal enum FileAccessMode { ReadWrite }

    internal sealed class StorageFile
    {
        public readonly string Path;

        internal StorageFile(string path) { Path = path; }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return AsyncOperation<StorageFile>.Run(() =>
            {
                if (!File.Exists(path)) throw new FileNotFoundException(path);
                return new StorageFile(path);
            });
        }

        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode mode)
        {
            return AsyncOperation<IRandomAccessStream>.Run(() =>
                (IRandomAccessStream)new FileRandomAccessStream(new FileStream(Path, FileMode.Open, FileAccess.ReadWrite)));
        }
    }

    internal sealed class StorageFolder
    {
        private readonly string path;

        private StorageFolder(string path) { this.path = path; }

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
        {
            return AsyncOperation<StorageFolder>.Run(() =>
            {
                if (!Directory.Exists(path)) throw new DirectoryNotFoundException(path);
                return new StorageFolder(path);
            });
        }

        public IAsyncOperation<StorageFile> CreateFileAsync(string name, CreationCollisionOption option)
        {
            return AsyncOperation<StorageFile>.Run(() =>
            {
                string file = System.IO.Path.Combine(path, name);
                File.WriteAllBytes(file, new byte[0]); // ReplaceExisting
                return new StorageFile(file);
            });
        }
    }
}

namespace Windows.Data.Pdf
{
    internal sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth;
    }

    internal sealed class PdfDocument
    {
        private readonly string path;
        public readonly uint PageCount;

        private PdfDocument(string path, uint pageCount) { this.path = path; PageCount = pageCount; }

        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            return AsyncOperation<PdfDocument>.Run(() =>
            {
                Match m = Regex.Match(Poppler.Run("pdfinfo", Poppler.Quote(file.Path)), @"^Pages:\s*(\d+)", RegexOptions.Multiline);
                if (!m.Success) throw new InvalidDataException("pdfinfo não informou as páginas.");
                return new PdfDocument(file.Path, uint.Parse(m.Groups[1].Value));
            });
        }

        public PdfPage GetPage(uint index)
        {
            if (index >= PageCount) throw new ArgumentOutOfRangeException("index");
            return new PdfPage(path, index);
        }
    }

    internal sealed class PdfPage : IDisposable
    {
        private readonly string path;
        private readonly uint index;

        internal PdfPage(string path, uint index) { this.path = path; this.index = index; }

        // Desenha a página em PNG, com a largura pedida, dentro do stream.
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream output, PdfPageRenderOptions options)
        {
            return AsyncOperation<bool>.Run(() =>
            {
                string prefix = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pdftoppm-" + Guid.NewGuid().ToString("N"));
                string page = (index + 1).ToString();
                string width = options != null && options.DestinationWidth > 0 ? " -scale-to-x " + options.DestinationWidth + " -scale-to-y -1" : "";
                try
                {
                    Poppler.Run("pdftoppm", "-png -singlefile -f " + page + " -l " + page + width + " " + Poppler.Quote(path) + " " + Poppler.Quote(prefix));
                    byte[] png = File.ReadAllBytes(prefix + ".png");
                    Stream s = output.AsStream();
                    s.SetLength(0);
                    s.Write(png, 0, png.Length);
                    s.Flush();
                    return true;
                }
                finally
                {
                    try { File.Delete(prefix + ".png"); } catch (Exception) { }
                }
            });
        }

        public void Dispose() { }
    }

    internal static class Poppler
    {
        public static string Quote(string arg) { return "\"" + arg.Replace("\"", "\\\"") + "\""; }

        // Roda um programa do poppler-utils e devolve a saída; erro se ele falhar.
        public static string Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process p = Process.Start(psi))
            {
                Task<string> err = p.StandardError.ReadToEndAsync();
                string outText = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException(exe + " falhou: " + err.Result.Trim());
                return outText;
            }
        }
    }
}
