/*
 * Downloads HTTP resources into memory with strict status and size checks, either whole or as one
 * byte range. Fetch performs a single request and guards each read with a 20-second stall
 * watchdog. FetchBlob splits blobs larger than 4 MiB into ranged Fetch calls, paces them against a
 * stopwatch and retries each chunk. Both report cumulative progress through an optional callback
 * as (bytes so far, expected total).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeLio
{
    partial class Engine
    {
        /// <summary>
        /// When rangeOffset is zero or more, exactly limit bytes starting there are requested, and
        /// resourceSize must be the full blob length for the Content-Range check to match.
        /// </summary>
        async Task<byte[]> Fetch(Uri uri, int limit, CancellationToken cancel, Action<long,long> received=null, long rangeOffset=-1, long resourceSize=0)
        {
            var request=(HttpWebRequest)WebRequest.Create(Address(uri.AbsoluteUri));
            request.AllowAutoRedirect=false; request.Timeout=20000; request.ReadWriteTimeout=20000; request.UserAgent="ObmeLioLauncher/1";
            // The range end is inclusive: offset 4194304 with limit 4194304 requests bytes
            // 4194304-8388607.
            if(rangeOffset>=0){request.AddRange(rangeOffset,rangeOffset+limit-1);request.KeepAlive=false;}
            using(cancel.Register(request.Abort))
            using(var response=(HttpWebResponse)await request.GetResponseAsync())
            {
                int expected=rangeOffset<0?200:206;
                // An unknown Content-Length reports -1 and passes here; the running total in the
                // read loop still enforces the limit.
                if((int)response.StatusCode!=expected || response.ContentLength>limit) throw new IOException("Resposta inválida do servidor de atualização.");
                // The header must equal the requested range and total exactly, e.g. "bytes
                // 0-4194303/10000000", so a different slice or a different resource size is
                // rejected.
                if(rangeOffset>=0 && response.Headers[HttpResponseHeader.ContentRange]!="bytes "+rangeOffset+"-"+(rangeOffset+limit-1)+"/"+resourceSize) throw new IOException("Trecho de download inválido.");
                using(var stream=response.GetResponseStream()) using(var memory=new MemoryStream())
                {
                    var buffer=new byte[65536];
                    while(true){
                        int count;
                        // Wall-clock watchdog: Read/ReadAsync never throw a HTTP timeout and let a
                        // stalled connection freeze installation, so every read must make progress
                        // within a bounded time or the attempt is killed and retried.
                        using(var watchdog=CancellationTokenSource.CreateLinkedTokenSource(cancel))
                        {
                            Task<int> pending=stream.ReadAsync(buffer,0,buffer.Length,cancel);
                            if(await Task.WhenAny(pending,Task.Delay(20000,watchdog.Token))!=pending)
                            {
                                request.Abort();
                                ObserveFault(pending);
                                // A user cancellation surfaces as OperationCanceledException
                                // rather than as the timeout, so callers can tell the two apart.
                                cancel.ThrowIfCancellationRequested();
                                throw new WebException("O download parou de receber dados.",WebExceptionStatus.Timeout);
                            }
                            count=await pending;
                            watchdog.Cancel();
                        }
                        if(count==0)break;
                        if(memory.Length+count>limit)throw new IOException("Download maior que o esperado.");
                        await memory.WriteAsync(buffer,0,count,cancel);
                        if(received!=null)received(memory.Length,limit);
                    }
                    return memory.ToArray();
                }
            }
        }

        // Fetches large blobs in ranged 4 MiB chunks, paced to about 4 MiB/s,
        // retrying each chunk up to three times.
        async Task<byte[]> FetchBlob(Uri uri,int length,CancellationToken cancel,Action<long,long> received)
        {
            if(length<=4194304)return await Fetch(uri,length,cancel,received);
            using(var memory=new MemoryStream(length))
            {
                var clock=Stopwatch.StartNew();
                int offset=0;
                while(offset<length)
                {
                    // The schedule allows one 4 MiB chunk per second: before the chunk at offset
                    // 8388608 the target is 2000 ms, so with 1200 ms elapsed it waits 800 ms; a
                    // negative value means it is behind and goes on at once.
                    int pause=(int)(1000.0*offset/4194304.0-clock.ElapsedMilliseconds);
                    if(pause>0)await Task.Delay(pause,cancel);
                    int count=Math.Min(4194304,length-offset);
                    byte[] buffer=null;
                    Exception last=null;
                    int tries=0;
                    // Three attempts in all, waiting 500 ms and then 1000 ms between failures.
                    while(tries++<3)
                    {
                        int partOffset=offset;
                        // offset is copied into a local so the callback turns chunk-relative
                        // counts into blob-wide progress against the full length.
                        var report=new Action<long,long>((done,total)=>{received(partOffset+done,length);});
                        try{buffer=await Fetch(uri,count,cancel,report,offset,length);if(buffer.Length!=count)throw new IOException("Trecho de download incompleto.");last=null;break;}
                        catch(Exception fault){cancel.ThrowIfCancellationRequested();last=fault;}
                        if(last!=null && tries<3)await Task.Delay(500*tries,cancel);
                    }
                    if(last!=null)throw last;
                    memory.Write(buffer,0,buffer.Length);
                    offset+=buffer.Length;
                }
                return memory.ToArray();
            }
        }
    }
}
