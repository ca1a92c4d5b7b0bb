using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Switchboard.Core
{
    /// <summary>
    /// The desktop client's home folder, limited to the managed file names.
    /// </summary>
    internal sealed class SafeFileStore
    {
        internal const int MaxFileBytes = 16 * 1024 * 1024;
        private readonly HashSet<string> _names;

        public SafeFileStore(string root, IEnumerable<ManagedFileDescriptor> files)
        {
            Root = Path.GetFullPath(root);
            _names = new HashSet<string>(files.Select(x => x.RelativePath), StringComparer.Ordinal);
        }

        public string Root { get; }

        /// <summary>
        /// A link or reparse point anywhere on the path could send a write somewhere else, so an
        /// existing part of that kind refuses the whole path.
        /// </summary>
        public static void CheckAncestors(string path)
        {
            for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            {
                FileAttributes attributes;
                try { attributes = File.GetAttributes(current); }
                catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { continue; }
                if (attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new InvalidDataException("路径包含链接或重解析点，已拒绝。");
            }
        }

        public string Resolve(string relative)
        {
            if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Split('/', '\\').Contains("..")
                || !_names.Contains(relative))
                throw new InvalidDataException("不受支持的文件路径。");
            var path = Path.Combine(Root, relative);
            CheckAncestors(path);
            return path;
        }

        public bool Exists(string relative) => File.Exists(Resolve(relative));

        /// <summary>An absent file reads as no bytes; Exists tells the two apart.</summary>
        public byte[] Read(string relative)
        {
            var path = Resolve(relative);
            return File.Exists(path) ? BoundedLocalFile.Read(path, MaxFileBytes) : Array.Empty<byte>();
        }

        public void Write(string relative, byte[] bytes) => PrivateStorage.Publish(Resolve(relative), bytes, true);

        public void Delete(string relative) => File.Delete(Resolve(relative));
    }

    internal static class PrivateStorage
    {
        /// <summary>
        /// The bytes go to a temporary file beside the target first, so a reader never sees a half
        /// written file. Without overwrite an existing target is an error.
        /// </summary>
        public static void Publish(string path, byte[] bytes, bool overwrite)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
            Directory.CreateDirectory(directory);
            SafeFileStore.CheckAncestors(path);
            var temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes);
                    stream.Flush(true);
                }
                File.Move(temporary, path, overwrite);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    /// <summary>JSON body of a backup archive before it is encrypted.</summary>
    internal sealed class BackupPayload
    {
        public string Id { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        public string DesktopVersion { get; set; } = "";
        public string AdapterVersion { get; set; } = "";
        public string RootFingerprint { get; set; } = "";
        public List<ManagedFileDescriptor> Files { get; set; } = new();
        public Dictionary<string, bool> OriginalPresence { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, byte[]> Contents { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> Checksums { get; set; } = new(StringComparer.Ordinal);
    }
}
