namespace Nexus.Coordinator.Service.Data;

/// <summary>
/// Represents Coordinator Settings.
/// </summary>
public sealed class CoordinatorSettings
{
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    public int Id
    {
        // Primary key of the settings row.
        get; set;
    }

    /// <summary>
    /// Gets or sets whether setup complete.
    /// </summary>
    public bool SetupComplete
    {
        // False until setup is finished.
        get; set;
    }

    /// <summary>
    /// Gets or sets the network address.
    /// </summary>
    public required string NetworkAddress
    {
        // Required, so it can never be left null when a settings row is created.
        get; set;
    }

    /// <summary>
    /// Gets or sets the worker port.
    /// </summary>
    public int WorkerPort
    {
        // Worker, admin web and local control each get their own port setting.
        get; set;
    }

    /// <summary>
    /// Gets or sets the admin web port.
    /// </summary>
    public int AdminWebPort
    {
        get; set;
    }

    /// <summary>
    /// Gets or sets the local control port.
    /// </summary>
    public int LocalControlPort
    {
        get; set;
    }

    /// <summary>
    /// Gets or sets the storage root.
    /// </summary>
    public required string StorageRoot
    {
        get; set;
    }

    /// <summary>
    /// Gets or sets the proxy resolution.
    /// </summary>
    public required string ProxyResolution
    {
        // Default proxy resolution; shared folders store their own value, limited to 16
        // characters.
        get; set;
    }

    /// <summary>
    /// Gets or sets whether ai enabled.
    /// </summary>
    public bool AiEnabled
    {
        get; set;
    }

    /// <summary>
    /// Gets or sets the certificate fingerprint.
    /// </summary>
    public required string CertificateFingerprint
    {
        // Required; it cannot be null when the settings row is created.
        get; set;
    }
}
