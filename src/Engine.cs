/*
 * Holds the launcher's shared state and its validation helpers. Verify checks the RSA signature on
 * a manifest envelope, then the release's schema, flags, dates and file list. SafePath confines
 * each manifest path to a directory, Current reads the current.json pointer that Atomic writes,
 * and Matches and Hash decide whether a file on disk is already correct. Ready and ReadyDirectory
 * carry the result of Update over to Play.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ObmeLio
{
    public partial class Engine
    {
        public const int LauncherBuild=4;
        public readonly string Root;
        readonly Settings config;
        readonly string key;
        readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=8*1024*1024};
        public Action<string,int> Progress=(stage,percent)=>{};
        public Action<long,long,double> TransferProgress=(count,limit,rate)=>{};
        public Release Ready;
        public string ReadyDirectory;
        /// <summary>
        /// Bytes actually downloaded during the last Update, reset at its start.
        /// </summary>
        public long Downloaded;

        public Engine(Settings settings,string publicKey)
        {
            config=settings; key=publicKey;
            // Environment variables such as %LOCALAPPDATA% in the configured root are expanded
            // before the path is made absolute.
            Root=Path.GetFullPath(Environment.ExpandEnvironmentVariables(settings.installRoot));
            Directory.CreateDirectory(Root);
        }

        public static string Hash(string path)
        {
            using(var sha=SHA256.Create()) using(var stream=File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
        }
        static string BytesHash(byte[] bytes){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}

        public static string SafePath(string root,string relative)
        {
            // Manifest paths use forward slashes only; backslashes, colons and a leading slash are
            // refused, so no drive, stream or rooted path can be expressed.
            if(string.IsNullOrEmpty(relative) || relative.Length>190 || relative.Contains("\\") || relative.Contains(":") || relative.StartsWith("/"))throw new IOException("Caminho de atualização inválido.");
            // Each segment must be non-empty, not . or .., not end in a dot or space, and hold no
            // control or reserved characters; Windows strips trailing dots and spaces, so "a."
            // would alias "a".
            if(relative.Split('/').Any(delegate(string s){return s==""||s=="."||s==".."||s.EndsWith(".")||s.EndsWith(" ")||s.Any(delegate(char c){return c<32||"<>\"|?*".Contains(c);});}))throw new IOException("Caminho de atualização inválido.");
            // Device names are refused with or without an extension, e.g. NUL and nul.txt.
            foreach(string part in relative.Split('/'))if(Regex.IsMatch(part,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)",RegexOptions.IgnoreCase))throw new IOException("Nome reservado no pacote.");
            string target=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
            // The trailing separator keeps a sibling such as C:\Game2 from passing as inside
            // C:\Game.
            if(!target.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Destino fora da instalação.");
            // Closes the TOCTOU window between reading the manifest and writing: an
            // existing component on the target path must be a real directory, or a
            // planted reparse link would redirect a write outside the installation.
            for(string current=Path.GetDirectoryName(target);current!=null && current.Length>=Path.GetFullPath(root).Length;current=Path.GetDirectoryName(current))
            {
                if(Directory.Exists(current) && (File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("Links não são permitidos na instalação.");
            }
            if(File.Exists(target) && (File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)throw new IOException("Arquivo vinculado não permitido.");
            return target;
        }

        /// <summary>
        /// Rejects URLs carrying user info; plain HTTP is accepted only for loopback hosts in
        /// development mode.
        /// </summary>
        Uri Address(string value){var uri=new Uri(value);if(uri.UserInfo.Length!=0 || (uri.Scheme!="https" && !(config.development && uri.Scheme=="http" && uri.IsLoopback)))throw new IOException("Atualizações exigem HTTPS; HTTP é permitido apenas no teste local.");return uri;}

        public Release Verify(byte[] bytes)
        {
            if(bytes.Length>8*1024*1024)throw new IOException("Publicação muito grande.");
            var envelope=json.Deserialize<Envelope>(Encoding.UTF8.GetString(bytes));
            // The signature covers the decoded payload bytes, which are parsed as a release only
            // after the signature verifies.
            byte[] payload=Convert.FromBase64String(envelope.payload); byte[] signature=Convert.FromBase64String(envelope.signature);
            using(var rsa=new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(key); if(!rsa.VerifyData(payload,"SHA256",signature))throw new CryptographicException("A assinatura da atualização não é válida."); }
            Release release=json.Deserialize<Release>(Encoding.UTF8.GetString(payload));
            // The release must target this launcher's channel, need no newer launcher than
            // LauncherBuild, and list between 1 and 20000 files.
            if(release.schema!=1 || release.build<1 || release.minimumLauncher>LauncherBuild || release.channel!=config.channel || release.files==null || release.files.Count==0 || release.files.Count>20000)throw new IOException("Publicação incompatível com este launcher.");
            if(release.requiresLauncher && (!release.requiresSession || release.minimumLauncher<3 || !Regex.IsMatch(release.launcherSha256??"",@"^[0-9a-f]{64}$")))throw new IOException("Autorização do launcher ausente na publicação.");
            // Installation authorization builds on launcher authorization, which in turn requires
            // a session, so requiresInstallation implies all three.
            if(release.requiresInstallation && (!config.deviceAuthorization || !release.requiresLauncher || release.minimumLauncher<4 || !Regex.IsMatch(release.sourceCommit??"",@"^[0-9a-f]{40}$")))throw new IOException("Publicação sem autorização de instalação compatível.");
            DateTime expires, published;
            // A publication time up to 10 minutes ahead is tolerated for clock skew, while an
            // expiry at or before now is refused.
            if(!DateTime.TryParse(release.expiresUtc,null,DateTimeStyles.AdjustToUniversal,out expires) || expires.ToUniversalTime()<=DateTime.UtcNow || !DateTime.TryParse(release.publishedUtc,null,DateTimeStyles.AdjustToUniversal,out published) || published.ToUniversalTime()>DateTime.UtcNow.AddMinutes(10))throw new IOException("Publicação expirada ou relógio do computador incorreto.");
            var seen=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
            // Paths must be unique ignoring case; sizes run from 0 to 1 GiB each and 8 GiB in
            // total, with the running sum checked after every file.
            foreach(var file in release.files){SafePath(Root,file.path);if(!seen.Add(file.path) || !Regex.IsMatch(file.sha256??"",@"^[0-9a-f]{64}$") || file.size<0 || file.size>1024L*1024*1024 || (total+=file.size)>8L*1024*1024*1024)throw new IOException("Lista de arquivos inválida.");}
            // The executable must be one of the listed paths, so Play's integrity loop covers it.
            if(!seen.Contains(release.executable) || !release.executable.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new IOException("Executável ausente na publicação.");
            return release;
        }

        // An abandoned Task leaves its exception unobserved; mark it observed
        // once it faults so a timed-out read is not reported later.
        static void ObserveFault(Task pending)
        {
            pending.ContinueWith(delegate(Task task){GC.KeepAlive(task.Exception);},TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.ExecuteSynchronously);
        }

        public Pointer Current()
        {
            string path=Path.Combine(Root,"current.json"); if(!File.Exists(path))return null;
            Pointer pointer=json.Deserialize<Pointer>(File.ReadAllText(path));
            if(pointer.build<1 || !Regex.IsMatch(pointer.directory??"",@"^releases/[0-9]+-[0-9a-f]{16}$"))throw new IOException("Registro da instalação inválido.");
            SafePath(Root,pointer.directory); return pointer;
        }
        /// <summary>
        /// The temp file is flushed to disk before the swap; File.Replace keeps the old pointer as
        /// .previous, and on a first install the temp file is simply moved into place.
        /// </summary>
        static void Atomic(string target,string contents){string temp=target+".tmp";using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){byte[] bytes=new UTF8Encoding(false).GetBytes(contents);stream.Write(bytes,0,bytes.Length);stream.Flush(true);}if(File.Exists(target))File.Replace(temp,target,target+".previous",true);else File.Move(temp,target);}
        bool Matches(string file,Entry entry)
        {
            // The size comparison short-circuits before hashing, so a file of the wrong length is
            // rejected without being read.
            return File.Exists(file) && new FileInfo(file).Length==entry.size && Hash(file)==entry.sha256;
        }
    }
}
