/*
 * Installs the signed release into a folder of its own under the install root, then switches the
 * current.json pointer to it. Each file is kept if already correct, copied from the current
 * installation if it matches there, or downloaded by its hash and verified, with progress reported
 * throughout. The pointer is written only after every file is in place, so an interrupted run
 * leaves the previous installation active.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeLio
{
    partial class Engine
    {
        public async Task Update(CancellationToken cancel)
        {
            Ready=null;Downloaded=0;Progress("Consultando publicação assinada...",0);
            var manifestUrl=Address(config.manifestUrl);byte[] bytes=await Fetch(manifestUrl,8*1024*1024,cancel);Release release=Verify(bytes);string hash=BytesHash(bytes);
            // Rejects an older build, or the same build number with a different manifest hash; the
            // same build with the same hash passes, so running again repairs an installation.
            Pointer current=Current();if(current!=null && (release.build<current.build || (release.build==current.build && current.manifestHash!=hash)))throw new IOException("Esta publicação reutiliza uma versão ou tenta voltar para uma versão antiga.");
            if(release.status=="maintenance")throw new IOException("Servidor em manutenção. Tente novamente em breve.");
            // The folder name, e.g. releases/12-0123456789abcdef, has the shape Current() accepts
            // when it reads the pointer back.
            string relative="releases/"+release.build+"-"+hash.Substring(0,16),folder=SafePath(Root,relative);Directory.CreateDirectory(folder);
            // At least 1, so the percentage never divides by zero when every file is empty.
            long completedBytes=0;long totalBytes=Math.Max(1,release.files.Sum(delegate(Entry file){return file.size;}));
            foreach(var file in release.files)
            {
                cancel.ThrowIfCancellationRequested();string target=SafePath(folder,file.path);Directory.CreateDirectory(Path.GetDirectoryName(target));Progress("Conferindo arquivos do jogo...",(int)Math.Min(99,100.0*completedBytes/totalBytes));
                if(Matches(target,file)){completedBytes+=file.size;continue;}
                string alternate=current==null?null:SafePath(SafePath(Root,current.directory),file.path);
                if(alternate!=null && Matches(alternate,file)){File.Copy(alternate,target,true);completedBytes+=file.size;continue;}
                // The blob URL resolves relative to the manifest URL, replacing its last path
                // segment.
                Progress("Baixando arquivos do jogo...",(int)(100.0*completedBytes/totalBytes));var blobUri=new Uri(manifestUrl,"blobs/"+file.sha256);
                Exception last=null;
                for(int attempt=0;attempt<3;attempt++)
                {
                    if(attempt>0)await Task.Delay(500*attempt,cancel);
                    try
                    {
                        var watch=Stopwatch.StartNew();long lastNotice=-250;long baseBytes=completedBytes;
                        var bytesReceived=new Action<long,long>(delegate(long count,long limit)
                        {
                            // lastNotice starts at -250 so the first callback always reports;
                            // later ones within 150 ms are dropped unless the download has just
                            // completed.
                            if(watch.ElapsedMilliseconds-lastNotice<150 && count!=limit)return;lastNotice=watch.ElapsedMilliseconds;
                            Progress("Baixando arquivos do jogo...",(int)Math.Min(99,100.0*(baseBytes+count)/totalBytes));TransferProgress(count,limit,count/Math.Max(0.1,watch.Elapsed.TotalSeconds));
                        });
                        // Verify caps each size at 1 GiB, so the checked conversion to int cannot
                        // overflow for a verified release.
                        byte[] contentBytes=await FetchBlob(blobUri,checked((int)file.size),cancel,bytesReceived);
                        // Downloaded counts only fetched bytes, not files that were kept or
                        // copied.
                        if(contentBytes.LongLength!=file.size || BytesHash(contentBytes)!=file.sha256)throw new IOException("Falha de integridade: "+file.path);File.WriteAllBytes(target+".download",contentBytes);File.Copy(target+".download",target,true);File.Delete(target+".download");Downloaded+=contentBytes.Length;last=null;break;
                    }
                    catch(Exception error){cancel.ThrowIfCancellationRequested();last=error;}
                }
                if(last!=null)throw last;
                completedBytes+=file.size;
            }
            cancel.ThrowIfCancellationRequested();
            File.WriteAllBytes(Path.Combine(folder,".release.json"),bytes);string currentPath=Path.Combine(Root,"current.json");Atomic(currentPath,json.Serialize(new Pointer{build=release.build,directory=relative,manifestHash=hash}));Ready=release;ReadyDirectory=folder;Progress("Cliente atualizado. Pronto para jogar.",100);
        }
    }
}
