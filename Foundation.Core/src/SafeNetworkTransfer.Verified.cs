using System.Security.Cryptography;

namespace Foundation.Core;

/// <summary>Outcome of a download: the file it ended in.</summary>
public sealed record SafeTransferResult(string FinalFilePath);

public static partial class SafeNetworkTransfer
{
    /// <summary>
    /// Downloads over HTTPS (plain http only to loopback, and only when allowed for testing) to a
    /// temp file beside the destination, holding the pinned size during the transfer, then checks
    /// the SHA-256 and moves the file into place. Throws on any failure.
    /// </summary>
    public static async Task<SafeTransferResult> DownloadVerifiedAsync(
        Uri source, string destinationPath, string expectedSha256, long? expectedSizeBytes,
        bool requireHttps = true, bool allowLoopbackHttpForTesting = false,
        Action<long, long?>? onProgressBytes = null, HttpMessageHandler? httpHandler = null,
        CancellationToken ct = default)
    {
        if (requireHttps && source.Scheme != Uri.UriSchemeHttps && !(allowLoopbackHttpForTesting && source.Scheme == Uri.UriSchemeHttp && source.IsLoopback))
            throw new InvalidOperationException($"Refusing non-HTTPS download '{source}'.");

        var partPath = destinationPath + ".part";
        try
        {
            using (var client = new HttpClient(httpHandler ?? new HttpClientHandler(), disposeHandler: httpHandler is null))
            using (var response = await client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength ?? expectedSizeBytes;
                using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    done += read;
                    if (expectedSizeBytes is long max && done > max)
                        throw new InvalidDataException($"Download '{source}' exceeds its pinned size of {max} bytes.");
                    await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                    onProgressBytes?.Invoke(done, total);
                }
                if (expectedSizeBytes is long size && done != size)
                    throw new InvalidDataException($"Download '{source}' is {done} bytes, expected {size}.");
            }

            string actual;
            using (var stream = File.OpenRead(partPath))
                actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Download '{source}' SHA-256 {actual} does not match the pinned {expectedSha256}.");

            File.Move(partPath, destinationPath, overwrite: true);
            return new SafeTransferResult(destinationPath);
        }
        finally
        {
            try { if (File.Exists(partPath)) File.Delete(partPath); } catch (IOException) { }
        }
    }
}
