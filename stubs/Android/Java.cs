// Stand-in for Mono.Android's Java.Lang (Object, Class, exceptions) and Java.IO.File, over .NET and System.IO.
using System;
using System.IO;
using System.Linq;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Always zero in this stub; in Mono.Android, Handle is the JNI reference to the object's
        /// Java peer.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public virtual void Dispose() { }
    }

    public sealed class Class : Object
    {
        internal readonly Type Type;
        Class(Type t) { Type = t; }
        public static Class FromType(Type type) => new Class(type);
        public string Name => Type.FullName;
        public string SimpleName => Type.Name;
    }

    public class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
    }

    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string path;
        public File(string path) { this.path = path; }
        public File(string parent, string child) { path = System.IO.Path.Combine(parent, child); }
        public File(File parent, string child) : this(parent.Path, child) { }
        public string Path => path;
        public string AbsolutePath => System.IO.Path.GetFullPath(path);
        public string Name => System.IO.Path.GetFileName(path.TrimEnd('/'));
        /// <summary>
        /// Works from the absolute path, so a relative single name such as "a" gives the working
        /// directory here, whereas java.io.File.getParent gives null for it.
        /// </summary>
        public string Parent => System.IO.Path.GetDirectoryName(AbsolutePath.TrimEnd('/'));
        public File ParentFile => Parent == null ? null : new File(Parent);
        public bool IsDirectory => Directory.Exists(path);
        public bool IsFile => System.IO.File.Exists(path);
        public bool Exists() => IsDirectory || IsFile;
        public long Length() => IsFile ? new FileInfo(path).Length : 0;
        public long LastModified() => Exists() ? new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(path)).ToUnixTimeMilliseconds() : 0;
        public File[] ListFiles() => IsDirectory ? Directory.GetFileSystemEntries(path).OrderBy(p => p, StringComparer.Ordinal).Select(p => new File(p)).ToArray() : null;
        public bool Mkdirs()
        {
            if (Exists()) return false;
            try { Directory.CreateDirectory(path); return true; } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
        public bool Delete()
        {
            try
            {
                if (IsFile) System.IO.File.Delete(path);
                else if (IsDirectory) Directory.Delete(path);
                else return false;
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        public override string ToString() => path;
    }
}
