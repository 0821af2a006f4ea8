/*
 * Runs the whole self-check against a temporary folder that holds the registry values, the service
 * command file, the hosts file and the terminal marker file, and separately checks the pure rules
 * it relies on: health-answer parsing, hosts-file editing, registry comparison and keystore
 * reading. Each run test builds its folder in the constructor, runs SelfCheck.RunAsync(true) and
 * cleans up in Dispose, which must stop any CWS process before deleting the folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace DaltaNia;

/// <summary>
/// Whole self-check runs in a temporary folder laid out for the stand-ins. The stand-ins read the
/// current folder, so these runs stay in one class, whose tests xunit runs one at a time.
/// </summary>
public sealed class SelfCheckRunTests : IDisposable
{
    private const string Password = "secret";

    private readonly string previousFolder = Environment.CurrentDirectory;
    private readonly string folder = Directory.CreateTempSubdirectory("daltania").FullName;
    private readonly AgentConfig config = new AgentConfig();

    public SelfCheckRunTests()
    {
        // Every relative path below (registry, services, drivers/etc/hosts, terminal) resolves
        // against this folder, so this assignment has to come before any file is written.
        Environment.CurrentDirectory = folder;
        config.CertificateStorePath = Path.Combine(folder, "ralsavan.p12");

        var registryKey = Path.Combine("registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Ralsavan", "CWS");
        Directory.CreateDirectory(registryKey);
        // The trailing line break is the form GetValue trims. The path equals the store path, so
        // NeedsCwsRegistryRepair returns false and the certificate check passes.
        File.WriteAllText(Path.Combine(registryKey, "KeystorePath"), config.CertificateStorePath + "\n");
        File.WriteAllText(Path.Combine(registryKey, "KeystorePassword"), Password + "\n");
    }

    public void Dispose()
    {
        // Stops the CWS stand-in that the service stand-in started.
        var pidFile = Path.Combine("services", "CWS.pid");
        // The pid file exists only if a test got the self-check to start CWS. Start recorded the
        // shell's pid, and the command's exec replaced that shell with dotnet, so this kills the
        // server itself.
        if (File.Exists(pidFile))
        {
            using var service = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile)));
            service.Kill();
            service.WaitForExit();
        }

        // Restores the previous folder before deleting, so the process is not left standing in a
        // removed directory.
        Environment.CurrentDirectory = previousFolder;
        Directory.Delete(folder, true);
    }

    /// <summary>Writes a self-signed PKCS#12 keystore for the name and returns its certificate.</summary>
    internal static X509Certificate2 WriteKeystore(string path, string dnsName, string password)
    {
        using var key = RSA.Create(2048);
        // The organisation keeps the subject apart from a machine certificate for CN=localhost (such as
        // ssl-cert's snakeoil), which chain building would otherwise take for the issuer.
        var request = new CertificateRequest("CN=" + dnsName + ", O=DaltaNia Tests", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(dnsName);
        request.CertificateExtensions.Add(names.Build());

        // A validity from one day back to one day ahead keeps the certificate current even with
        // small clock differences.
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pkcs12, password));
        return certificate;
    }

    [Fact]
    public async Task OnDemandRunWithEveryStandInPasses()
    {
        using var certificate = WriteKeystore(config.CertificateStorePath, "localhost", Password);
        Directory.CreateDirectory("services");
        // The paths are single-quoted for the shell, and the server's output goes to cws.log in
        // the temp folder.
        File.WriteAllText(Path.Combine("services", "CWS"),
            "exec dotnet '" + Path.Combine(AppContext.BaseDirectory, "Cws.dll") + "' '" + config.CertificateStorePath + "' " + Password + " > cws.log 2>&1");
        // With this file present, the HealthCheck answers "healthy", so the card terminal check
        // passes.
        File.WriteAllText("terminal", "");

        // The health check trusts CWS's self-signed certificate only while it is a root of this user.
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        roots.Add(certificate);
        try
        {
            var checks = await new SelfCheck(config, _ => { }).RunAsync(true);

            Assert.All(checks, check => Assert.True(check.Ok, check.Name + ": " + check.Detail));
            Assert.Equal(["CWS certificate", "CWS service", "DNS", "CWS health", SelfCheck.CardTerminalCheck], checks.Select(check => check.Name));
            // No pid file exists yet, so Status reads Stopped and the self-check has to start the
            // service.
            Assert.Equal("CWS was stopped and has been started.", checks[1].Detail);
        }
        finally
        {
            // Runs even when an assertion fails, so the test certificate is never left trusted.
            roots.Remove(certificate);
        }
    }

    [Fact]
    public async Task UnmappedNameWithoutCwsAddsHostsEntryAndFails()
    {
        const string name = "unmapped.test.ralsavan.com";
        WriteKeystore(config.CertificateStorePath, name, Password).Dispose();
        Directory.CreateDirectory(Path.Combine("drivers", "etc"));
        var hostsFile = Path.Combine("drivers", "etc", "hosts");
        File.WriteAllText(hostsFile, "127.0.0.1 localhost\n");

        var checks = await new SelfCheck(config, _ => { }).RunAsync(true);

        Assert.Equal("127.0.0.1 localhost\n127.0.0.1 " + name + " " + SelfCheck.HostsTag + "\n", File.ReadAllText(hostsFile));
        // There is no services folder, so GetServices is empty and CWS counts as not installed.
        // Only four results come back, so no terminal result is expected when CWS gives no answer.
        Assert.Equal([true, false, false, false], checks.Select(check => check.Ok));
        Assert.Equal("CWS is not installed.", checks[1].Detail);
        Assert.Contains("still does not resolve", checks[2].Detail);
        Assert.Contains(name, checks[3].Detail);
    }
}

/// <summary>
/// The rules the checks rest on.
/// </summary>
public sealed class SelfCheckRuleTests
{
    [Theory]
    [InlineData("""{"statusDetails":"noCardReader"}""", true, "CWS is running; no card terminal is connected.", false)]
    [InlineData("""{"statusDetails":"healthy"}""", true, "CWS is running and the card terminal is ready.", true)]
    [InlineData("""{"statusDetails":"healthyInUse"}""", true, "CWS is running with a card terminal connected.", true)]
    [InlineData("""{"statusDetails":"updating"}""", false, "CWS reported 'updating'.", null)]
    [InlineData("""{"requestId":"1"}""", false, "CWS gave an unexpected answer.", null)]
    [InlineData("<html>", false, "CWS gave an unexpected answer.", null)]
    public void StatusDetailsMapToHealthAndTerminal(string reply, bool healthOk, string healthDetail, bool? terminalOk)
    {
        Assert.Equal(new StatusCheck("CWS health", healthOk, healthDetail), SelfCheck.ParseHealthcheck(reply));
        // The terminal result is null whenever the health answer carries no recognised status. For
        // example, "noCardReader" passes health but fails the terminal check.
        Assert.Equal(terminalOk, SelfCheck.CheckTerminal(SelfCheck.ReadStatusDetails(reply))?.Ok);
    }

    /// <summary>
    /// Cases: a tab-separated mapping counts as mapped (null), and a commented line does not. The
    /// file's CRLF style is kept, a missing final line break is added before the new line, and
    /// names outside ralsavan.com are never added.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1\tlocalpos.red.ralsavan.com\n", "localpos.red.ralsavan.com", null)]
    [InlineData("# 127.0.0.1 localpos.red.ralsavan.com\n", "localpos.red.ralsavan.com",
        "# 127.0.0.1 localpos.red.ralsavan.com\n127.0.0.1 localpos.red.ralsavan.com # BrivoTia\n")]
    [InlineData("127.0.0.1 localhost\r\n", "localpos.red.ralsavan.com",
        "127.0.0.1 localhost\r\n127.0.0.1 localpos.red.ralsavan.com # BrivoTia\r\n")]
    [InlineData("127.0.0.1 localhost\n::1 localhost", "localpos.red.ralsavan.com",
        "127.0.0.1 localhost\n::1 localhost\n127.0.0.1 localpos.red.ralsavan.com # BrivoTia\n")]
    [InlineData("", "localpos.red.example.com", null)]
    public void AddHostsEntryMapsOnlyUnmappedRalsavanNames(string hostsText, string dnsName, string expected)
    {
        Assert.Equal(expected, SelfCheck.AddHostsEntry(hostsText, dnsName));
    }

    [Theory]
    [InlineData(null, "secret", "/data/ralsavan.p12", true)]
    [InlineData("/data/ralsavan.p12", "", "/data/ralsavan.p12", true)]
    [InlineData("/data/other.p12", "secret", "/data/ralsavan.p12", true)]
    [InlineData("/DATA/tmp/../Ralsavan.p12", "secret", "/data/ralsavan.p12", false)]
    public void RegistryNeedsRepairUnlessBothValuesNameTheStore(string keystorePath, string keystorePassword, string storePath, bool expected)
    {
        Assert.Equal(expected, CertificateUpdateService.NeedsCwsRegistryRepair(keystorePath, keystorePassword, storePath));
    }

    [Fact]
    public void KeystoreWithWrongPasswordHasNoDnsName()
    {
        var path = Path.GetTempFileName();
        SelfCheckRunTests.WriteKeystore(path, "localhost", "secret").Dispose();
        try
        {
            // A wrong password must give null rather than an exception.
            Assert.Null(SelfCheck.ReadDnsName(path, "wrong"));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
