// Stand-in for the SystemWrapper / SystemInterface packages (not served here): interfaces over
// System.IO and wrappers that hand each call on to System.IO.
namespace SystemInterface.IO
{
    public interface IDirectory
    {
        string[] GetFiles(string path);

        string[] GetDirectories(string path);

        void CreateDirectory(string path);

        void Delete(string path, bool recursive);
    }

    public interface IFile
    {
        void Copy(string sourceFileName, string destFileName, bool overwrite);

        void Delete(string path);
    }

    public interface IPath
    {
        string GetFullPath(string path);

        string Combine(string path1, string path2);
    }
}

namespace SystemWrapper.IO
{
    using System.IO;
    using SystemInterface.IO;

    public class DirectoryWrap : IDirectory
    {
        public string[] GetFiles(string path) => Directory.GetFiles(path);

        public string[] GetDirectories(string path) => Directory.GetDirectories(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public void Delete(string path, bool recursive) => Directory.Delete(path, recursive);
    }

    public class FileWrap : IFile
    {
        public void Copy(string sourceFileName, string destFileName, bool overwrite) => File.Copy(sourceFileName, destFileName, overwrite);

        public void Delete(string path) => File.Delete(path);
    }

    public class PathWrap : IPath
    {
        public string GetFullPath(string path) => Path.GetFullPath(path);

        public string Combine(string path1, string path2) => Path.Combine(path1, path2);
    }
}
