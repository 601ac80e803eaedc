/*
 * Builds the whole service graph once from an optional data directory and exposes each service as
 * a read-only property for the user interface layer. The constructor order matters: the database
 * is initialised first, and factory profiles are seeded before the stamping service receives the
 * profile service.
 */
using DocTrace.Infrastructure;
using DocTrace.Processing;
using DocTrace.Watermark;

namespace DocTrace.Application;

/// <summary>Az egyetlen belépési pont a felhasználói felületi rétegnek.</summary>
public sealed class DocTraceServices
{
    public AppEnvironment Environment { get; }
    public KeyStore Keys { get; }
    public ProcessorRegistry Processors { get; }
    public StrategyRegistry Strategies { get; }
    public ProfileService Profiles { get; }
    public StampingService Stamping { get; }
    public DetectionService Detection { get; }
    public BatchService Batches { get; }
    public SettingsService Settings { get; }

    public DocTraceServices(string? dataDirectory = null)
    {
        Environment = new AppEnvironment(dataDirectory);
        // Runs before any service is built, because EnsureFactoryProfiles below already queries
        // the database.
        Environment.InitializeDatabase();
        // The key store receives a factory lambda rather than a context, so it can create contexts
        // from the environment on demand.
        Keys = new KeyStore(() => Environment.CreateDb());
        Processors = ProcessorRegistry.CreateDefault();
        Strategies = ProcessorRegistry.CreateDefaultStrategies();
        Profiles = new ProfileService(Environment);
        Profiles.EnsureFactoryProfiles();
        Stamping = new StampingService(Environment, Keys, Processors, Strategies, Profiles);
        Detection = new DetectionService(Environment, Keys, Processors, Strategies);
        Batches = new BatchService(Environment, Keys);
        Settings = new SettingsService(Environment);
    }
}
