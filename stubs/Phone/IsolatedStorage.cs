// Stand-in for the phone's isolated storage: the app's store is a folder named by the setting
// CLOUDNOTES_STORE (default IsolatedStore); '\' and '/' both separate folders.
using System;
using System.IO;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageFile : IDisposable
    {
        private readonly string root;

        private IsolatedStorageFile(string root) { this.root = root; }

        internal static string RootFolder
        {
            get { return Path.GetFullPath(Environment.GetEnvironmentVariable("CLOUDNOTES_STORE") ?? "IsolatedStore"); }
        }

        public static IsolatedStorageFile GetUserStoreForApplication()
        {
            var root = RootFolder;
            Directory.CreateDirectory(root);
            return new IsolatedStorageFile(root);
        }

        /// <summary>The file system path of a store path such as "bigpic\a.jpg".</summary>
        internal static string Locate(string root, string path)
        {
            return Path.Combine(root, path.Replace('\\', '/').TrimStart('/'));
        }

        public void CreateDirectory(string dir) { Directory.CreateDirectory(Locate(root, dir)); }
        public bool DirectoryExists(string path) { return Directory.Exists(Locate(root, path)); }
        public bool FileExists(string path) { return path != null && File.Exists(Locate(root, path)); }
        /// <summary>
        /// File.Delete does nothing when the file is missing, so deleting an absent file passes
        /// silently here. The phone's DeleteFile throws IsolatedStorageException.
        /// </summary>
        public void DeleteFile(string file) { File.Delete(Locate(root, file)); }

        public IsolatedStorageFileStream OpenFile(string path, FileMode mode, FileAccess access)
        {
            return new IsolatedStorageFileStream(Locate(root, path), mode, access);
        }

        public IsolatedStorageFileStream CreateFile(string path)
        {
            return OpenFile(path, FileMode.Create, FileAccess.ReadWrite);
        }

        public void Dispose() { }
    }

    public class IsolatedStorageFileStream : FileStream
    {
        internal IsolatedStorageFileStream(string path, FileMode mode, FileAccess access)
            : base(path, mode, access, FileShare.ReadWrite | FileShare.Delete) { }
    }
}
