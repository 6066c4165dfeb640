// Stand-in for the Unity engine: UnityWebRequest (reads the URL's path from a local folder standing in for the page's server).
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; internal set; }

        public override bool isDone
        {
            get { return webRequest.isDone; }
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        public const string kHttpVerbGET = "GET";

        // The folder that plays the page's web server (its root holds `public/...`).
        public const string WebRootVariable = "SPARK_WEB_ROOT";

        bool m_Sent;
        bool m_Done;
        int m_SentFrame;
        bool m_Disposed;
        UnityWebRequestAsyncOperation m_Operation;

        public UnityWebRequest()
        {
            method = kHttpVerbGET;
        }

        public UnityWebRequest(string url) : this()
        {
            this.url = url;
        }

        public UnityWebRequest(string url, string method) : this(url)
        {
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }

        public string method { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public bool disposeDownloadHandlerOnDispose { get; set; } = true;

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public long responseCode { get; private set; }

        public ulong downloadedBytes { get; private set; }

        // The read completes on the frame after SendWebRequest (checked lazily, when someone asks).
        public bool isDone
        {
            get
            {
                if (!m_Sent)
                    return false;
                if (!m_Done && Time.frameCount > m_SentFrame)
                    Complete();
                return m_Done;
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Disposed)
                throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_Sent)
                throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            m_Sent = true;
            m_SentFrame = Time.frameCount;
            m_Operation = new UnityWebRequestAsyncOperation(this);
            return m_Operation;
        }

        public void Dispose()
        {
            if (m_Disposed)
                return;
            m_Disposed = true;
            // Only the download handler is disposed here; Unity also disposes the upload handler
            // by default, and the upload handler in this stub does nothing when disposed.
            if (disposeDownloadHandlerOnDispose && downloadHandler != null)
                downloadHandler.Dispose();
        }

        internal static string WebRoot()
        {
            string root = Environment.GetEnvironmentVariable(WebRootVariable);
            return string.IsNullOrEmpty(root) ? Directory.GetCurrentDirectory() : root;
        }

        // The path part of the URL: scheme and host are ignored, so an absolute URL, an absolute path and
        // a relative path all name a file under the web root.
        internal static string LocalPath(string address)
        {
            string path = address ?? "";
            int q = path.IndexOfAny(new[] { '?', '#' });
            if (q >= 0)
                path = path.Substring(0, q);
            int scheme = path.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                int slash = path.IndexOf('/', scheme + 3);
                path = slash >= 0 ? path.Substring(slash) : "/";
            }
            path = Uri.UnescapeDataString(path).Replace('\\', '/').TrimStart('/');
            string root = Path.GetFullPath(WebRoot());
            string full = Path.GetFullPath(Path.Combine(root, path));
            // Nothing outside the web root is served.
            string rootWithSep = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            if (full != root && !full.StartsWith(rootWithSep, StringComparison.Ordinal))
                return null;
            return full;
        }

        void Complete()
        {
            m_Done = true;
            if (m_Disposed)
            {
                result = Result.ConnectionError;
                error = "Request disposed";
                return;
            }
            // The method and upload handler go unused: every request reads the file at the URL's
            // path, unlike Unity, which sends the request with its verb and body to a server.
            string file = LocalPath(url);
            if (file == null || !File.Exists(file))
            {
                result = Result.ProtocolError;
                responseCode = 404;
                error = "HTTP/1.1 404 Not Found";
                return;
            }
            byte[] data;
            try
            {
                data = File.ReadAllBytes(file);
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
                return;
            }
            responseCode = 200;
            downloadedBytes = (ulong)data.Length;
            if (downloadHandler != null && !downloadHandler.Receive(data, Path.GetFileName(file)))
            {
                result = Result.DataProcessingError;
                error = downloadHandler.error ?? "Data processing error";
                return;
            }
            result = Result.Success;
        }
    }

    public class UploadHandler : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class DownloadHandler : IDisposable
    {
        /// <summary>
        /// The body is stored but never exposed, because this stub has no data or text property,
        /// both of which Unity's DownloadHandler has.
        /// </summary>
        byte[] m_Data;

        public bool isDone { get; private set; }

        public string error { get; protected set; }

        // Takes the whole body at once; false marks a data processing error.
        internal virtual bool Receive(byte[] body, string fileName)
        {
            m_Data = body;
            isDone = true;
            return true;
        }

        public virtual void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        AssetBundle m_Bundle;

        /// <summary>
        /// The URL and CRC are ignored, so no checksum is checked, unlike Unity, which fails the
        /// request when a nonzero CRC does not match the bundle.
        /// </summary>
        public DownloadHandlerAssetBundle(string url, uint crc)
        {
        }

        public AssetBundle assetBundle
        {
            get { return m_Bundle; }
        }

        internal override bool Receive(byte[] body, string fileName)
        {
            base.Receive(body, fileName);
            // The body is read as UTF-8 text listing asset names, not as a built Unity bundle.
            m_Bundle = AssetBundle.FromText(fileName, System.Text.Encoding.UTF8.GetString(body));
            return true;
        }

        public static AssetBundle GetContent(UnityWebRequest www)
        {
            if (www == null || !www.isDone || www.result != UnityWebRequest.Result.Success)
                return null;
            DownloadHandlerAssetBundle h = www.downloadHandler as DownloadHandlerAssetBundle;
            return h != null ? h.assetBundle : null;
        }
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri)
        {
            return GetAssetBundle(uri, 0u);
        }

        public static UnityWebRequest GetAssetBundle(string uri, uint crc)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, crc), null);
        }
    }
}
