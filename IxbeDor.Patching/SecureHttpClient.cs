using System.Net.Http;

namespace IxbeDor.Patching;

/// <summary>
/// Reads files of the patch server under one https base address, with a cap on redirects and on
/// the size of each body.
/// </summary>
public sealed class SecureHttpClient : IDisposable
{
    private readonly HttpClient _client;

    public SecureHttpClient(Uri baseAddress)
    {
        if (!baseAddress.IsAbsoluteUri || baseAddress.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Адрес сервера обновлений должен быть абсолютным адресом https.", nameof(baseAddress));
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = PatchConstants.MaxRedirects
        };
        _client = new HttpClient(handler) { BaseAddress = baseAddress };
    }

    public async Task<byte[]> GetBytesAsync(string relativePath, long maxBytes, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(relativePath, cancellationToken).ConfigureAwait(false);
        // The declared length is checked before the body is read, and the bytes read are counted
        // too, since the header may be missing or wrong.
        if (response.Content.Headers.ContentLength > maxBytes)
            throw new InvalidDataException("Ответ сервера превышает допустимый размер: " + relativePath);
        using var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var result = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (result.Length + read > maxBytes)
                throw new InvalidDataException("Ответ сервера превышает допустимый размер: " + relativePath);
            result.Write(buffer, 0, read);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Returns the body once the headers are in; the caller disposes the stream.
    /// </summary>
    public async Task<Stream> OpenAsync(string relativePath, CancellationToken cancellationToken)
    {
        var response = await SendAsync(relativePath, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(string relativePath, CancellationToken cancellationToken)
    {
        var response = await _client.GetAsync(relativePath, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        try
        {
            return response.EnsureSuccessStatusCode();
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    public void Dispose() => _client.Dispose();
}
