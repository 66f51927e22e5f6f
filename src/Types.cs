/*
 * Plain data holders with lowercase property names. A channel names a client executable and a
 * remote or local manifest with an expected hash. A manifest carries a version, release number,
 * playable flag, base URL and files with expected hash and size. Recovery entries pair a path with
 * a backup and whether the file existed.
 */
using System.Collections.Generic;
namespace CalreRo
{
    public sealed class Channel
    {
        public string title { get; set; }
        public string clientExe { get; set; }
        public string manifestUrl { get; set; }
        public string manifestSha256 { get; set; }
        public string localManifest { get; set; }
        public bool allowDevelopmentHttp { get; set; }
    }
    public sealed class Manifest
    {
        public string version { get; set; }
        public long release { get; set; }
        public bool playable { get; set; }
        public string baseUrl { get; set; }
        public List<ManifestFile> files { get; set; }
    }
    public sealed class ManifestFile
    {
        public string path { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }
    public sealed class RecoveryEntry
    {
        public string path { get; set; }
        public string backup { get; set; }
        public bool existed { get; set; }
    }
}
