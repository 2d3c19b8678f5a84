// Stand-in for the Live SDK. Sign-in is not rebuilt: SignInButton connects a new session when
// tapped, and "me" answers the account name from the setting CLOUDNOTES_LIVE_NAME. The client is
// a small working SkyDrive on the folder named by CLOUDNOTES_SKYDRIVE (default SkyDrive): ids for
// its folders and files, "me/skydrive" as the root, "<id>/files" listings, folders made by
// PostAsync, UploadAsync and DownloadAsync. A path it doesn't know, or a name that already exists,
// comes back as e.Error. Replies come back later on the UI loop, never inside the call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using PhoneStandIn;

namespace Microsoft.Live
{
    /// <summary>
    /// The session here carries nothing, unlike the Live SDK's session, which holds the access
    /// token and its expiry.
    /// </summary>
    public sealed class LiveConnectSession { }

    public enum LiveConnectSessionStatus { Unknown, Connected, NotConnected }

    public class LiveConnectSessionChangedEventArgs : EventArgs
    {
        public LiveConnectSession Session { get; internal set; }
        public LiveConnectSessionStatus Status { get; internal set; }
    }

    public class LiveConnectException : Exception
    {
        public LiveConnectException(string message) : base(message) { }
    }

    public class LiveOperationCompletedEventArgs : EventArgs
    {
        public IDictionary<string, object> Result { get; internal set; }
        public Exception Error { get; internal set; }
        public object UserState { get; internal set; }
    }

    public class LiveDownloadCompletedEventArgs : EventArgs
    {
        public Stream Result { get; internal set; }
        public Exception Error { get; internal set; }
        public object UserState { get; internal set; }
    }

    public class LiveConnectClient
    {
        public LiveConnectClient(LiveConnectSession session) { }

        public event EventHandler<LiveOperationCompletedEventArgs> GetCompleted;
        public event EventHandler<LiveOperationCompletedEventArgs> PostCompleted;
        public event EventHandler<LiveOperationCompletedEventArgs> UploadCompleted;
        public event EventHandler<LiveDownloadCompletedEventArgs> DownloadCompleted;

        static string Drive
        {
            get { return Path.GetFullPath(Environment.GetEnvironmentVariable("CLOUDNOTES_SKYDRIVE") ?? "SkyDrive"); }
        }

        static string Id(string fullPath, bool folder)
        {
            var relative = Path.GetRelativePath(Drive, fullPath);
            return (folder ? "folder." : "file.") + Convert.ToHexString(Encoding.UTF8.GetBytes(relative));
        }

        /// <summary>The file system path of "me/skydrive" or an id, and what follows it ("files", "content").</summary>
        static string Resolve(string path, out string rest)
        {
            path = path.TrimStart('/');
            var drive = Drive;
            Directory.CreateDirectory(drive);
            string full = null;
            if (path == "me/skydrive" || path.StartsWith("me/skydrive/"))
            {
                full = drive;
                path = path.Substring("me/skydrive".Length);
            }
            else
            {
                int slash = path.IndexOf('/');
                var id = slash < 0 ? path : path.Substring(0, slash);
                int dot = id.IndexOf('.');
                try
                {
                    if (dot > 0) full = Path.GetFullPath(Path.Combine(drive, Encoding.UTF8.GetString(Convert.FromHexString(id.Substring(dot + 1)))));
                }
                catch (FormatException) { }
                if (full != null && !(id.StartsWith("folder.") ? Directory.Exists(full) : id.StartsWith("file.") && File.Exists(full)))
                    full = null;
                path = path.Substring(id.Length);
            }
            rest = path.TrimStart('/');
            return full;
        }

        static Dictionary<string, object> Describe(string full)
        {
            bool folder = Directory.Exists(full);
            // Items here carry no type, size or times, and a file's source is a local file URI.
            // The real service also returns a type such as "folder", "file" or "photo", and gives
            // source as a web download link.
            var item = new Dictionary<string, object>
            {
                { "name", Path.GetFileName(full) }, { "description", "" }, { "id", Id(full, folder) }
            };
            if (!folder) item["source"] = new Uri(full).AbsoluteUri;
            return item;
        }

        void Reply(EventHandler<LiveOperationCompletedEventArgs> handler, Func<IDictionary<string, object>> work, object userState)
        {
            var args = new LiveOperationCompletedEventArgs { UserState = userState };
            try { args.Result = work(); }
            catch (LiveConnectException e) { args.Error = e; }
            UiLoop.Post(() => handler?.Invoke(this, args));
        }

        static LiveConnectException NotFound(string path)
        {
            return new LiveConnectException("resource_not_found: " + path);
        }

        public void GetAsync(string path) { GetAsync(path, null); }

        public void GetAsync(string path, object userState)
        {
            Reply(GetCompleted, () =>
            {
                var trimmed = path.TrimStart('/');
                if (trimmed == "me")
                    return new Dictionary<string, object> { { "name", Environment.GetEnvironmentVariable("CLOUDNOTES_LIVE_NAME") ?? "CloudNotes User" } };
                if (trimmed == "me/picture")
                    return new Dictionary<string, object> { { "location", Environment.GetEnvironmentVariable("CLOUDNOTES_LIVE_PICTURE") ?? new Uri(Path.Combine(Drive, "me.jpg")).AbsoluteUri } };
                string rest;
                var full = Resolve(path, out rest);
                if (full == null || (rest != "" && (rest != "files" || !Directory.Exists(full)))) throw NotFound(path);
                if (rest == "") return Describe(full);
                var data = Directory.GetFileSystemEntries(full).OrderBy(p => p, StringComparer.Ordinal).Select(p => (object)Describe(p)).ToList();
                return new Dictionary<string, object> { { "data", data } };
            }, userState);
        }

        public void PostAsync(string path, IDictionary<string, object> body) { PostAsync(path, body, null); }

        public void PostAsync(string path, IDictionary<string, object> body, object userState)
        {
            Reply(PostCompleted, () =>
            {
                string rest;
                var full = Resolve(path, out rest);
                if (full == null || rest != "" || !Directory.Exists(full)) throw NotFound(path);
                var made = Path.Combine(full, (string)body["name"]);
                if (Directory.Exists(made) || File.Exists(made)) throw new LiveConnectException("resource_already_exists: " + body["name"]);
                Directory.CreateDirectory(made);
                return Describe(made);
            }, userState);
        }

        public void UploadAsync(string path, string fileName, Stream inputStream, object userState)
        {
            var data = new MemoryStream();
            inputStream.CopyTo(data);
            Reply(UploadCompleted, () =>
            {
                string rest;
                var full = Resolve(path, out rest);
                if (full == null || rest != "" || !Directory.Exists(full)) throw NotFound(path);
                var target = Path.Combine(full, fileName);
                if (File.Exists(target) || Directory.Exists(target)) throw new LiveConnectException("resource_already_exists: " + fileName);
                File.WriteAllBytes(target, data.ToArray());
                return Describe(target);
            }, userState);
        }

        public void DownloadAsync(string path, object userState)
        {
            var args = new LiveDownloadCompletedEventArgs { UserState = userState };
            string rest;
            var full = Resolve(path, out rest);
            if (full == null || rest != "content" || !File.Exists(full)) args.Error = NotFound(path);
            else args.Result = new MemoryStream(File.ReadAllBytes(full));
            UiLoop.Post(() => DownloadCompleted?.Invoke(this, args));
        }
    }
}

namespace Microsoft.Live.Controls
{
    /// <summary>Sign-in is not rebuilt: a tap connects a new session.</summary>
    public class SignInButton : FrameworkElement
    {
        public event EventHandler<LiveConnectSessionChangedEventArgs> SessionChanged;

        internal void SignIn()
        {
            SessionChanged?.Invoke(this, new LiveConnectSessionChangedEventArgs { Session = new LiveConnectSession(), Status = LiveConnectSessionStatus.Connected });
        }
    }
}
