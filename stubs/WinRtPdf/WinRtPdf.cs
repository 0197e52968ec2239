// STAND-IN for the Windows PDF API (Windows.Data.Pdf, Windows.Storage.Streams, Windows.Foundation)
// that PdfViewerDialog renders with. No package registry serves these WinRT types for net48 and
// they cannot run here, so this file declares only the members the dialog calls, so that it
// builds. It renders nothing: creating a stream or document throws PlatformNotSupportedException,
// which the dialog shows as "PDF preview not supported" and still offers to open the file
// externally. It is not the real API.
using System;

namespace Windows.Foundation
{
    internal interface IAsyncAction { }
    internal interface IAsyncOperation<T> { }

    internal struct Size
    {
        public double Width, Height;
    }

    internal static class WinRt
    {
        public static Exception Missing() { return new PlatformNotSupportedException("Windows.Data.Pdf is not available"); }
    }
}

namespace Windows.Storage.Streams
{
    using Windows.Foundation;

    internal interface IInputStream { }
    internal interface IOutputStream { }
    internal interface IRandomAccessStream { }

    internal class InMemoryRandomAccessStream : IRandomAccessStream, IDisposable
    {
        public InMemoryRandomAccessStream() { throw WinRt.Missing(); }
        public void Dispose() { }
        public ulong Size { get { throw WinRt.Missing(); } }
        public IOutputStream GetOutputStreamAt(ulong position) { throw WinRt.Missing(); }
        public IInputStream GetInputStreamAt(ulong position) { throw WinRt.Missing(); }
        public void Seek(ulong position) { throw WinRt.Missing(); }
    }

    internal class DataWriter : IDisposable
    {
        public DataWriter(IOutputStream stream) { throw WinRt.Missing(); }
        public void WriteBytes(byte[] value) { throw WinRt.Missing(); }
        public IAsyncOperation<uint> StoreAsync() { throw WinRt.Missing(); }
        public IAsyncOperation<bool> FlushAsync() { throw WinRt.Missing(); }
        public IOutputStream DetachStream() { throw WinRt.Missing(); }
        public void Dispose() { }
    }

    internal class DataReader : IDisposable
    {
        public DataReader(IInputStream stream) { throw WinRt.Missing(); }
        public IAsyncOperation<uint> LoadAsync(uint count) { throw WinRt.Missing(); }
        public void ReadBytes(byte[] value) { throw WinRt.Missing(); }
        public void Dispose() { }
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Foundation;
    using Windows.Storage.Streams;

    internal class PdfDocument
    {
        private PdfDocument() { }
        public static IAsyncOperation<PdfDocument> LoadFromStreamAsync(IRandomAccessStream stream) { throw WinRt.Missing(); }
        public uint PageCount { get { throw WinRt.Missing(); } }
        public PdfPage GetPage(uint index) { throw WinRt.Missing(); }
    }

    internal class PdfPage : IDisposable
    {
        private PdfPage() { }
        public void Dispose() { }
        public Size Size { get { throw WinRt.Missing(); } }
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream output, PdfPageRenderOptions options) { throw WinRt.Missing(); }
    }

    internal class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
    }
}
