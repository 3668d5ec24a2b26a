// Stand-in for Unity (UnityEngine.Networking): download and upload handlers for UnityWebRequest.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        // Called by UnityWebRequest from its background task, under the request's lock.
        internal virtual void BeginInternal() { }
        internal virtual void ReceiveInternal(byte[] buffer, int count) { }
        internal virtual void CompleteInternal() { }
        internal virtual void AbortInternal() { }
        internal virtual byte[] GetDataInternal() => null;

        public string text
        {
            // Always decoded as UTF-8; Unity uses a charset given in the response Content-Type and
            // falls back to UTF-8 only when none is given.
            get { var d = GetDataInternal(); return d == null ? null : Encoding.UTF8.GetString(d); }
        }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream body = new MemoryStream();

        internal override void BeginInternal() { lock (body) body.SetLength(0); }

        internal override void ReceiveInternal(byte[] buffer, int count) { lock (body) body.Write(buffer, 0, count); }

        internal override byte[] GetDataInternal() { lock (body) return body.ToArray(); }
    }

    // Writes the body straight to a file: created (or emptied) when the request starts, closed when it ends.
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;

        public DownloadHandlerFile(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("Path cannot be null or empty", nameof(path));
            this.path = path;
        }

        public bool removeFileOnAbort { get; set; }

        internal override void BeginInternal() { Close(); file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read); }
        internal override void ReceiveInternal(byte[] buffer, int count) { file?.Write(buffer, 0, count); }
        internal override void CompleteInternal() { Close(); }

        internal override void AbortInternal()
        {
            Close();
            if (removeFileOnAbort) { try { File.Delete(path); } catch (Exception) { } }
        }

        internal override byte[] GetDataInternal() => throw new NotSupportedException("Raw data access is not supported");

        void Close()
        {
            var f = file; file = null;
            if (f != null) { try { f.Dispose(); } catch (Exception) { } }
        }

        public override void Dispose() { Close(); }
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] payload;

        public byte[] data => payload;
        public string contentType { get; set; } = "application/octet-stream";

        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data ?? Array.Empty<byte>(); }
    }
}
