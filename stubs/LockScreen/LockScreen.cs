/*
 * Stand-in for the Windows Runtime lock screen (Windows.Storage.StorageFile,
 * Windows.System.UserProfile.LockScreen and System.IO.WindowsRuntimeStreamExtensions), which only
 * Windows has. The lock-screen picture is one file, lockscreen.img, in the folder
 * $EVNEVIA_STANDIN_DIR/lockscreen (default /tmp/evnevia-standins/lockscreen); until a picture is
 * set it holds a blank placeholder picture.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public interface IStorageFile
    {
        string Path { get; }
    }

    public sealed class StorageFile : IStorageFile
    {
        public string Path { get; }

        private StorageFile(string path) => Path = path;

        public static Task<StorageFile> GetFileFromPathAsync(string path) =>
            File.Exists(path)
                ? Task.FromResult(new StorageFile(global::System.IO.Path.GetFullPath(path)))
                : Task.FromException<StorageFile>(new FileNotFoundException("The system cannot find the file specified.", path));
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
        Stream Stream { get; }
    }

    internal sealed class FileRandomAccessStream : IRandomAccessStream
    {
        public Stream Stream { get; }

        public FileRandomAccessStream(string path) => Stream = File.OpenRead(path);

        public void Dispose() => Stream.Dispose();
    }
}

namespace Windows.System.UserProfile
{
    public static class LockScreen
    {
        private static string Folder => Path.Combine(
            Environment.GetEnvironmentVariable("EVNEVIA_STANDIN_DIR") is { Length: > 0 } dir ? dir : "/tmp/evnevia-standins",
            "lockscreen");

        /// <summary>The one file that stands for the lock-screen picture.</summary>
        public static string Picture => Path.Combine(Folder, "lockscreen.img");

        public static Task SetImageFileAsync(Windows.Storage.IStorageFile value)
        {
            Directory.CreateDirectory(Folder);
            File.Copy(value.Path, Picture + ".tmp", true);
            if (File.Exists(Picture)) File.Delete(Picture);
            File.Move(Picture + ".tmp", Picture);
            return Task.CompletedTask;
        }

        public static IRandomAccessStream GetImageStream()
        {
            if (!File.Exists(Picture))
            {
                Directory.CreateDirectory(Folder);
                using var blank = new Bitmap(64, 36);
                using (var g = Graphics.FromImage(blank)) g.Clear(Color.Black);
                blank.Save(Picture, ImageFormat.Jpeg);
            }
            return new FileRandomAccessStream(Picture);
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IRandomAccessStream windowsRuntimeStream) => windowsRuntimeStream.Stream;
    }
}
