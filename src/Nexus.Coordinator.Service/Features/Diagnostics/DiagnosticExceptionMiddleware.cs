namespace Nexus.Coordinator.Service.Features.Diagnostics;

/// <summary>
/// Records otherwise-unobserved HTTP failures that are detected before the
/// ordinary exception handler or status-code pipeline can observe them.
/// </summary>
public sealed class DiagnosticExceptionMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<DiagnosticExceptionMiddleware> _logger;

    /// <summary>
    /// Creates the middleware around the remaining request pipeline.
    /// </summary>
    public DiagnosticExceptionMiddleware(
        RequestDelegate next,
        ILogger<DiagnosticExceptionMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    /// <summary>
    /// Executes the next stage and records enveloped 5xx responses that do
    /// not pass through the ordinary unhandled exception logger.
    /// </summary>
    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await _next(context);

            // A handler may set a 5xx status without throwing; this logs those responses, which
            // the catch below never sees.
            if (context.Response.StatusCode >= StatusCodes.Status500InternalServerError)
            {
                _logger.LogError(
                    "HTTP {Method} {Path} completed with status {StatusCode}. Request ID: {RequestId}",
                    context.Request.Method,
                    context.Request.Path.Value,
                    context.Response.StatusCode,
                    context.TraceIdentifier);
            }
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException
            || !context.RequestAborted.IsCancellationRequested)
        {
            _logger.LogError(
                exception,
                "Unhandled HTTP failure for {Method} {Path}. Request ID: {RequestId}",
                context.Request.Method,
                context.Request.Path.Value,
                context.TraceIdentifier);
            // Rethrowing keeps the later exception handlers and status pages working; this
            // middleware only records.
            throw;
        }
    }
}
