/*
 * Turns exceptions into short Portuguese messages for users and into redacted diagnostic text,
 * replacing two server hostnames and one IP address with bracketed labels. Error unwraps task
 * wrappers, maps network failures to fixed messages with codes, and otherwise returns the redacted
 * exception message. The plain classes carry settings, signed envelopes, release manifests with
 * file entries, and install pointers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace ObmeLio
{
    public class Settings { public string manifestUrl; public bool development; public string channel; public string installRoot; public string sessionUrl; public bool deviceAuthorization; }
    public class Envelope { public string payload; public string signature; }
    public class Entry { public string path; public string sha256; public long size; }
    public class Release { public int schema; public int build; public string version; public string channel; public string publishedUtc; public string expiresUtc; public string executable; public string news; public string status; public bool requiresSession; public bool requiresLauncher; public bool requiresInstallation; public string sourceCommit; public string launcherSha256; public int minimumLauncher; public List<Entry> files; }
    public class Pointer { public int build; public string directory; public string manifestHash; }

    public static class UserMessages
    {
        public static string Redact(string text)
        {
            string value = text ?? "";
            // Each pattern takes an optional scheme, port and path, where the path stops at
            // whitespace, a quote, an angle bracket or ")", so text closing the URL survives.
            // "updates?" matches both "update." and "updates.".
            value = Regex.Replace(value, @"(?:https?://)?updates?\.obmelio\.example(?::[0-9]+)?(?:/[^\s""'<>)]*)?", "[servidor de atualizações]", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"(?:https?://)?game\.obmelio\.example(?::[0-9]+)?(?:/[^\s""'<>)]*)?", "[servidor do jogo]", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"(?:https?://)?203\.0\.113\.76(?::[0-9]+)?(?:/[^\s""'<>)]*)?", "[serviço Obmelio]", RegexOptions.IgnoreCase);
            return value;
        }

        public static string Error(Exception error, string service = "serviço Obmelio")
        {
            while (error is AggregateException && error.InnerException != null) error = error.InnerException;
            WebException web = error as WebException;
            if (web != null)
            {
                if (web.Status == WebExceptionStatus.NameResolutionFailure || web.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                    return "Não foi possível localizar o " + service + ". Verifique sua conexão e tente novamente. (CON-01)";
                if (web.Status == WebExceptionStatus.Timeout)
                    return "O " + service + " demorou para responder. Tente novamente. (CON-02)";
                HttpWebResponse response = web.Response as HttpWebResponse;
                // Only the numeric status is shown, e.g. "(HTTP 404)"; the response body is never
                // read.
                if (response != null) return "Não foi possível acessar o " + service + ". Tente novamente em instantes. (HTTP " + (int)response.StatusCode + ")";
                return "Não foi possível conectar ao " + service + ". Verifique sua conexão e tente novamente. (CON-03)";
            }
            // Other errors ignore the service argument and show only their redacted message.
            return Redact(error.Message);
        }

        /// <summary>
        /// ToString adds type, stack trace and inner exceptions, all redacted.
        /// </summary>
        public static string Diagnostic(Exception error) { return Redact(error.ToString()); }
    }
}
