/*
 * Keeps encrypted backups of a fixed set of managed files, reads local files and HTTP bodies under
 * byte limits, and merges service and model settings into config.toml text. BackupStore reads each
 * allowed relative path through SafeFileStore, checksums it, serializes the payload to JSON,
 * encrypts it with ISecretProtector and publishes it as an .csb file named by its id. Reading
 * reverses that path and validates the manifest and checksums again before any content is
 * returned. ConfigEditor checks that the TOML parses before and after editing, and it collects
 * updates by key path so that the last assignment wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Tomlyn;

namespace Switchboard.Core
{
    internal sealed class BackupStore
    {
        /// <summary>
        /// Caps the encrypted archive size, checked before decrypting and again after encrypting.
        /// </summary>
        private const long MaxArchiveBytes = 80L * 1024 * 1024;
        /// <summary>
        /// The allowed paths are fixed at construction and compared ordinally, so a path that
        /// differs only in case is rejected.
        /// </summary>
        private readonly string _directory; private readonly SafeFileStore _files; private readonly ISecretProtector _protector; private readonly HashSet<string> _allowed;
        private readonly JsonSerializerOptions _json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        public BackupStore(string dataDirectory, SafeFileStore files, ISecretProtector protector, IReadOnlyList<ManagedFileDescriptor> managedFiles)
        { _directory=Path.Combine(dataDirectory,"backups"); SafeFileStore.CheckAncestors(_directory); Directory.CreateDirectory(_directory); _files=files; _protector=protector; _allowed=new HashSet<string>(managedFiles.Select(x=>x.RelativePath),StringComparer.Ordinal); }
        public BackupRecord Create(string desktopVersion,string adapterVersion,IReadOnlyList<ManagedFileDescriptor> descriptors)
        {
            // Ids are 17 UTC timestamp digits, a dash and 8 lowercase hex characters from the
            // Guid's "N" form, which is the pattern ArchivePath enforces.
            string id=DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff")+"-"+Guid.NewGuid().ToString("N").Substring(0,8);
            var payload=new BackupPayload{Id=id,CreatedAt=DateTimeOffset.UtcNow,DesktopVersion=desktopVersion,AdapterVersion=adapterVersion,RootFingerprint=RootFingerprint,Files=descriptors.ToList()};
            // A duplicate descriptor path overwrites its dictionary entries, so Contents ends up
            // smaller than Files and Validate rejects the payload before anything is saved. The
            // finally block zeroes every snapshot buffer even when a read or validation throws.
            try { foreach(var descriptor in descriptors) { if(!_allowed.Contains(descriptor.RelativePath)) throw new InvalidDataException("不支持的备份文件。"); payload.OriginalPresence[descriptor.RelativePath]=_files.Exists(descriptor.RelativePath); byte[] bytes=_files.Read(descriptor.RelativePath); payload.Contents[descriptor.RelativePath]=bytes; payload.Checksums[descriptor.RelativePath]=Fingerprints.Sha256(bytes); } Validate(payload); Save(payload, ArchivePath(id)); return ToRecord(payload, ArchivePath(id)); }
            finally { foreach(byte[] content in payload.Contents.Values) CryptographicOperations.ZeroMemory(content); }
        }
        public IReadOnlyList<BackupRecord> List() { return Inventory().Available; }
        public BackupInventory Inventory()
        {
            SafeFileStore.CheckAncestors(_directory); var available=new List<BackupRecord>(); var unavailable=new List<UnavailableBackup>();
            // Each archive is fully decrypted and validated just to build its record, and its
            // contents are zeroed right away. Only the listed exception types mark an archive
            // unavailable; any other exception ends the whole inventory.
            foreach(string path in Directory.EnumerateFiles(_directory,"*.csb")) try { string id=Path.GetFileNameWithoutExtension(path); var payload=Read(id); available.Add(ToRecord(payload,path)); foreach(byte[] bytes in payload.Contents.Values) CryptographicOperations.ZeroMemory(bytes); }
                catch(Exception ex) when(ex is InvalidDataException||ex is IOException||ex is CryptographicException||ex is JsonException||ex is UnauthorizedAccessException){string id=Path.GetFileNameWithoutExtension(path); if(!Regex.IsMatch(id,"^[0-9]{17}-[a-f0-9]{8}$",RegexOptions.CultureInvariant)) id="未识别的备份"; unavailable.Add(new UnavailableBackup(id,ex is UnauthorizedAccessException?"无法读取，需检查权限。":ex is IOException?"文件读取失败，请稍后重试。":"无法解密或完整性校验失败；原文件保留。"));}
            return new BackupInventory(available.OrderByDescending(x=>x.CreatedAt).ToArray(), unavailable);
        }
        public (BackupRecord Record,Dictionary<string,byte[]> Files) Load(string id,IReadOnlyList<string> paths=null)
        {
            // A null path list means every file in the manifest.
            var payload=Read(id); HashSet<string> wanted = paths==null? new HashSet<string>(payload.Files.Select(x=>x.RelativePath),StringComparer.Ordinal):new HashSet<string>(paths,StringComparer.Ordinal);
            // One unsupported or absent path rejects the whole request rather than returning a
            // partial set. The returned arrays are not zeroed here, so the caller owns them.
            if(wanted.Any(x=>!_allowed.Contains(x)||!payload.Contents.ContainsKey(x))) throw new InvalidDataException("恢复请求包含不受支持的文件。");
            var files=payload.Contents.Where(x=>wanted.Contains(x.Key)).ToDictionary(x=>x.Key,x=>x.Value,StringComparer.Ordinal); return (ToRecord(payload,ArchivePath(id)),files);
        }
        public BackupRecord Import(string archivePath,string expectedDesktopVersion,string expectedAdapterVersion)
        {
            // The imported archive must decrypt with this store's protector and must match this
            // root and both expected versions.
            SafeFileStore.CheckAncestors(archivePath);
            if(!File.Exists(archivePath)||new FileInfo(archivePath).Length>MaxArchiveBytes) throw new InvalidDataException("导入的备份无效。");
            byte[] ciphertext=BoundedLocalFile.Read(archivePath,(int)MaxArchiveBytes); BackupPayload payload=Decode(ciphertext); Validate(payload);
            if(payload.RootFingerprint!=RootFingerprint||payload.DesktopVersion!=expectedDesktopVersion||payload.AdapterVersion!=expectedAdapterVersion) throw new InvalidDataException("备份来自其他目标目录或适配版本。");
            // The imported payload gets a fresh id, so it cannot collide with or replace an
            // existing archive, and Read's id check then matches the new file name.
            string id=DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff")+"-"+Guid.NewGuid().ToString("N").Substring(0,8); payload.Id=id; Save(payload,ArchivePath(id)); return ToRecord(payload,ArchivePath(id));
        }
        /// <summary>
        /// This is the SHA-256 of the root path text, so backups are tied to the target directory
        /// string; the same files under another root path fail import.
        /// </summary>
        private string RootFingerprint { get { return Fingerprints.Sha256(Encoding.UTF8.GetBytes(_files.Root)); } }
        /// <summary>
        /// The id is validated before it is combined into a path, so it cannot carry separators or
        /// relative segments.
        /// </summary>
        private string ArchivePath(string id) { if(!Regex.IsMatch(id,"^[0-9]{17}-[a-f0-9]{8}$",RegexOptions.CultureInvariant)) throw new InvalidDataException("备份 ID 无效。"); string path=Path.Combine(_directory,id+".csb"); SafeFileStore.CheckAncestors(path); return path; }
        /// <summary>
        /// The stored id must equal the file name, so a renamed archive is refused.
        /// </summary>
        private BackupPayload Read(string id) { string path=ArchivePath(id); if(!File.Exists(path)||new FileInfo(path).Length>MaxArchiveBytes) throw new InvalidDataException("备份不存在或超出大小限制。"); BackupPayload payload=Decode(BoundedLocalFile.Read(path,(int)MaxArchiveBytes)); Validate(payload); if(payload.Id!=id) throw new InvalidDataException("备份身份不一致。"); return payload; }
        /// <summary>
        /// Crypto and JSON failures, and a null payload, all surface as InvalidDataException. The
        /// decrypted JSON buffer is zeroed, while the deserialized content arrays are separate
        /// objects.
        /// </summary>
        private BackupPayload Decode(byte[] ciphertext) { byte[] bytes=null; try{ bytes=_protector.Unprotect(ciphertext); return JsonSerializer.Deserialize<BackupPayload>(bytes,_json)??throw new InvalidDataException("备份内容无效。"); } catch(Exception ex) when(ex is CryptographicException||ex is JsonException){throw new InvalidDataException("备份无法解密或已损坏。");} finally{if(bytes!=null)CryptographicOperations.ZeroMemory(bytes);} }
        /// <summary>
        /// Four things must hold: the collections are non-null, Files has between 1 and the allowed
        /// count of distinct paths, all four collections have equal counts, and each path is
        /// allowed, resolvable, within MaxFileBytes and matched by its checksum. Equal counts plus
        /// a lookup of each Files path mean no dictionary holds an extra key.
        /// </summary>
        private void Validate(BackupPayload p) { if(p.Files==null||p.Contents==null||p.OriginalPresence==null||p.Checksums==null||p.Files.Any(d=>d==null||d.RelativePath==null)) throw new InvalidDataException("备份结构无效。"); if(p.Files.Count==0||p.Files.Count>_allowed.Count||p.Files.Select(x=>x.RelativePath).Distinct(StringComparer.Ordinal).Count()!=p.Files.Count) throw new InvalidDataException("备份文件清单无效。"); if(p.Contents.Count!=p.Files.Count||p.OriginalPresence.Count!=p.Files.Count||p.Checksums.Count!=p.Files.Count) throw new InvalidDataException("备份清单不完整。"); foreach(ManagedFileDescriptor descriptor in p.Files) { if(!_allowed.Contains(descriptor.RelativePath)) throw new InvalidDataException("备份包含不受支持的文件。"); _files.Resolve(descriptor.RelativePath); byte[] content; string checksum; if(!p.Contents.TryGetValue(descriptor.RelativePath,out content)||content==null||!p.Checksums.TryGetValue(descriptor.RelativePath,out checksum)||!p.OriginalPresence.ContainsKey(descriptor.RelativePath)||content.Length>SafeFileStore.MaxFileBytes||checksum!=Fingerprints.Sha256(content)) throw new InvalidDataException("备份完整性校验失败。"); } }
        /// <summary>
        /// The plaintext JSON is zeroed even if Protect throws, and an oversized result is refused
        /// before publishing.
        /// </summary>
        private void Save(BackupPayload payload,string path) { byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(payload,_json);byte[] protectedBytes; try{protectedBytes=_protector.Protect(bytes);}finally{CryptographicOperations.ZeroMemory(bytes);} if(protectedBytes.Length>MaxArchiveBytes) throw new InvalidDataException("备份大小超出限制；未发布备份。"); PrivateStorage.Publish(path,protectedBytes,false); }
        /// <summary>
        /// The record shares the payload's collections rather than copying them.
        /// </summary>
        private static BackupRecord ToRecord(BackupPayload p,string path) { return new BackupRecord(p.Id,p.CreatedAt,p.DesktopVersion,p.AdapterVersion,p.RootFingerprint,p.Files,p.OriginalPresence,p.Checksums,path); }
    }

    internal static class BoundedLocalFile
    {
        internal static byte[] Read(string path,int limit)
        {
            SafeFileStore.CheckAncestors(path);
            using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
                return Read(stream,limit);
        }

        internal static byte[] Read(Stream stream,int limit)
        {
            if(limit<0) throw new ArgumentOutOfRangeException("limit");
            // Seekable streams fail fast on their length; other streams are caught while reading.
            if(stream.CanSeek&&stream.Length>limit) throw new InvalidDataException("本地文件大小超出限制；原文件保留。");
            const int bufferLength=64*1024;
            byte[] buffer=new byte[bufferLength];
            using(var output=new MemoryStream())
            {
                try
                {
                    while(true)
                    {
                        // Each read asks for at most limit+1 minus the bytes held so far. With
                        // limit 100 and 100 bytes read, it asks for 1 byte, and any byte returned
                        // makes 101 and throws without draining the stream. The long cast keeps
                        // limit+1 from overflowing.
                        int bytes=stream.Read(buffer,0,(int)Math.Min(bufferLength,(long)limit+1-output.Length));
                        if(bytes==0) return output.ToArray();
                        if(output.Length+bytes>limit) throw new InvalidDataException("本地文件大小超出限制；原文件保留。");
                        output.Write(buffer,0,bytes);
                    }
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(buffer);
                    // This zeroes the stream's internal buffer; ToArray has already made the
                    // returned copy, so the result is unaffected.
                    CryptographicOperations.ZeroMemory(output.GetBuffer());
                }
            }
        }
    }

    internal static class BoundedResponse
    {
        internal static async Task<byte[]> ReadAsync(HttpContent content,int limit,CancellationToken token)
        {
            // A declared Content-Length over the limit fails before any read. Bodies without a
            // declared length rely on the loop's one-extra-byte check.
            long? length=content.Headers.ContentLength; if(length.HasValue&&length.Value>limit) throw new IOException("响应超过大小限制。");
            // Cancelling disposes the content, which unblocks a read that ignores the token.
            using(token.Register(content.Dispose)) using(Stream input=await content.ReadAsStreamAsync().ConfigureAwait(false))
            using(var output=new MemoryStream())
            {
                byte[] buffer=new byte[65536];
                while(true)
                {
                    token.ThrowIfCancellationRequested();
                    int bytes=await input.ReadAsync(buffer,0,Math.Min(buffer.Length,limit+1-(int)output.Length),token).ConfigureAwait(false);
                    if(bytes==0) break;
                    if(output.Length+bytes>limit) throw new IOException("响应超过大小限制。");
                    output.Write(buffer,0,bytes);
                }
                return output.ToArray();
            }
        }
    }

    internal static class ConfigEditor
    {
        /// <summary>
        /// Only these extra provider fields may come from a service profile.
        /// </summary>
        private static readonly HashSet<string> ServiceFields=new HashSet<string>(StringComparer.Ordinal){"wire_api","env_key","request_max_retries","stream_max_retries","requires_openai_auth"};
        private static readonly HashSet<string> ModelFields=new HashSet<string>(StringComparer.Ordinal){"model_reasoning_effort","model_reasoning_summary","model_verbosity"};
        public static byte[] Merge(byte[] current,ServiceProfile service,ModelProfile model)
        {
            // The strict decoder throws on invalid UTF-8 rather than substituting characters.
            string text=new UTF8Encoding(false,true).GetString(current); if(Toml.Parse(text).HasErrors) throw new InvalidDataException("config.toml 格式无效。");
            var updates=new List<(string[] Path,object Value)>();
            if(service!=null)
            {
                // A blank Provider falls back to the service Id as the section key.
                string provider=string.IsNullOrWhiteSpace(service.Provider)?service.Id:service.Provider;
                // Adds an update at model_providers.<provider>.<field>.
                Action<string,object> Set=(field,value)=>updates.Add((new[]{"model_providers",provider,field},value));
                updates.Add((new[]{"model_provider"},provider));
                // Runs before any values are set, so the provider section handling precedes all
                // assignments.
                text=SavedProfileConfig.EnsureProviderSection(text,provider,true);
                Set("name",service.Name);
                Set("base_url",service.BaseUrl);
                // wire_api defaults to "responses", but a wire_api entry in Fields is added later
                // and wins. For example, Fields wire_api="chat" leaves "chat".
                Set("wire_api","responses");if(!string.IsNullOrWhiteSpace(service.CredentialReference)) Set("env_key",service.CredentialReference);
                foreach(var pair in service.Fields) { if(!ServiceFields.Contains(pair.Key)) throw new InvalidDataException("服务包含不受支持的字段。"); Set(pair.Key,Scalar(pair.Key,pair.Value)); }
            }
            // Model parameters go to top-level keys as raw strings, without Scalar conversion.
            if(model!=null) { updates.Add((new[]{"model"},model.ModelId)); foreach(var pair in model.Parameters) { if(!ModelFields.Contains(pair.Key)) throw new InvalidDataException("模型包含不受支持的字段。"); updates.Add((new[]{pair.Key},pair.Value)); } }
            // Updates are grouped by their path joined with NUL; groups keep first-seen order and
            // each keeps its latest value.
            var normalized=updates
                .GroupBy(item=>string.Join("\0",item.Path),StringComparer.Ordinal)
                .Select(group=>group.Last())
                .ToArray();
            // The edited text is parsed again, so a bad substitution is never returned.
            text=SavedProfileConfig.SetValues(text,normalized); if(Toml.Parse(text).HasErrors) throw new InvalidDataException("生成的 config.toml 无效。");
            return Encoding.UTF8.GetBytes(text);
        }
        private static object Scalar(string key,string value)
        {
            // The retry counts must be integers from 0 to 100; "5" becomes 5, while "101" or "-1"
            // throws.
            if(key=="request_max_retries"||key=="stream_max_retries"){int number;if(!int.TryParse(value,out number)||number<0||number>100) throw new InvalidDataException("重试次数无效。");return number;}
            // bool.TryParse accepts "true" or "false" in any case; anything else throws.
            if(key=="requires_openai_auth"){bool flag;if(!bool.TryParse(value,out flag)) throw new InvalidDataException("认证选项无效。");return flag;}
            return value;
        }
    }
}
