/*
 * Checks a fixed manifest for a newer desktop release and downloads that release with size and
 * digest checks. Both CheckAsync and DownloadAsync fetch through GetAsync, which follows redirects
 * itself so that every hop is held to HTTPS. Both also run Validate on the release. Versions are
 * compared with semantic-versioning precedence via Parse and IsNewer.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Renlato.Windows.Platform;

public sealed record RecorderRelease(string Version, string Url, long Bytes, string Sha256);

public sealed class RecorderUpdate(HttpClient client)
{
    public const string ManifestUrl = "https://downloads.studio.example/download/desktop/latest.json";
    /// <summary>
    /// Follows at most three redirects, and each hop must be HTTPS with no user info. A relative
    /// Location is resolved against the current address, and each redirect response is disposed
    /// before the next request.
    /// </summary>
    private async Task<HttpResponseMessage> GetAsync(string address, CancellationToken ct)
    {
        var url = new Uri(address);
        for (var redirects = 0;; redirects++)
        {
            if (url.Scheme != Uri.UriSchemeHttps || url.UserInfo != "") throw new InvalidDataException();
            var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode is not (HttpStatusCode.MovedPermanently or HttpStatusCode.Found
                or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect
                or HttpStatusCode.PermanentRedirect)) return response;
            var location = response.Headers.Location;
            response.Dispose();
            if (redirects == 3 || location is null) throw new InvalidDataException();
            url = new Uri(url, location);
        }
    }
    public static bool IsNewer(string current, string remote)
    {
        // If either version fails Parse, the result is false, so a malformed remote version never
        // counts as an update.
        if (Parse(current) is not var (left, leftPrerelease)
            || Parse(remote) is not var (right, rightPrerelease)) return false;
        var comparison = right.CompareTo(left);
        if (comparison != 0) return comparison > 0;
        // A release outranks its prereleases: 1.0.0-beta to 1.0.0 is newer, the reverse is not,
        // and two equal plain versions are not.
        if (leftPrerelease.Length == 0 || rightPrerelease.Length == 0)
            return leftPrerelease.Length != 0 && rightPrerelease.Length == 0;
        for (var index = 0; index < Math.Min(leftPrerelease.Length, rightPrerelease.Length); index++)
        {
            var a = leftPrerelease[index];
            var b = rightPrerelease[index];
            var aNumeric = a.All(char.IsAsciiDigit);
            var bNumeric = b.All(char.IsAsciiDigit);
            // Numeric identifiers compare by length first, which is sound because Parse rejects
            // leading zeros, so 10 beats 9. A numeric identifier ranks below an alphanumeric one,
            // and remaining ties fall back to ordinal order.
            comparison = aNumeric && bNumeric ? b.Length.CompareTo(a.Length) : aNumeric != bNumeric ? aNumeric ? 1 : -1 : 0;
            if (comparison == 0) comparison = string.CompareOrdinal(b, a);
            if (comparison != 0) return comparison > 0;
        }
        // When all shared identifiers are equal, the longer list wins, so 1.0.0-alpha.1 is newer
        // than 1.0.0-alpha.
        return rightPrerelease.Length > leftPrerelease.Length;
    }
    public async Task<RecorderRelease?> CheckAsync(string current, CancellationToken ct)
    {
        using var response = await GetAsync(ManifestUrl, ct);
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        var release = await response.Content.ReadFromJsonAsync<RecorderRelease>(ct) ?? throw new InvalidDataException();
        Validate(release);
        return IsNewer(current, release.Version) ? release : null;
    }
    public static void Validate(RecorderRelease release)
    {
        // Requires a positive size within the cap and a 64-character lowercase hex digest. The URL
        // must be HTTPS on the expected host and default port, with no user info, query or
        // fragment, and its path must name a single .exe under the binary folder.
        if (release.Bytes is < 1 or > 5368709120L || release.Sha256 is null
            || !Regex.IsMatch(release.Sha256, "^[a-f0-9]{64}$")
            || !Uri.TryCreate(release.Url, UriKind.Absolute, out var uri) || uri.Scheme != "https"
            || uri.Host != "downloads.studio.example" || !uri.IsDefaultPort || uri.UserInfo != ""
            || uri.Query != "" || uri.Fragment != ""
            || !Regex.IsMatch(uri.AbsolutePath, "^/download/desktop/bin/[A-Za-z0-9][A-Za-z0-9._-]{0,116}\\.exe$")
            || uri.AbsolutePath.Contains("..")) throw new InvalidDataException("Invalid software release.");
    }
    public async Task DownloadAsync(RecorderRelease release, string destination, IProgress<double> progress, CancellationToken ct)
    {
        Validate(release);
        var created = false;
        try
        {
            using var response = await GetAsync(release.Url, ct);
            response.EnsureSuccessStatusCode();
            if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps
                || response.Content.Headers.ContentLength is { } length && length != release.Bytes)
                throw new InvalidDataException();
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            // CreateNew fails if the file already exists, and created is set only after the file
            // opens, so the cleanup never deletes a file this method did not create.
            await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            created = true;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[65536];
            long total = 0;
            int count;
            while ((count = await input.ReadAsync(buffer, ct)) > 0)
            {
                total += count;
                // Reading stops once the body exceeds the declared size. Progress is a percentage
                // of the declared size, so 65536 of 200000 bytes reports 32.768.
                if (total > release.Bytes) throw new InvalidDataException();
                hash.AppendData(buffer, 0, count);
                await output.WriteAsync(buffer.AsMemory(0, count), ct);
                progress.Report(100.0 * total / release.Bytes);
            }
            // A short body or a digest mismatch fails the download, and the digest comparison
            // takes constant time.
            if (total != release.Bytes
                || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(),
                    Convert.FromHexString(release.Sha256)))
                throw new InvalidDataException("Software checksum mismatch.");
        }
        catch
        {
            // Deletes the partial file and ignores delete failures so that the original exception
            // is rethrown.
            if (created) try { File.Delete(destination); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }
    internal static (Version Version, string[] Prerelease)? Parse(string value)
    {
        if (!Regex.IsMatch(value,
            @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(-[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?(\+[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?$"))
            return null;
        // Build metadata is dropped. Splitting only on the first hyphen keeps the hyphens that sit
        // inside prerelease identifiers.
        var withoutBuild = value.Split('+')[0];
        var parts = withoutBuild.Split('-', 2);
        if (!Version.TryParse(parts[0], out var version)) return null;
        var prerelease = parts.Length > 1 ? parts[1].Split('.') : [];
        // Rejects numeric prerelease identifiers with leading zeros, such as 01, which the
        // length-first comparison in IsNewer relies on.
        return prerelease.Any(part => part.All(char.IsAsciiDigit) && part.Length > 1 && part[0] == '0')
            ? null : (version, prerelease);
    }
}
