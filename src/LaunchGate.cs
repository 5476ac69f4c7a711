/*
 * Starts a client process and hands it a session ticket over a private named pipe, but only after
 * checking that the process that connects is the one just started. The pipe gets a random name and
 * an access list for the current user alone, and its name is passed to the child on the command
 * line. The caller owns the returned Process; on any failure the child is killed and the exception
 * is rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ObmeLio {
    public static class LaunchGate {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint processId);

        public static async Task<Process> Start(ProcessStartInfo start, string ticket) {
            // The ticket must be exactly 32 lowercase hex characters; null becomes "" and is
            // rejected.
            if (!Regex.IsMatch(ticket ?? "", "^[0-9a-f]{32}$")) throw new IOException("Autorização de sessão inválida.");
            byte[] secret = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(secret);
            // 32 random bytes become 64 lowercase hex characters, so each launch uses a new pipe
            // name.
            string pipeName = "ObmeLio-" + BitConverter.ToString(secret).Replace("-", "").ToLowerInvariant();
            PipeSecurity sec = new PipeSecurity();
            SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
            // Inherited rules are dropped, leaving full control for the current user as the only
            // rule.
            sec.SetAccessRuleProtection(true, false);
            sec.SetOwner(user);
            sec.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
            // Output-only with one instance, so a single client can connect.
            using (NamedPipeServerStream pipe = new NamedPipeServerStream(
                pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, sec)) {
                // The ticket reaches the child only through the pipe, not through the inherited
                // environment.
                start.EnvironmentVariables.Remove("OBMELIO_SESSION");
                start.Arguments = (start.Arguments ?? "") + " --obmelio-launch-pipe " + pipeName;
                Process process = Process.Start(start);
                if (process == null) throw new IOException("Não foi possível iniciar o cliente.");
                try {
                    Task connected = pipe.WaitForConnectionAsync();
                    // The child has 10 seconds to connect before the launch fails.
                    if (await Task.WhenAny(connected, Task.Delay(10000)) != connected) throw new IOException("O cliente não confirmou a abertura pelo launcher. Verifique os arquivos.");
                    await connected;
                    uint caller;
                    // A connection from any process other than the one started fails the launch.
                    if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out caller) ||
                        (int)caller != process.Id) throw new IOException("A confirmação não veio do cliente iniciado.");
                    // The grant is three newline-terminated lines: the header, the child's process
                    // id and the ticket.
                    byte[] grant = Encoding.ASCII.GetBytes(
                        "OBMELIO-LAUNCH-1\n" + process.Id + "\n" + ticket + "\n");
                    Task write = pipe.WriteAsync(grant, 0, grant.Length);
                    if (await Task.WhenAny(write, Task.Delay(3000)) != write) throw new IOException("A autorização de abertura expirou.");
                    await write;
                    await pipe.FlushAsync();
                    return process;
                } catch {
                    try { if (!process.HasExited) process.Kill(); } catch { }
                    process.Dispose();
                    throw;
                }
            }
        }
    }
}
