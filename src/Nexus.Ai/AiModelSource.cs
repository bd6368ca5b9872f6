/*
 * Downloads an AI model into a destination file, resuming from whatever bytes that file already
 * holds. The source is either a named file in a bundled directory or an HTTPS address, and
 * FetchAsync picks the route. Both routes first report the existing length to the progress
 * callback. CopyAsync then reports each chunk it writes.
 */
using Nexus.MediaProcessing;

namespace Nexus.Ai;

public sealed class AiModelSource(HttpClient client, string bundledRoot) : IAiModelSource, IDisposable
{
  private const string BundledModelPrefix = "bundled:";

  /// <summary>
  /// This limit applies to each wait rather than to the whole download: every header wait and every
  /// read gets its own fresh two minutes.
  /// </summary>
  private static readonly TimeSpan SilenceTimeout = TimeSpan.FromMinutes(2);

  public async Task FetchAsync(string source, string destination, Action<long> progress, CancellationToken cancellationToken)
  {
    if(source.StartsWith(BundledModelPrefix, StringComparison.Ordinal))
    {
      await FetchBundledAsync(source[BundledModelPrefix.Length..], destination, progress, cancellationToken);
      return;
    }
    // A source without the bundled prefix must be an absolute https URI, so http addresses and
    // relative paths throw.
    if(!Uri.TryCreate(source, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
    {
      throw new InvalidDataException("AI model source is invalid.");
    }
    await FetchRemoteAsync(uri, destination, progress, cancellationToken);
  }

  private async Task FetchBundledAsync(string name, string destination, Action<long> progress, CancellationToken cancellationToken)
  {
    // This rejects names that contain directory parts, so the file always comes straight from
    // bundledRoot.
    if(name != Path.GetFileName(name))
    {
      throw new InvalidDataException("AI model source is invalid.");
    }
    await using var input = File.OpenRead(Path.Combine(bundledRoot, name));
    var offset = ExistingLength(destination);
    // A destination longer than the source cannot be a prefix of it, so it is discarded and the
    // copy restarts from zero.
    if(offset > input.Length)
    {
      File.Delete(destination);
      offset = 0;
    }
    input.Position = offset;
    if(offset > 0)
    {
      progress(offset);
    }
    await CopyAsync(input, destination, offset > 0, progress, cancellationToken);
  }

  private async Task FetchRemoteAsync(Uri uri, string destination, Action<long> progress, CancellationToken cancellationToken)
  {
    // The second pass handles a 206 reply whose range does not start at the local length. The file
    // is deleted and the request is repeated without a Range header. A second such reply ends in
    // the throw below.
    for(var attempt = 0; attempt < 2; ++attempt)
    {
      var offset = ExistingLength(destination);
      using var request = new HttpRequestMessage(HttpMethod.Get, uri);
      if(offset > 0)
      {
        request.Headers.Range = new(offset, null);
      }
      using var headersTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      headersTimeout.CancelAfter(SilenceTimeout);
      using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headersTimeout.Token);
      // A 416 reply to a resumed request is taken to mean the file is already complete.
      if(response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && offset > 0)
      {
        progress(offset);
        return;
      }
      response.EnsureSuccessStatusCode();
      // For example, with 500 local bytes a Content-Range starting at 500 appends. A 200 reply
      // instead overwrites the file from the start.
      var append = response.StatusCode == System.Net.HttpStatusCode.PartialContent && offset > 0 &&
        response.Content.Headers.ContentRange?.From == offset;
      if(response.StatusCode == System.Net.HttpStatusCode.PartialContent && !append)
      {
        File.Delete(destination);
        continue;
      }
      if(append)
      {
        progress(offset);
      }
      await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
      await CopyAsync(input, destination, append, progress, cancellationToken);
      return;
    }
    throw new InvalidDataException("AI model source returned an invalid partial response.");
  }

  private static async Task CopyAsync(Stream input, string destination, bool append, Action<long> progress, CancellationToken cancellationToken)
  {
    await using var output = new FileStream(destination, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync:true);
    var buffer = new byte[1024 * 1024];
    while(true)
    {
      using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      readTimeout.CancelAfter(SilenceTimeout);
      var read = await input.ReadAsync(buffer, readTimeout.Token);
      if(read == 0)
      {
        break;
      }
      await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
      progress(read);
    }
    await output.FlushAsync(cancellationToken);
  }

  private static long ExistingLength(string path) =>
    File.Exists(path) ? new FileInfo(path).Length : 0;

  /// <summary>
  /// This also disposes the injected client.
  /// </summary>
  public void Dispose() => client.Dispose();
}
