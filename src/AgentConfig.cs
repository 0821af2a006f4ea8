namespace DaltaNia;

/// <summary>
/// The agent's settings that the self-check reads.
/// </summary>
internal sealed class AgentConfig
{
    /// <summary>The keystore holding the Ralsavan certificate that CWS is to use.</summary>
    public string CertificateStorePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DaltaNia", "ralsavan.p12");

    /// <summary>The Windows service that runs CWS.</summary>
    public string CwsServiceName { get; set; } = "CWS";
}
