// Stand-in for the PCLStorage library: the app's local storage over System.IO.
// LocalStorage is the app's data folder: $XFORMS_APPDATA, default ~/.xforms/data.
using System;
using System.IO;
using System.Threading.Tasks;

namespace PCLStorage
{
    /// <summary>
    /// The real PCLStorage enum also has GenerateUniqueName and FailIfExists, which this stub
    /// lacks.
    /// </summary>
    public enum CreationCollisionOption { ReplaceExisting, OpenIfExists }

    public interface IFile
    {
        string Name { get; }
        string Path { get; }
        Task<string> ReadAllTextAsync();
        Task WriteAllTextAsync(string contents);
    }

    /// <summary>
    /// The real IFolder also offers lookup, listing, existence checks and deletion. This stub keeps
    /// only the two create methods.
    /// </summary>
    public interface IFolder
    {
        string Name { get; }
        string Path { get; }
        Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option);
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option);
    }

    public interface IFileSystem
    {
        IFolder LocalStorage { get; }
        Task<IFile> GetFileFromPathAsync(string path);
    }

    public static class FileSystem
    {
        public static IFileSystem Current { get; } = new LocalFileSystem();
    }

    public static class PortablePath
    {
        public static string Combine(params string[] paths) => System.IO.Path.Combine(paths);
    }

    class LocalFileSystem : IFileSystem
    {
        public IFolder LocalStorage
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("XFORMS_APPDATA");
                if (string.IsNullOrEmpty(path))
                    path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".xforms", "data");
                Directory.CreateDirectory(path);
                return new LocalFolder(path);
            }
        }

        public Task<IFile> GetFileFromPathAsync(string path) =>
            Task.FromResult<IFile>(File.Exists(path) ? new LocalFile(path) : null);
    }

    class LocalFolder : IFolder
    {
        public LocalFolder(string path) { Path = path; }
        public string Name => System.IO.Path.GetFileName(Path.TrimEnd('/'));
        public string Path { get; }

        public Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option)
        {
            var path = System.IO.Path.Combine(Path, desiredName);
            if (option == CreationCollisionOption.ReplaceExisting && Directory.Exists(path))
                Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return Task.FromResult<IFolder>(new LocalFolder(path));
        }

        public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option)
        {
            var path = System.IO.Path.Combine(Path, desiredName);
            if (option == CreationCollisionOption.ReplaceExisting || !File.Exists(path))
                File.WriteAllBytes(path, new byte[0]);
            return Task.FromResult<IFile>(new LocalFile(path));
        }
    }

    class LocalFile : IFile
    {
        public LocalFile(string path) { Path = path; }
        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }
        public Task<string> ReadAllTextAsync() => File.ReadAllTextAsync(Path);
        public Task WriteAllTextAsync(string contents) => File.WriteAllTextAsync(Path, contents);
    }
}
