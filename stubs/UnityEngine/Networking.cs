// Stand-in for UnityEngine.Networking of the Unity engine. The web is a folder: a request for
// https://HOST/PATH reads <game folder>/web/HOST/PATH, and a missing file is a failed request.
// Nothing is sent to another machine.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }
        /// <summary>Set by the game at start.</summary>
        internal static string WebFolder;
        private readonly string url;
        public int timeout;
        public Result result { get; private set; }

        internal UnityWebRequest(string url) { this.url = url; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var uri = new Uri(url);
            string file = Path.Combine(WebFolder, uri.Host, Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')));
            result = uri.Scheme == "https" && File.Exists(file) ? Result.Success : Result.ProtocolError;
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) { return new UnityWebRequest(uri); }
    }

    public static class DownloadHandlerTexture
    {
        /// <summary>The downloaded image as a blank placeholder texture.</summary>
        public static Texture2D GetContent(UnityWebRequest www) { return www.result == UnityWebRequest.Result.Success ? new Texture2D() : null; }
    }
}
