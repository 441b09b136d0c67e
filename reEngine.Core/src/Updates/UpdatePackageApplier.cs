using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Foundation.Core;

namespace reEngine.Core.Updates;

/// <summary>
/// Thin, defensive update applier primitives.
///
/// Security: enforces SSRF blocking (loopback/private/link-local/unsafe local schemes) before any network request,
///           enforces Zip Slip-safe extraction, enforces strict SHA-256 acceptance of downloaded parts.
/// Resilience: supports partial-part resume using an external sidecar meta file (`.meta.json`) and HTTP Range requests.
///
/// No UI or restart coupling is performed here.
/// </summary>
public sealed class UpdatePackageApplier
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// SSRF guard.
    /// </summary>
    public static void AssertSafeRemoteUrl(Uri uri, bool allowLoopback = false)
    {
        ArgumentNullException.ThrowIfNull(uri);

        if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"SSRF Guard: blocked unsupported URI scheme '{uri.Scheme}'.");
        }

        // DnsSafeHost keeps IPv6 literals bracket-free, but the Trim on '[' and ']' makes sure
        // IPAddress.TryParse sees a bare address in every case.
        var host = uri.DnsSafeHost.Trim().Trim('[', ']');
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new InvalidOperationException("SSRF Guard: remote URI is missing a valid host.");
        }

        // Literal IP hosts are judged by address range alone and return here, so the hostname
        // checks below never run for them.
        if (IPAddress.TryParse(host, out var parsedIp))
        {
            AssertSafeIpAddress(parsedIp, allowLoopback);
            return;
        }

        // Keep test harness ergonomic: local test servers are commonly addressed via loopback/localhost.
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
        {
            // ".local" names are blocked even when allowLoopback is true; only the exact name
            // "localhost" gets through, and only with the flag set.
            if (!allowLoopback || !host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"SSRF Guard: blocked private/local hostname '{host}'.");
            }
            return;
        }

        // Additional cloud metadata block
        if (host.Equals("metadata.google.internal", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"SSRF Guard: blocked metadata hostname '{host}'.");
        }
    }

    /// <summary>
    /// Downloads a staged updater part with resume support.
    /// Writes bytes to <paramref name="partFilePath"/> and a sidecar metadata file at <c>{partFilePath}.meta.json</c>.
    /// </summary>
    public static async Task<string> DownloadResumablePartAsync(
        Uri sourceUri,
        string partFilePath,
        UpdatePartMeta seedMeta,
        HttpMessageHandler? customHandler = null,
        bool allowLoopback = false,
        TimeSpan? downloadTimeout = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourceUri);
        ArgumentException.ThrowIfNullOrWhiteSpace(partFilePath);
        ArgumentNullException.ThrowIfNull(seedMeta);

        // The guard runs before any file is touched, so a rejected URL leaves an existing part
        // file and its meta as they were.
        AssertSafeRemoteUrl(sourceUri, allowLoopback);

        var fullPart = Path.GetFullPath(partFilePath);
        var metaPath = fullPart + ".meta.json";
        Directory.CreateDirectory(Path.GetDirectoryName(fullPart)!);

        // --- Resume check ---
        long existingBytes = 0;
        // Resume needs both files; a part file with no meta next to it is kept here and later
        // overwritten by FileMode.Create.
        if (File.Exists(fullPart) && File.Exists(metaPath))
        {
            var meta = TryReadMeta(metaPath);
            // Resume is allowed only when the URL matches exactly (ordinal) and the expected hash
            // matches, ignoring case, so changing either source forces a fresh download.
            if (meta is not null &&
                string.Equals(meta.DownloadUrl, sourceUri.ToString(), StringComparison.Ordinal) &&
                string.Equals(meta.Sha256Hex, seedMeta.Sha256Hex, StringComparison.OrdinalIgnoreCase))
            {
                // The resume offset is the on-disk length, not FileSizeBytes from the meta, so
                // bytes written after the last meta save still count.
                existingBytes = new FileInfo(fullPart).Length;
            }
            else
            {
                // Meta mismatch → always restart that part fresh
                File.Delete(fullPart);
            }
        }

        // --- HTTP fetch ---
        using var client = CreateClient(customHandler, downloadTimeout ?? TimeSpan.FromMinutes(5), allowLoopback);
        using var req = new HttpRequestMessage(HttpMethod.Get, sourceUri);

        if (existingBytes > 0)
        {
            req.Headers.Range = new RangeHeaderValue(existingBytes, null);
        }

        using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                                     .ConfigureAwait(false);

        // Handle range-not-satisfiable (file already complete)
        if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && existingBytes > 0)
        {
            File.Delete(fullPart);
            existingBytes = 0;

            // Retry without range
            using var retryReq = new HttpRequestMessage(HttpMethod.Get, sourceUri);
            using var retryResp = await client.SendAsync(retryReq, HttpCompletionOption.ResponseHeadersRead, ct)
                                              .ConfigureAwait(false);
            retryResp.EnsureSuccessStatusCode();
            await StreamAndVerifyAsync(retryResp, fullPart, metaPath, seedMeta, append: false, initialOffset: 0, ct)
                .ConfigureAwait(false);
            return fullPart;
        }

        resp.EnsureSuccessStatusCode();

        // 206 = server honoured our Range; write is appended from existing
        var server206 = resp.StatusCode == HttpStatusCode.PartialContent && existingBytes > 0;
        if (!server206)
        {
            // Appending a full 200 body onto existing bytes would corrupt the part, so the offset
            // is reset.
            existingBytes = 0; // server ignored Range — write fresh
        }

        await StreamAndVerifyAsync(resp, fullPart, metaPath, seedMeta, server206, existingBytes, ct)
              .ConfigureAwait(false);
        return fullPart;
    }

    /// <summary>
    /// Extracts a verified archive into staging, then promotes it to the versioned destination.
    /// </summary>
    public static string StageAndPromoteArchive(string enginesRootDir, string engineId, string version, string verifiedArchivePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(enginesRootDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(engineId);
        ArgumentException.ThrowIfNullOrWhiteSpace(version);

        // "v1.2.0", "V1.2.0" and "1.2.0" all map to the same folders: staging ".staging-1.2.0" and
        // install "v1.2.0".
        var normalizedVersion = version.Trim().TrimStart('v', 'V');
        var rootDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(enginesRootDir));
        // GetChildDirectory throws when the engine id holds separators or "..", so the id cannot
        // point outside the root.
        var engineDir = GetChildDirectory(rootDir, engineId.Trim());
        var stagingDir = GetChildDirectory(engineDir, $".staging-{normalizedVersion}");
        var destinationDir = GetChildDirectory(engineDir, $"v{normalizedVersion}");

        Directory.CreateDirectory(engineDir);

        // Leftovers from an earlier interrupted staging run are wiped so old files cannot mix into
        // this extraction.
        if (Directory.Exists(stagingDir))
            Directory.Delete(stagingDir, recursive: true);
        Directory.CreateDirectory(stagingDir);

        // Extraction fills staging only; if it throws, any existing install of this version is
        // left untouched.
        ExtractArchiveSafely(verifiedArchivePath, stagingDir);

        // Replace any previous install of this version
        if (Directory.Exists(destinationDir))
            Directory.Delete(destinationDir, recursive: true);

        Directory.Move(stagingDir, destinationDir);

        // Write ready-stamp
        var readyPayload = JsonSerializer.Serialize(new
        {
            engineId = engineId.Trim(),
            version = normalizedVersion,
            activatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)
        }, JsonOptions);
        // The .ready stamp is written last, so a folder without it did not finish promotion.
        File.WriteAllText(Path.Combine(destinationDir, ".ready"), readyPayload, Encoding.UTF8);

        return destinationDir;
    }

    // ── Private helpers ───────────────────────────────────────────────────

    /// <summary>
    /// Resolves <paramref name="name"/> as a direct child directory of <paramref name="parentDir"/>.
    /// </summary>
    private static string GetChildDirectory(string parentDir, string name)
    {
        // The name must resolve to a direct child; for example "a/b" or ".." gives a different
        // parent and is rejected.
        var full = Path.GetFullPath(Path.Combine(parentDir, name));
        // The comparison is ordinal, so parentDir must already be a full path without a trailing
        // separator, as the callers pass it.
        if (!string.Equals(Path.GetDirectoryName(full), parentDir, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Path segment '{name}' must name a single directory inside '{parentDir}'.", nameof(name));
        }
        return full;
    }

    /// <summary>
    /// Streams response body to <paramref name="partPath"/>, writes partial meta after each chunk,
    /// and verifies SHA-256 if the seed meta carries a checksum.
    /// </summary>
    private static async Task StreamAndVerifyAsync(
        HttpResponseMessage resp,
        string partPath,
        string metaPath,
        UpdatePartMeta seedMeta,
        bool append,
        long initialOffset,
        CancellationToken ct)
    {
        // Total file size = server-reported Content-Length + any resumed bytes
        var serverContentLength = resp.Content.Headers.ContentLength;
        // When resuming, Content-Length covers only the rest: a 400-byte 206 body after 600 local
        // bytes gives 1000 in total. With no Content-Length, the seed's expected size is used.
        var totalExpectedBytes = serverContentLength.HasValue
            ? serverContentLength.Value + initialOffset
            : seedMeta.ExpectedSizeBytes;

        using (var net = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        using (var fs = new FileStream(partPath,
                         append ? FileMode.Append : FileMode.Create,
                         FileAccess.Write,
                         FileShare.None,
                         bufferSize: 65536,
                         useAsync: true))
        {
            var buf = new byte[65536];
            long written = initialOffset;
            int n;

            while ((n = await net.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                await fs.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                written += n;

                // Persist partial meta for resume safety
                WriteMeta(metaPath, seedMeta with
                {
                    ExpectedSizeBytes = totalExpectedBytes,
                    FileSizeBytes = written,
                    UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)
                });
            }

            await fs.FlushAsync(ct).ConfigureAwait(false);
        }

        // SHA-256 verification
        if (!string.IsNullOrWhiteSpace(seedMeta.Sha256Hex))
        {
            using var fs = File.OpenRead(partPath);
            var hash = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
            var computed = Convert.ToHexString(hash).ToLowerInvariant();
            // The hash covers the whole file, resumed bytes included. On a mismatch the bad part
            // and its meta stay on disk, and the next run resumes against them.
            if (!string.Equals(computed, seedMeta.Sha256Hex.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"SHA-256 mismatch on staged part '{partPath}': expected {seedMeta.Sha256Hex}, got {computed}.");
            }
        }
    }

    private static void ExtractArchiveSafely(string zipPath, string destinationDir)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            // Directory entries have an empty Name and are skipped; folders are created from the
            // file paths below.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            var combined = Path.GetFullPath(Path.Combine(destinationDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // Entries whose path leaves destinationDir, such as "../x", are handled by
            // AssertPathContained before anything is written.
            var assertedPath = AppEnvironment.AssertPathContained(combined, destinationDir);
            Directory.CreateDirectory(Path.GetDirectoryName(assertedPath)!);
            entry.ExtractToFile(assertedPath, overwrite: true);
        }
    }

    /// <summary>
    /// IP validation: blocks SSRF-sensitive targets (loopback, private RFC1918, link-local, unique-local IPv6, IPv6 site-local).
    ///
    /// NOTE: This guard validates only IP addresses written literally in the URI. Host names are not resolved here,
    /// so a name that resolves (or is rebound) to a loopback or private address is not caught by this check.
    /// </summary>
    private static void AssertSafeIpAddress(IPAddress ip, bool allowLoopback)
    {
        // Unwrap IPv4-mapped IPv6 before categorisation
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        if (IPAddress.IsLoopback(ip))
        {
            if (!allowLoopback)
            {
                throw new InvalidOperationException($"SSRF Guard: blocked loopback address '{ip}'.");
            }
            return;
        }

        var b = ip.GetAddressBytes();
        bool isBlocked;

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // :: (unspecified), ::1 is already caught by IsLoopback above
            isBlocked = ip.Equals(IPAddress.IPv6None) ||
                        // fe80::/10 — link-local
                        ip.IsIPv6LinkLocal ||
                        // fec0::/10 — deprecated site-local (RFC 3513)
                        ip.IsIPv6SiteLocal ||
                        // fc00::/7  — unique-local (RFC 4193): first byte 0xfc or 0xfd
                        (b[0] & 0xFE) == 0xFC ||
                        // fe80::/10 double-check via octet pattern (covers older .NET runtimes)
                        (b[0] == 0xfe && (b[1] & 0xC0) == 0x80);
        }
        else
        {
            // Only the listed IPv4 ranges are checked; other non-public ranges are not blocked
            // here.
            isBlocked =
                // 10.0.0.0/8
                b[0] == 10 ||
                // 0.0.0.0/8 (unspecified)
                b[0] == 0 ||
                // 169.254.0.0/16 — link-local (also catches 169.254.169.254 AWS/GCP metadata)
                (b[0] == 169 && b[1] is 254) ||
                // 172.16.0.0/12
                (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                // 192.168.0.0/16
                (b[0] == 192 && b[1] == 168);
        }

        if (isBlocked)
        {
            throw new InvalidOperationException($"SSRF Guard: blocked private/link-local address '{ip}'.");
        }
    }

    private static HttpClient CreateClient(HttpMessageHandler? customHandler, TimeSpan timeout, bool allowLoopback)
    {
        if (customHandler is null)
        {
            // Redirects are followed by GuardedRedirectHandler, so each hop passes the SSRF guard.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.All,
                AllowAutoRedirect = false
            };
            var client = new HttpClient(new GuardedRedirectHandler(handler, allowLoopback), disposeHandler: true);
            client.Timeout = timeout;
            return client;
        }
        // A caller's handler is not disposed here, so it can be reused across downloads.
        return new HttpClient(customHandler, disposeHandler: false) { Timeout = timeout };
    }

    /// <summary>Follows up to 50 redirects itself, checking each target with <see cref="AssertSafeRemoteUrl"/>.</summary>
    private sealed class GuardedRedirectHandler(HttpMessageHandler inner, bool allowLoopback) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            for (var hop = 0; ; hop++)
            {
                var resp = await base.SendAsync(request, ct).ConfigureAwait(false);
                if ((int)resp.StatusCode is < 300 or > 399 || resp.Headers.Location is null || hop == 50)
                    return resp;
                var target = new Uri(request.RequestUri!, resp.Headers.Location);
                AssertSafeRemoteUrl(target, allowLoopback);
                resp.Dispose();
                var range = request.Headers.Range;
                request = new HttpRequestMessage(HttpMethod.Get, target);
                request.Headers.Range = range;
            }
        }
    }

    private static UpdatePartMeta? TryReadMeta(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<UpdatePartMeta>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
        }
        catch
        {
            return null; // Corrupt meta → treat as fresh download
        }
    }

    private static void WriteMeta(string metaPath, UpdatePartMeta meta)
    {
        // Written without a BOM; TryReadMeta reads it back as UTF-8.
        File.WriteAllText(metaPath, JsonSerializer.Serialize(meta, JsonOptions), new UTF8Encoding(false));
    }
}
