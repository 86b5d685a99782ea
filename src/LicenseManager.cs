using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AutoSection
{
    /// <summary>
    /// Talks to the licence and usage server: anonymous machine id, network time, the install date
    /// the server holds, and the agreement, trial and usage records. The server address is read
    /// from AUTOSECTION_SERVER_URL on every call; every request gives up after a few seconds and
    /// every failure falls back (local clock, no date) or is swallowed, so an offline run never
    /// hangs or breaks the command.
    /// </summary>
    public static class LicenseManager
    {
        private const string DefaultServerUrl = "https://license.product.example";
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);
        private static readonly HttpClient Http = new HttpClient { Timeout = RequestTimeout };

        private static string ServerUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("AUTOSECTION_SERVER_URL");
                return (string.IsNullOrWhiteSpace(url) ? DefaultServerUrl : url.Trim()).TrimEnd('/');
            }
        }

        /// <summary>
        /// SHA-256 (lowercase hex) of machine facts, so the id is the same on every call on this
        /// machine but never carries the plain machine or user name.
        /// </summary>
        public static string GetMachineId()
        {
            string machineFile = "";
            try { if (File.Exists("/etc/machine-id")) machineFile = File.ReadAllText("/etc/machine-id").Trim(); }
            catch { }
            // The OS platform rather than its version, so a system update keeps the same id.
            string facts = string.Join("|", Environment.MachineName, Environment.UserName,
                Environment.OSVersion.Platform, machineFile);
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(facts)));
        }

        /// <summary>The server's HTTP Date as local time; the local clock when it can't be had.</summary>
        public static DateTime GetNetworkTime()
        {
            try
            {
                using var response = Send(HttpMethod.Head, "/time", null);
                if (response.Headers.Date is DateTimeOffset date) return date.LocalDateTime;
            }
            catch { }
            return DateTime.Now;
        }

        /// <summary>
        /// The first-install date the server holds for the machine, as local time; null when it
        /// has none, refuses, or can't be reached.
        /// </summary>
        public static DateTime? GetInstallDateFromServer(string machineId)
        {
            try
            {
                using var response = Send(HttpMethod.Get, "/install-date?machineId=" + Uri.EscapeDataString(machineId ?? ""), null);
                if (!response.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result);
                JsonElement value = doc.RootElement;
                // Accepts {"installDate":"..."} or a bare JSON string.
                if (value.ValueKind == JsonValueKind.Object && !value.TryGetProperty("installDate", out value)) return null;
                if (value.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTimeOffset date))
                    return date.LocalDateTime;
            }
            catch { }
            return null;
        }

        public static void SendEulaAcceptance(string machineId)
        {
            Post("/eula", JsonSerializer.Serialize(new { machineId, action = "eula_accepted", time = Now() }));
        }

        public static void SendTrialData(string email, string action)
        {
            Post("/trial", JsonSerializer.Serialize(new { email, action, machineId = GetMachineId(), time = Now() }));
        }

        /// <summary>Sends an already-built usage record as it is.</summary>
        public static void SendUsageLog(string json)
        {
            Post("/usage", json);
        }

        private static string Now() => DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        // Sends are synchronous for the caller: the failure or the status is of no interest.
        private static void Post(string path, string json)
        {
            try { Send(HttpMethod.Post, path, json ?? "").Dispose(); }
            catch { }
        }

        // The client timeout bounds the request; the wait bounds it again in case a name lookup
        // ignores the cancellation. Throws when the server can't be reached in time.
        private static HttpResponseMessage Send(HttpMethod method, string path, string json)
        {
            var request = new HttpRequestMessage(method, ServerUrl + path);
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            var task = Http.SendAsync(request);
            if (!task.Wait(RequestTimeout + TimeSpan.FromSeconds(1))) throw new TimeoutException();
            return task.Result;
        }
    }
}
