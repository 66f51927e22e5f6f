/*
 * Brings a game client folder in line with a signed update manifest and records what was
 * installed. Execute first replays any interrupted update from its intent journal, then
 * LoadManifest fetches and verifies the manifest, and every listed file is hashed to find the ones
 * that differ. Changed files are downloaded into a staging folder and hash-checked. A recovery
 * journal is written next, then each file is swapped in and all files are re-hashed. A signed
 * receipt records the release, so a later manifest with a lower release is refused. Every file
 * path goes through CheckedPath, and every URL through CheckedUri.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CalreRo {
    sealed class UpdateEngine {
        /// <summary>
        /// Full path of the client folder, with no trailing separator added; CheckedPath and the
        /// recovery checks compare prefixes against it.
        /// </summary>
        readonly string root;
        readonly Channel channel;
        /// <summary>
        /// Progress callback taking a status message and an overall percentage from 0 to 100.
        /// </summary>
        readonly Action<string,int> report;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Raw bytes and signature text of the last verified manifest, set by LoadManifest;
        /// RememberRelease stores them in the receipt, so it needs LoadManifest to have run first.
        /// </summary>
        byte[] loadedManifest;
        string loadedSignature;
        /// <summary>
        /// Copied from the manifest in Execute; it stays false until a manifest has loaded.
        /// </summary>
        internal bool Playable { get; private set; }
        /// <summary>
        /// Walks from root up through each parent until GetDirectoryName returns null at the drive
        /// root, and throws if any existing folder on that chain is a reparse point such as a
        /// junction or symbolic link.
        /// </summary>
        internal UpdateEngine(string root, Channel channel, Action<string,int> report){ this.root = Path.GetFullPath(root); for (string p = this.root; p != null; p = Path.GetDirectoryName(p)) if (Directory.Exists(p) && (File.GetAttributes(p) & FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Pasta com redirecionamento não permitida."); this.channel=channel; this.report=report; json.MaxJsonLength = 8388608; }
        /// <summary>
        /// The channel file is checked against its .sig before it is parsed. clientExe must be a
        /// bare file name ending in .exe, so "game.exe" passes while "bin/game.exe" or "game.bat"
        /// throw.
        /// </summary>
        internal static Channel ReadChannel(string root){ string p=Path.Combine(root,"updates","channel.json"); BetaTrust.Verify(File.ReadAllBytes(p), File.ReadAllText(p + ".sig")); var serializer=new JavaScriptSerializer(); Channel c=serializer.Deserialize<Channel>(File.ReadAllText(p,Encoding.UTF8)); if(c==null || string.IsNullOrEmpty(c.clientExe) || c.clientExe!=Path.GetFileName(c.clientExe) || !c.clientExe.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Canal de atualização inválido."); return c; }

        /// <summary>
        /// Checks the syntax of the path first, segment by segment, and only then the allowlist.
        /// For example "data/x.lua" and "cam.dll" pass, "lib/cam.dll" fails because a .dll is only
        /// allowed at the top level, and "con.txt" fails because its part before the first dot is
        /// CON.
        /// </summary>
        bool IsAllowedLocalPath(string relative){
            // Local manifests must be generic relative files. No URI metadata, absolute path,
            // empty segment, parent traversal or Windows/NTFS path tricks are authorised.
            if(string.IsNullOrEmpty(relative) || relative.IndexOf('\\')>=0 || relative.StartsWith("/") || relative.IndexOf(':')>=0 || relative.IndexOf('\0')>=0 || relative.IndexOf('?')>=0 || relative.IndexOf('*')>=0 || relative.IndexOf('<')>=0 || relative.IndexOf('>')>=0 || relative.IndexOf('|')>=0 || relative.IndexOf('%')>=0) return false;
            // Every segment is checked, so "a//b" gives an empty segment and fails, just like
            // "..".
            string[] parts=relative.Split('/');
            foreach(string segment in parts){ if(segment.Length==0 || segment=="." || segment=="..") return false; if(segment.EndsWith(".") || segment.EndsWith(" ")) return false; string upper=segment.Split('.')[0].ToUpperInvariant(); if(System.Text.RegularExpressions.Regex.IsMatch(upper,"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$")) return false; foreach(char ch in segment) if(ch<0x20 || ch==0x7f) return false; }
            string l=relative.ToLowerInvariant();
            // The local updater enforces the allowlist of generic game/runtime files
            // rather than accepting caller metadata.
            if(l=="init.lua" || l==channel.clientExe.ToLowerInvariant()) return true;
            // Anything beneath these four top-level folders is accepted whatever its extension.
            if(l.StartsWith("data/") || l.StartsWith("modules/") || l.StartsWith("mods/") || l.StartsWith("images/")) return true;
            return parts.Length==1 && (l.EndsWith(".dll") || l.EndsWith(".otpkg") || l.EndsWith(".pem"));
        }

        /// <summary>
        /// Returns the absolute target for a manifest path, or throws. The allowlist check comes
        /// first, then the resolved path must sit strictly inside root.
        /// </summary>
        string CheckedPath(string relative){
            if(!IsAllowedLocalPath(relative)) throw new InvalidDataException("Caminho fora do pacote: "+relative);
            string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
            // Appending the separator before comparing stops a sibling folder whose name starts
            // with the root's name from matching.
            if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Destino fora do cliente: "+relative);
            string dir=Path.GetDirectoryName(full);
            // Climbs from the file's folder back to root and rejects any existing folder on the
            // way that is a reparse point; reaching a null parent means the path never met root.
            while(!string.Equals(dir,root,StringComparison.OrdinalIgnoreCase)){ if(Directory.Exists(dir) && (File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Atalho de diretório proibido: "+dir); dir=Path.GetDirectoryName(dir); if(dir==null) throw new InvalidDataException("Destino inválido."); }
            if(File.Exists(full) && (File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Atalho de arquivo proibido: "+relative);
            return full;
        }

        /// <summary>
        /// True only for an http URL to this machine (loopback) on a channel that sets
        /// allowDevelopmentHttp, so CheckedUri accepts https and, for development, local http.
        /// </summary>
        bool LocalHttp(Uri uri){ return channel.allowDevelopmentHttp && uri.Scheme=="http" && uri.IsLoopback; }
        /// <summary>
        /// Only absolute https URLs are accepted, or loopback http when LocalHttp allows it. URLs
        /// carrying user info or a fragment are rejected.
        /// </summary>
        Uri CheckedUri(string raw){ Uri uri; if(!Uri.TryCreate(raw,UriKind.Absolute,out uri) || (uri.Scheme!="https" && !LocalHttp(uri)) || uri.UserInfo.Length!=0 || uri.Fragment.Length!=0) throw new InvalidDataException("URL de atualização inválida."); return uri; }
        /// <summary>
        /// Redirects are not followed. Any status other than 200 that reaches this check closes the
        /// response and throws IOException, so every caller reads only a 200 body.
        /// </summary>
        HttpWebResponse GetResponse(Uri uri){ HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri); request.Proxy=WebRequest.DefaultWebProxy; request.AllowAutoRedirect=false; request.Timeout=20000; request.ReadWriteTimeout=20000; request.UserAgent="CalreRo/2"; HttpWebResponse response=(HttpWebResponse)request.GetResponse(); if(response.StatusCode!=HttpStatusCode.OK){ response.Close(); throw new IOException("Servidor respondeu "+(int)response.StatusCode); } return response; }
        /// <summary>
        /// The size limit is checked before each chunk is appended, so an oversized body throws
        /// without buffering past maximum.
        /// </summary>
        byte[] ReadRemote(Uri uri,int maximum){ using(HttpWebResponse response=GetResponse(uri)) using(Stream body=response.GetResponseStream()) using(MemoryStream all=new MemoryStream()){ byte[] buffer=new byte[65536]; int read; while((read=body.Read(buffer,0,buffer.Length))>0){ if(all.Length+read>maximum) throw new InvalidDataException("Manifesto excede o limite."); all.Write(buffer,0,read); } return all.ToArray(); } }
        /// <summary>
        /// Returns a manifest whose signature, optional pinned hash, release floor, entries and
        /// file origin have all been checked. It also sets loadedManifest and loadedSignature for
        /// RememberRelease.
        /// </summary>
        Manifest LoadManifest(){
            byte[] content;
            // In remote mode the signature is fetched from the manifest URL with ".sig" appended,
            // up to 8192 bytes, and verified over the exact bytes downloaded.
            if(!string.IsNullOrEmpty(channel.manifestUrl)){ Uri manifestUri=CheckedUri(channel.manifestUrl); report("Consultando atualização",2); content=ReadRemote(manifestUri,8388608); loadedSignature=Encoding.UTF8.GetString(ReadRemote(new Uri(manifestUri.AbsoluteUri+".sig"),8192)); BetaTrust.Verify(content,loadedSignature); }
            else{ string localManifest=string.IsNullOrEmpty(channel.localManifest)?"updates/manifest.json":channel.localManifest; if(localManifest!="updates/manifest.json") throw new InvalidDataException("Manifesto local fora do canal."); content=File.ReadAllBytes(Path.Combine(root,"updates","manifest.json")); loadedSignature=File.ReadAllText(Path.Combine(root,"updates","manifest.json.sig")); BetaTrust.Verify(content,loadedSignature); }
            // The pinned hash is optional. When it is set, it must be 64 hex characters and match
            // the SHA-256 of the manifest bytes, ignoring case.
            if(!string.IsNullOrEmpty(channel.manifestSha256)){
                if(channel.manifestSha256.Length!=64 || !IsHex(channel.manifestSha256)) throw new InvalidDataException("SHA-256 do manifesto inválido no canal.");
                using(SHA256 digest=SHA256.Create()){ string actual=BitConverter.ToString(digest.ComputeHash(content)).Replace("-","").ToLowerInvariant(); if(!string.Equals(actual,channel.manifestSha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Manifesto não corresponde ao SHA-256 fixado no canal."); }
            }
            // The bytes are kept only after signature and pin have passed, so the receipt never
            // holds an unverified manifest.
            loadedManifest=content;
            // A leading UTF-8 byte-order mark is stripped, because it would otherwise reach the
            // JSON parser.
            string jsonText=Encoding.UTF8.GetString(content).TrimStart('\uFEFF');
            Manifest manifest=json.Deserialize<Manifest>(jsonText);
            // A manifest needs between 1 and 20000 entries.
            if(manifest==null || manifest.files==null || manifest.files.Count==0 || manifest.files.Count>20000) throw new InvalidDataException("Manifesto de atualização inválido.");
            // The release floor starts at a fixed value. A verified receipt can raise it, so an
            // update never moves back below the last recorded release.
            long minimumRelease=13;
            string receiptPath=Path.Combine(root,"updates","installed-receipt.json");
            if(File.Exists(receiptPath)){
                var receipt=json.Deserialize<Dictionary<string,string>>(File.ReadAllText(receiptPath));
                // The receipt holds the earlier manifest as base64 together with its signature;
                // that signature is checked again here before the earlier release is trusted.
                byte[] signedReceipt=Convert.FromBase64String(receipt["manifest"]);
                BetaTrust.Verify(signedReceipt,receipt["signature"]);
                minimumRelease=Math.Max(minimumRelease,json.Deserialize<Manifest>(Encoding.UTF8.GetString(signedReceipt)).release);
            }
            if(manifest.release<minimumRelease) throw new InvalidDataException("Atualização antiga recusada.");
            var entries=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool hasClient=false;
            // Each entry must be non-null and unique by path, ignoring case. Its size must be
            // between 0 and 1073741824 and its hash must be 64 hex characters. CheckedPath throws
            // for any path outside the allowlist.
            foreach(ManifestFile file in manifest.files){ if(file==null || !entries.Add(file.path??"") || file.size<0 || file.size>1073741824L || file.sha256==null || file.sha256.Length!=64 || !IsHex(file.sha256)) throw new InvalidDataException("Entrada inválida ou repetida no manifesto."); CheckedPath(file.path); if(string.Equals(file.path,channel.clientExe,StringComparison.OrdinalIgnoreCase)) hasClient=true; }
            // The channel's executable must be one of the listed files, so ClientPath always
            // points at a file this update verifies.
            if(!hasClient) throw new InvalidDataException("Executável não consta no manifesto.");
            if(!string.IsNullOrEmpty(channel.manifestUrl)){
                Uri files=CheckedUri(manifest.baseUrl), manifestUri=CheckedUri(channel.manifestUrl);
                // The file base must share scheme, host and port with the manifest URL and end in
                // "/". The slash matters because relative resolution in Execute then appends to
                // the folder instead of replacing its last segment.
                if(files.Scheme!=manifestUri.Scheme || files.Host!=manifestUri.Host || files.Port!=manifestUri.Port || !files.AbsolutePath.EndsWith("/")) throw new InvalidDataException("Origem de arquivos incompatível com o manifesto.");
            }
            return manifest;
        }

        static bool IsHex(string value){ foreach(char ch in value) if(!Uri.IsHexDigit(ch)) return false; return true; }
        /// <summary>
        /// Returns the lowercase hex SHA-256, or null when the file is missing or its length
        /// differs from expectedSize; null never equals a manifest hash, so the file counts as
        /// changed. Math.Max(1, ...) avoids dividing by zero for empty files. With start 14 and
        /// span 4, half the bytes read reports 16.
        /// </summary>
        string FileHash(string path,long expectedSize,string label,int percentStart,int percentSpan){ if(!File.Exists(path) || new FileInfo(path).Length!=expectedSize) return null; using(SHA256 sha=SHA256.Create())using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){ byte[] buffer=new byte[65536]; int read; long done=0; while((read=stream.Read(buffer,0,buffer.Length))>0){ sha.TransformBlock(buffer,0,read,buffer,0); done+=read; report(label+" · arquivo "+(100*done/Math.Max(1,expectedSize))+"%",percentStart+(int)(percentSpan*done/Math.Max(1,expectedSize))); } sha.TransformFinalBlock(new byte[0],0,0); return BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant(); } }
        /// <summary>
        /// CreateNew fails if the part file already exists. The body aborts as soon as it passes
        /// expectedSize. A short body is rejected after the data has been flushed to disk.
        /// </summary>
        void Download(Uri uri,string path,long expectedSize,string label,int percentStart,int percentSpan){ using(HttpWebResponse response=GetResponse(uri)) using(Stream body=response.GetResponseStream()) using(FileStream target=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ byte[] buffer=new byte[65536]; int read; long done=0; while((read=body.Read(buffer,0,buffer.Length))>0){ done+=read; if(done>expectedSize) throw new InvalidDataException("Download maior que o manifesto: "+label); target.Write(buffer,0,read); report(label+" · arquivo "+(100*done/Math.Max(1,expectedSize))+"%",percentStart+(int)(percentSpan*done/Math.Max(1,expectedSize))); } target.Flush(true); if(done!=expectedSize) throw new InvalidDataException("Download incompleto: "+label); } }

        /// <summary>
        /// Intent journal listing the backups needed to undo a partly applied update; while it
        /// exists, the next Execute rolls back first.
        /// </summary>
        string IntentPath { get { return Path.Combine(root,"updates","pending-update.json"); } }
        void RecoverInterrupted(){
            if(!File.Exists(IntentPath)) return;
            List<RecoveryEntry> entries=json.Deserialize<List<RecoveryEntry>>(File.ReadAllText(IntentPath));
            foreach(RecoveryEntry entry in entries){
                // The receipt is special-cased because CheckedPath would reject
                // "updates/installed-receipt.json", which lies outside the allowlist.
                string target=entry.path=="updates/installed-receipt.json"?Path.Combine(root,"updates","installed-receipt.json"):CheckedPath(entry.path);
                string backup=Path.GetFullPath(Path.Combine(root,"updates","recovery",entry.backup));
                // The backup name must be a bare file name that resolves inside updates/recovery.
                if(entry.backup!=Path.GetFileName(entry.backup) || !backup.StartsWith(Path.Combine(root,"updates","recovery")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Recuperação inválida.");
                // A file that existed before is restored from its copy. A file that did not exist
                // was created by the update, so it is deleted.
                if(entry.existed){ if(!File.Exists(backup)) throw new IOException("Cópia de recuperação ausente."); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(backup,target,true); }
                else if(File.Exists(target)) File.Delete(target);
            }
            // The journal is removed only after every entry has been replayed; an exception leaves
            // it in place for the next run.
            File.Delete(IntentPath);
        }
        /// <summary>
        /// Copies each current target and the receipt to GUID-named backups, then writes the
        /// journal with CreateNew and a flush to disk. It must finish before any target is
        /// replaced.
        /// </summary>
        void PrepareRecovery(List<ManifestFile> changed){
            string recovery=Path.Combine(root,"updates","recovery"); Directory.CreateDirectory(recovery); var entries=new List<RecoveryEntry>();
            foreach(ManifestFile file in changed){ string target=CheckedPath(file.path); string backup=Guid.NewGuid().ToString("N")+".bak"; bool existed=File.Exists(target); if(existed) File.Copy(target,Path.Combine(recovery,backup)); entries.Add(new RecoveryEntry{path=file.path,backup=backup,existed=existed}); }
            string receipt=Path.Combine(root,"updates","installed-receipt.json"), receiptBackup=Guid.NewGuid().ToString("N")+".bak"; bool hadReceipt=File.Exists(receipt); if(hadReceipt) File.Copy(receipt,Path.Combine(recovery,receiptBackup)); entries.Add(new RecoveryEntry{path="updates/installed-receipt.json",backup=receiptBackup,existed=hadReceipt});
            byte[] encoded=Encoding.UTF8.GetBytes(json.Serialize(entries)); using(FileStream f=new FileStream(IntentPath,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ f.Write(encoded,0,encoded.Length); f.Flush(true); }
        }

        /// <summary>
        /// Writes to a .tmp file, flushes it, then swaps it in with File.Replace or File.Move, so
        /// the receipt is replaced in one step rather than rewritten in place.
        /// </summary>
        void RememberRelease(){
            string receipt=Path.Combine(root,"updates","installed-receipt.json");
            byte[] encoded=Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string,string>{ {"manifest",Convert.ToBase64String(loadedManifest)}, {"signature",loadedSignature} }));
            using(FileStream file=new FileStream(receipt+".tmp",FileMode.Create,FileAccess.Write,FileShare.None)){ file.Write(encoded,0,encoded.Length); file.Flush(true); }
            if(File.Exists(receipt)) File.Replace(receipt+".tmp",receipt,null); else File.Move(receipt+".tmp",receipt);
        }

        /// <summary>
        /// Returns the manifest version, or "" when it has none. Progress bands are checking 4–40,
        /// downloading 40–85, applying 85–90, final check 90–99, then 100.
        /// </summary>
        internal string Execute(){
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Every managed update folder that exists is checked for reparse points before
            // anything is read or written in it.
            foreach(string managed in new string[]{"updates","updates/recovery",".updates",".updates/staging",".updates/backups"}){ string path=Path.Combine(root,managed.Replace('/',Path.DirectorySeparatorChar)); if(Directory.Exists(path) && (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Pasta de atualização redirecionada."); }
            RecoverInterrupted();
            Manifest manifest=LoadManifest();
            Playable=manifest.playable;
            List<ManifestFile> changed=new List<ManifestFile>();
            // With 10 files and index 3, start is 4+36*3/10 = 14 and end is 4+36*4/10 = 18, using
            // long math to avoid overflow.
            int index=0; foreach(ManifestFile file in manifest.files){ string local=CheckedPath(file.path), label="Conferindo "+(index+1)+"/"+manifest.files.Count+" · "+file.path; int start=4+(int)(36L*index/manifest.files.Count), end=4+(int)(36L*(index+1)/manifest.files.Count); report(label,start); string actual=FileHash(local,file.size,label,start,end-start); report(label,end); if(!string.Equals(actual,file.sha256,StringComparison.OrdinalIgnoreCase)) changed.Add(file); index++; }
            // Even with nothing to change the receipt is rewritten, which raises the release floor
            // to this manifest.
            if(changed.Count==0){ RememberRelease(); report("Arquivos conferidos",100); return manifest.version??""; }
            // A local manifest has no download source, so mismatched files can only be reported.
            if(string.IsNullOrEmpty(channel.manifestUrl)) throw new IOException("Arquivos locais divergem e não há canal de download configurado.");
            // Fresh GUID folders keep the part files and backups of this run apart from any other
            // run.
            string staging=Path.Combine(root,".updates","staging",Guid.NewGuid().ToString("N")), baseBackup=Path.Combine(root,".updates","backups",Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging); Directory.CreateDirectory(baseBackup);
            Dictionary<string,string> staged=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            List<string> committed=new List<string>();
            try{
                for(int i=0;i<changed.Count;i++){
                    // Part files are named by their index in the changed list, for example i=7
                    // gives "00007.part", and never by their path.
                    ManifestFile file=changed[i]; string part=Path.Combine(staging,i.ToString("D5")+".part");
                    string[] escaped=file.path.Split('/'); for(int p=0;p<escaped.Length;p++) escaped[p]=Uri.EscapeDataString(escaped[p]);
                    Uri uri=new Uri(CheckedUri(manifest.baseUrl),string.Join("/",escaped)), manifestUri=CheckedUri(channel.manifestUrl);
                    if(uri.Host!=manifestUri.Host || uri.Scheme!=manifestUri.Scheme || uri.Port!=manifestUri.Port) throw new InvalidDataException("Download saiu da origem autorizada.");
                    int start=40+(int)(45L*i/changed.Count), end=40+(int)(45L*(i+1)/changed.Count); string label="Baixando "+(i+1)+"/"+changed.Count+" · "+file.path;
                    report(label,start); Download(uri,part,file.size,label,start,end-start);
                    // A span of 0 keeps progress at this file's end percentage while it is
                    // validated.
                    if(!string.Equals(FileHash(part,file.size,"Validando "+(i+1)+"/"+changed.Count+" · "+file.path,end,0),file.sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SHA-256 incorreto: "+file.path);
                    staged.Add(file.path,part);
                }
                // The journal is written only after every download has passed its hash check, and
                // before the first target changes.
                PrepareRecovery(changed);
                // File.Replace keeps the old file as the index-named .bak in baseBackup; a new
                // file is simply moved in. committed records the order for rollback.
                for(int i=0;i<changed.Count;i++){ ManifestFile file=changed[i]; string target=CheckedPath(file.path); Directory.CreateDirectory(Path.GetDirectoryName(target)); string backup=Path.Combine(baseBackup,i.ToString("D5")+".bak"); if(File.Exists(target)) File.Replace(staged[file.path],target,backup); else File.Move(staged[file.path],target); committed.Add(file.path); report("Aplicando "+(i+1)+"/"+changed.Count+" · "+file.path,85+(int)(5L*(i+1)/changed.Count)); }
                // Every manifest file is re-hashed, not only the changed ones, so anything altered
                // during the swap fails the update.
                for(int i=0;i<manifest.files.Count;i++){ ManifestFile file=manifest.files[i]; string label="Conferência final "+(i+1)+"/"+manifest.files.Count+" · "+file.path; int start=90+(int)(9L*i/manifest.files.Count), end=90+(int)(9L*(i+1)/manifest.files.Count); report(label,start); string actual=FileHash(CheckedPath(file.path),file.size,label,start,end-start); if(!string.Equals(actual,file.sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Conferência final falhou: "+file.path); report(label,end); }
                // The receipt is written before the journal is deleted.
                RememberRelease(); if(File.Exists(IntentPath)) File.Delete(IntentPath); report("Atualização concluída",100); return manifest.version??"";
            }catch{
                // Restore every file replaced so far.
                for(int i=committed.Count-1;i>=0;i--){ string target=CheckedPath(committed[i]); int cindex=changed.FindIndex(f=>string.Equals(f.path,committed[i],StringComparison.OrdinalIgnoreCase)); string backup=Path.Combine(baseBackup,cindex.ToString("D5")+".bak"); if(File.Exists(backup)){ string temporary=Path.Combine(staging,cindex.ToString("D5")+".restore"); File.Copy(backup,temporary,true); File.Replace(temporary,target,null); } else if(File.Exists(target)) File.Delete(target); }
                // After the in-place restore, replaying the journal copies the pre-update files
                // and the earlier receipt back and removes the journal.
                if(File.Exists(IntentPath)) RecoverInterrupted();
                // The original exception is rethrown unchanged, and the finally block still
                // deletes the staging folder.
                throw;
            }finally{ if(Directory.Exists(staging)) Directory.Delete(staging,true); }
        }
        /// <summary>
        /// Runs the channel's executable name through CheckedPath, so the returned path has passed
        /// the same containment and reparse checks as updated files.
        /// </summary>
        internal string ClientPath(){ return CheckedPath(channel.clientExe); }
    }
}
