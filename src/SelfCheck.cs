using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;

namespace DaltaNia;

/// <summary>
/// Checks the CWS setup: its certificate, its service, the DNS name and its health.
/// </summary>
internal sealed class SelfCheck
{
    internal const string DefaultDnsName = "localpos.red.ralsavan.com";
    internal const string HealthcheckBody = """{"requestId":"1"}""";

    internal const string CardTerminalCheck = "Card terminal";

    internal const string HostsTag = "# BrivoTia";

    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

    private readonly AgentConfig config;
    private readonly Action<string> log;

    public SelfCheck(AgentConfig config, Action<string> log)
    {
        this.config = config;
        this.log = log;
    }

    /// <summary>
    /// Runs the checks; only on-demand runs read the card terminal.
    /// </summary>
    internal async Task<List<StatusCheck>> RunAsync(bool onDemand)
    {
        // The CWS setup counts as installed only when the registry keystore values need no repair.
        // The certificate name is read only in that case.
        var (keystorePath, keystorePassword) = CertificateUpdateService.ReadCwsRegistryValues();
        var installed = !CertificateUpdateService.NeedsCwsRegistryRepair(keystorePath, keystorePassword, config.CertificateStorePath);

        // The DNS name is the one in the certificate CWS uses. Before the
        // install has happened that name can't be read, so the DNS and health
        // checks use the default one.
        var dnsName = (installed ? ReadDnsName(keystorePath, keystorePassword) : null) ?? DefaultDnsName;

        var checks = new List<StatusCheck>(3)
        {
            new StatusCheck(
                "CWS certificate",
                installed,
                installed ? "CWS is set up with the Ralsavan certificate." : "CWS is not set up with the Ralsavan certificate.")
        };

        checks.Add(CheckService());
        checks.Add(await CheckDnsAsync(dnsName));

        var (health, statusDetails) = await CheckHealthAsync(dnsName);
        checks.Add(health);

        // Only on-demand checks with a healthy CWS add the card terminal check.
        if (onDemand && health.Ok)
        {
            var terminal = CheckTerminal(statusDetails);
            if (terminal != null)
            {
                checks.Add(terminal);
            }
        }

        foreach (var check in checks.Where(check => !check.Ok))
        {
            log("Self-check failed: " + check.Name + ": " + check.Detail);
        }

        return checks;
    }

    /// <summary>Maps a CWS HealthCheck reply to this agent's own check.</summary>
    internal static StatusCheck ParseHealthcheck(string json)
    {
        return HealthCheckFor(ReadStatusDetails(json));
    }

    /// <summary>
    /// Reads the card reader state. Null for any other state.
    /// </summary>
    internal static StatusCheck CheckTerminal(string statusDetails)
    {
        return statusDetails switch
        {
            "noCardReader" => new StatusCheck(
                CardTerminalCheck, false,
                "No card terminal is connected. Check that it is powered on and connected to this computer by USB."),

            "healthy" or "healthyInUse" => new StatusCheck(CardTerminalCheck, true, "A card terminal is connected."),

            _ => null
        };
    }

    /// <summary>
    /// Reads StatusDetails from a HealthCheck reply; null if it isn't there.
    /// </summary>
    internal static string ReadStatusDetails(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("statusDetails", out var details)
                && details.ValueKind == JsonValueKind.String
                    ? details.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static StatusCheck HealthCheckFor(string statusDetails)
    {
        return statusDetails switch
        {
            "noCardReader" => new StatusCheck("CWS health", true, "CWS is running; no card terminal is connected."),
            "healthy" => new StatusCheck("CWS health", true, "CWS is running and the card terminal is ready."),
            "healthyInUse" => new StatusCheck("CWS health", true, "CWS is running with a card terminal connected."),
            null => new StatusCheck("CWS health", false, "CWS gave an unexpected answer."),
            _ => new StatusCheck("CWS health", false, "CWS reported '" + Truncate(statusDetails, 60) + "'.")
        };
    }

    private StatusCheck CheckService()
    {
        try
        {
            using var service = new ServiceController(config.CwsServiceName);
            // StartPending is left to finish rather than starting the service again. Both paths
            // then wait up to ServiceTimeout for Running.
            if (service.Status == ServiceControllerStatus.Running)
            {
                return new StatusCheck("CWS service", true, "CWS is running.");
            }

            log($"CWS service '{config.CwsServiceName}' is {service.Status}; starting it.");
            if (service.Status != ServiceControllerStatus.StartPending)
            {
                service.Start();
            }

            service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
            return new StatusCheck("CWS service", true, "CWS was stopped and has been started.");
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException comes both from a missing service and from a failed start.
            // Listing the services tells the two apart for the message.
            var installed = ServiceController.GetServices()
                .Any(service => string.Equals(service.ServiceName, config.CwsServiceName, StringComparison.OrdinalIgnoreCase));

            return new StatusCheck(
                "CWS service",
                false,
                installed ? "CWS is stopped and could not be started." : "CWS is not installed.");
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            // This message names 30 seconds, which matches ServiceTimeout. Change both together.
            return new StatusCheck("CWS service", false, "CWS did not finish starting within 30 seconds.");
        }
    }

    private static async Task<StatusCheck> CheckDnsAsync(string dnsName)
    {
        if (await ResolvesToLoopbackAsync(dnsName))
        {
            return new StatusCheck("DNS", true, dnsName + " resolves to 127.0.0.1.");
        }

        var hostsFile = Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

        // When the network's DNS doesn't resolve the name to the loopback
        // address, the name is mapped in the local hosts file instead.
        string updated;

        try
        {
            // Latin-1 maps each byte to one char, so the file's bytes come back unchanged when the
            // tail is written in the same encoding. A missing file counts as empty, and the entry
            // then creates it.
            var original = File.Exists(hostsFile) ? File.ReadAllText(hostsFile, Encoding.Latin1) : "";
            updated = AddHostsEntry(original, dnsName);

            if (updated != null)
            {
                // AddHostsEntry returns the whole file text with the new entry at the end, so only
                // the part past the old length is appended. This leaves every existing line
                // untouched.
                File.AppendAllText(hostsFile, updated[original.Length..], Encoding.Latin1);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new StatusCheck("DNS", false,
                $"{dnsName} does not resolve to 127.0.0.1, and the hosts file {hostsFile} could not be updated: {ex.Message}");
        }

        // A null result here means the name was already mapped or isn't under ralsavan.com. In
        // either case the hosts file was left as it was, yet the name still fails to resolve.
        if (updated == null)
        {
            return new StatusCheck("DNS", false, dnsName + " does not resolve to 127.0.0.1; the network's DNS may be blocking it, and the hosts file already maps it.");
        }

        // The name is resolved again after writing, so success is reported only when the new entry
        // actually took effect.
        return await ResolvesToLoopbackAsync(dnsName)
            ? new StatusCheck("DNS", true, dnsName + " was blocked by this network's DNS; added a hosts entry.")
            : new StatusCheck("DNS", false, dnsName + " still does not resolve to 127.0.0.1 after adding a hosts entry.");
    }

    /// <summary>
    /// The hosts file text with the name mapped to the loopback address, or null
    /// if there is nothing to add: the name is already mapped, or it isn't one we serve.
    /// </summary>
    internal static string AddHostsEntry(string hostsText, string dnsName)
    {
        // Only names under ralsavan.com.
        if (!dnsName.EndsWith(".ralsavan.com", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        static string UncommentedPart(string line)
        {
            return line.Split('#')[0];
        }

        // A name counts as mapped if it appears in any field after the first on a line, with the
        // text after '#' ignored. A commented-out mapping therefore doesn't count, and the mapped
        // address isn't checked either.
        if (hostsText.Split('\n').Any(line =>
        {
            // With an empty separator array, Split breaks on any whitespace, so tabs and repeated
            // spaces between fields are handled.
            var fields = UncommentedPart(line).Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            return fields.Skip(1).Contains(dnsName, StringComparer.OrdinalIgnoreCase);
        }))
        {
            return null;
        }

        // The new line uses LF only when the file already has LF and no CRLF anywhere. An empty
        // file or one with no line break gets CRLF.
        var newline = hostsText.Contains('\n') && !hostsText.Contains("\r\n") ? "\n" : "\r\n";
        var separator = hostsText.Length == 0 || hostsText.EndsWith('\n') ? "" : newline;

        return $"{hostsText}{separator}127.0.0.1 {dnsName} {HostsTag}{newline}";
    }

    private static async Task<bool> ResolvesToLoopbackAsync(string dnsName)
    {
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(dnsName);
            return addresses.Contains(IPAddress.Loopback);
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static async Task<(StatusCheck Check, string StatusDetails)> CheckHealthAsync(string dnsName)
    {
        // Probes repeat every 3 seconds until one gets an answer or 30 seconds pass. Each probe
        // can take up to 10 seconds, so the whole loop can run about 40 seconds.
        var giveUp = DateTime.UtcNow.AddSeconds(30);

        while (true)
        {
            // Any HTTP reply counts as answered, whatever its status code. Only timeouts and
            // connection errors cause another probe.
            var (check, statusDetails, answered) = await ProbeHealthAsync(dnsName);

            // Keep asking for a while when CWS doesn't answer, e.g. while it starts.
            if (answered || DateTime.UtcNow >= giveUp)
            {
                return (check, statusDetails);
            }

            await Task.Delay(TimeSpan.FromSeconds(3));
        }
    }

    private static async Task<(StatusCheck Check, string StatusDetails, bool Answered)> ProbeHealthAsync(string dnsName)
    {
        var uri = "https://" + dnsName + ":9790/rest/healthcheck";

        try
        {
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };

            using var content = new StringContent(HealthcheckBody, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(uri, content);

            var body = await response.Content.ReadAsStringAsync();
            var statusDetails = ReadStatusDetails(body);

            return (HealthCheckFor(statusDetails), statusDetails, true);
        }
        catch (TaskCanceledException)
        {
            return (new StatusCheck("CWS health", false, "CWS did not answer on port 9790 at " + dnsName + " within 10 seconds."), null, false);
        }
        catch (HttpRequestException ex)
        {
            // The inner exception usually holds the socket or TLS reason, which is more specific
            // than the outer wrapper's message.
            var reason = ex.InnerException?.Message ?? ex.Message;
            return (new StatusCheck("CWS health", false, "CWS did not answer on port 9790 at " + dnsName + ": " + Truncate(reason, 120)), null, false);
        }
    }

    /// <summary>Reads the name stored in the Ralsavan certificate, or null if it can't be read.</summary>
    internal static string ReadDnsName(string keystorePath, string keystorePassword)
    {
        try
        {
            // EphemeralKeySet keeps the private key in memory only, so reading the name leaves no
            // key files on the machine.
            using var certificate = new X509Certificate2(keystorePath, keystorePassword, X509KeyStorageFlags.EphemeralKeySet);

            var name = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            // An empty or whitespace name is treated as unreadable, so the caller falls back to
            // DefaultDnsName.
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    private static string Truncate(string value, int length)
    {
        // Truncation counts UTF-16 code units, so a cut can split a surrogate pair.
        return value.Length <= length ? value : value[..length];
    }
}
