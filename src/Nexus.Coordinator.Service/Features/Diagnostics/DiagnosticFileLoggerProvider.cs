using Microsoft.Extensions.Logging.Abstractions;

namespace Nexus.Coordinator.Service.Features.Diagnostics;

/// <summary>
/// Channels framework logs to the shared diagnostic store so
/// authentication, HTTP, and application failures share one
/// controlled operational record.
/// </summary>
[ProviderAlias("NexusDiagnostics")]
public sealed class DiagnosticFileLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    private readonly DiagnosticLogStore _store;
    /// <summary>
    /// Starts as a private scope provider and is replaced when the logging factory calls
    /// SetScopeProvider.
    /// </summary>
    private IExternalScopeProvider _scopeProvider;

    /// <summary>
    /// Creates a provider that writes all categories through the shared
    /// diagnostic store.
    /// </summary>
    public DiagnosticFileLoggerProvider(DiagnosticLogStore store)
    {
        _store = store;
        _scopeProvider = new LoggerExternalScopeProvider();
    }

    /// <summary>Creates a named framework logger backed by the shared store.</summary>
    public ILogger CreateLogger(string categoryName)
        => new DiagnosticFileLogger(
            categoryName,
            _store,
            () => _scopeProvider);

    /// <summary>Supplies the logging-factory scope provider after initialization.</summary>
    public void SetScopeProvider(IExternalScopeProvider provider)
    {
        _scopeProvider = provider;
    }

    /// <summary>No provider-owned unmanaged resources are allocated.</summary>
    public void Dispose()
    {
    }

    private sealed class DiagnosticFileLogger : ILogger
    {
        private readonly string _category;
        private readonly DiagnosticLogStore _store;
        private readonly Func<IExternalScopeProvider> _scopes;

        public DiagnosticFileLogger(
            string category,
            DiagnosticLogStore store,
            Func<IExternalScopeProvider> scopes)
        {
            _category = category;
            _store = store;
            _scopes = scopes;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
            => _scopes().Push(state);

        /// <summary>
        /// Trace and Debug are always discarded here no matter what the configured filters say;
        /// None is excluded explicitly because its value is above Information.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
            => logLevel >= LogLevel.Information
                && logLevel != LogLevel.None;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // Scopes whose text is null or whitespace are left out, so the store gets only
            // non-empty scope strings, outermost first.
            var scopes = new List<string>();
            _scopes().ForEachScope(
                (scope, list) =>
                {
                    var rendered = scope?.ToString();
                    if (!string.IsNullOrWhiteSpace(rendered))
                    {
                        list.Add(rendered);
                    }
                },
                scopes);
            _store.Write(
                logLevel,
                _category,
                eventId,
                formatter(state, exception),
                exception,
                scopes);
        }
    }
}
