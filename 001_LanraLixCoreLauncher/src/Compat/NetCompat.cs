/*
 * Gathers one-line forwarders to the runtime's own string, collection, hashing, file, HTTP and
 * stream APIs into a single static class, so callers such as the downloader reach them as
 * NetCompat members. It holds no state and adds no checks: arguments, exceptions and cancellation
 * pass straight through to the wrapped call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace LanraLix.Core.Compat;

/// <summary>
/// 运行时 API 的薄封装：每个成员只转调 .NET 自带的实现。
/// </summary>
public static class NetCompat
{
    /// <summary>
    /// Math.Clamp throws ArgumentException when min exceeds max; e.g. Clamp(12, 1, 8) returns 8.
    /// </summary>
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);

    public static long Clamp(long value, long min, long max) => Math.Clamp(value, min, max);

    public static double Clamp(double value, double min, double max) => Math.Clamp(value, min, max);

    public static bool Contains(string text, string value, StringComparison comparison) => text.Contains(value, comparison);

    public static bool EndsWith(string text, char value) => text.EndsWith(value);

    public static string Replace(string text, string oldValue, string? newValue, StringComparison comparison)
        => text.Replace(oldValue, newValue, comparison);

    public static string[] Split(string text, char separator, StringSplitOptions options) => text.Split(separator, options);

    /// <summary>
    /// Only whitespace around each piece is trimmed and empty pieces are kept, so "a, ,b" split on
    /// ',' gives "a", "" and "b".
    /// </summary>
    public static IEnumerable<string> SplitTrim(string text, char separator)
        => text.Split(separator, StringSplitOptions.TrimEntries);

    public static void Deconstruct<TKey, TValue>(KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        => pair.Deconstruct(out key, out value);

    /// <summary>
    /// Returns false and leaves value at its default when the key is absent.
    /// </summary>
    public static bool Remove<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, out TValue value)
        where TKey : notnull
        => dictionary.Remove(key, out value!);

    /// <summary>
    /// The last chunk may be shorter: 10 items with size 4 give chunks of 4, 4 and 2, and a size
    /// below 1 throws.
    /// </summary>
    public static IEnumerable<T[]> Chunk<T>(IEnumerable<T> source, int size) => source.Chunk(size);

    public static bool IsWindows() => OperatingSystem.IsWindows();

    public static bool IsMacOS() => OperatingSystem.IsMacOS();

    /// <summary>
    /// This is the figure the GC recorded at its last collection, in bytes, not a live reading.
    /// </summary>
    public static long AvailableMemoryBytes() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    /// <summary>
    /// The result lies in 0 to maxValue - 1, and Random.Shared can be used from several threads.
    /// </summary>
    public static int NextRandom(int maxValue) => Random.Shared.Next(maxValue);

    public static byte[] Md5(byte[] data) => MD5.HashData(data);

    public static byte[] Sha256(byte[] data) => SHA256.HashData(data);

    /// <summary>
    /// Gives two hex characters per byte, e.g. {0x0A, 0xFF} becomes "0aff" or "0AFF".
    /// </summary>
    public static string ToHexString(byte[] data, bool lowercase)
        => lowercase ? Convert.ToHexStringLower(data) : Convert.ToHexString(data);

    /// <summary>
    /// Hashes from the stream's current position to its end and returns lowercase hex, which the
    /// downloader compares case-insensitively with manifest SHA-1 values.
    /// </summary>
    public static async Task<string> Sha1HexAsync(Stream stream, CancellationToken cancellationToken)
        => Convert.ToHexStringLower(await SHA1.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));

    public static Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken)
        => File.ReadAllTextAsync(path, cancellationToken);

    public static Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default)
        => File.ReadAllBytesAsync(path, cancellationToken);

    public static Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default)
        => File.WriteAllBytesAsync(path, bytes, cancellationToken);

    public static Task WriteAllTextAsync(string path, string? text, CancellationToken cancellationToken)
        => File.WriteAllTextAsync(path, text, cancellationToken);

    /// <summary>
    /// With overwrite true an existing destination is replaced; the downloader relies on this when
    /// it moves a .part file over the target.
    /// </summary>
    public static void MoveFile(string source, string destination, bool overwrite) => File.Move(source, destination, overwrite);

    public static void ExtractToDirectory(string archivePath, string destination, bool overwrite)
        => ZipFile.ExtractToDirectory(archivePath, destination, overwrite);

    public static Task<string> GetStringAsync(HttpClient client, string url, CancellationToken cancellationToken)
        => client.GetStringAsync(url, cancellationToken);

    public static Task<byte[]> GetByteArrayAsync(HttpClient client, string url, CancellationToken cancellationToken)
        => client.GetByteArrayAsync(url, cancellationToken);

    public static Task<string> ReadAsStringAsync(HttpContent content, CancellationToken cancellationToken)
        => content.ReadAsStringAsync(cancellationToken);

    public static Task<Stream> ReadAsStreamAsync(HttpContent content, CancellationToken cancellationToken)
        => content.ReadAsStreamAsync(cancellationToken);

    public static Task<byte[]> ReadAsByteArrayAsync(HttpContent content, CancellationToken cancellationToken)
        => content.ReadAsByteArrayAsync(cancellationToken);

    /// <summary>
    /// Wraps the ValueTask in a Task so it can be awaited more than once; it reads at most
    /// buffer.Length bytes and returns 0 at end of stream.
    /// </summary>
    public static Task<int> ReadAsyncTask(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        => stream.ReadAsync(buffer, cancellationToken).AsTask();

    public static ValueTask WriteAsync(Stream stream, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
        => stream.WriteAsync(buffer, cancellationToken);
}
