/*
 * Starts the installed game after re-checking what Update prepared: the stored manifest is
 * verified again and must match the ready build, and every listed file is re-hashed. When the
 * release needs a session, one is obtained through device authorization or a POST to the session
 * URL. It is then handed to the game through LaunchGate or an environment variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ObmeLio
{
    partial class Engine
    {
        /// <summary>
        /// Needs a prior successful Update, which sets Ready and ReadyDirectory when it finishes.
        /// </summary>
        public async Task<Process> Play(bool startupProbe=false)
        {
            if(Ready==null)throw new IOException("Verifique as atualizações antes de jogar.");
            Release saved=Verify(File.ReadAllBytes(Path.Combine(ReadyDirectory,".release.json")));if(saved.build!=Ready.build)throw new IOException("Instalação inválida.");
            foreach(var file in Ready.files)if(!Matches(SafePath(ReadyDirectory,file.path),file))throw new IOException("Um arquivo foi alterado. Clique em Verificar para reparar.");
            // UseShellExecute must be false for EnvironmentVariables to be applied to the child
            // process.
            var start=new ProcessStartInfo(SafePath(ReadyDirectory,Ready.executable)){WorkingDirectory=ReadyDirectory,UseShellExecute=false};
            if(startupProbe)start.Arguments="--obmelio-guard-check";
            string session=null;
            // Device authorization is used only when the config enables it and either the release
            // requires installation authorization or the config is in development mode; otherwise
            // a required session falls back to the plain POST.
            if(Ready.requiresSession && config.deviceAuthorization && (Ready.requiresInstallation || config.development))
                session=await DeviceInstallation.Authorize(Address(config.sessionUrl).ToString(),Ready.build,Ready.channel,Current().manifestHash,Root);
            else if(Ready.requiresSession)
            {
                if(string.IsNullOrWhiteSpace(config.sessionUrl))throw new IOException("Servico de autorizacao nao configurado.");
                // Posts build, channel and manifest hash, caps the response at 4096 bytes, and
                // accepts it only if the ticket field is exactly 32 lowercase hex characters.
                var request=(HttpWebRequest)WebRequest.Create(Address(config.sessionUrl));request.Method="POST";request.ContentType="application/json";request.AllowAutoRedirect=false;request.Timeout=15000;request.ReadWriteTimeout=15000;byte[] payload=Encoding.UTF8.GetBytes(json.Serialize(new{build=Ready.build,channel=Ready.channel,manifestHash=Current().manifestHash}));request.ContentLength=payload.Length;using(var requestStream=await request.GetRequestStreamAsync())await requestStream.WriteAsync(payload,0,payload.Length);using(var response=(HttpWebResponse)await request.GetResponseAsync())using(var responseStream=response.GetResponseStream())using(var memory=new MemoryStream()){byte[] buffer=new byte[1024];int count;while((count=await responseStream.ReadAsync(buffer,0,buffer.Length))>0){if(memory.Length+count>4096)throw new IOException("Resposta de autorizacao invalida.");memory.Write(buffer,0,count);}var result=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(memory.ToArray()));object value;if(!result.TryGetValue("ticket",out value) || !Regex.IsMatch(value as string??"",@"^[0-9a-f]{32}$"))throw new IOException("Autorizacao recusada. Verifique atualizacoes.");session=(string)value;}
            }
            if(Ready.requiresLauncher)
            {
                // The running launcher's own file hash must equal the one pinned in the signed
                // release.
                if(Hash(Assembly.GetExecutingAssembly().Location)!=Ready.launcherSha256)throw new IOException("Seu launcher precisa ser atualizado. Baixe o EXE oficial no site do Obmelio.");
                if(session==null)throw new IOException("Esta versão exige autorização do launcher.");return await LaunchGate.Start(start,session);
            }
            else if(session!=null)start.EnvironmentVariables["OBMELIO_SESSION"]=session;
            return Process.Start(start);
        }
    }
}
