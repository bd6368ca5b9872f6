using System.Diagnostics;

namespace Nexus.MediaProcessing;

/// <summary>Runs an external media tool and collects its output.</summary>
public static class MediaProcessRunner
{
    /// <summary>
    /// Returns standard output and standard error. A non-zero exit code throws with the tool's
    /// error text; a timeout or cancellation kills the whole process tree.
    /// </summary>
    public static async Task<(string Output, string Error)> RunAsync(string fileName,
        IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException($"{Path.GetFileName(fileName)} could not be started.");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
            cancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException($"{Path.GetFileName(fileName)} did not finish within {timeout}.");
        }
        var (outputText, errorText) = (await output, await error);
        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                $"{Path.GetFileName(fileName)} failed with exit code {process.ExitCode}: {Tail(errorText)}");
        return (outputText, errorText);
    }

    /// <summary>Tools write their real complaint last, so the end of the error text is kept.</summary>
    private static string Tail(string text)
    {
        var trimmed = text.Trim();
        return trimmed.Length <= 500 ? trimmed : trimmed[^500..];
    }
}
