/*
 * Finds and extracts a disk image appended to an executable. Inspect reads a 56-byte trailer at
 * the file's end for the payload's size and expected SHA-256. Extract copies the payload to a file
 * named from that hash, hashing as it goes, and keeps the copy only if the hash matches.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace IxsaVex;

public record PayloadInfo(long Offset, long Length, string Sha256);

public static class OfflinePayload
{
    public static readonly byte[] Marker = Encoding.ASCII.GetBytes("WWOFFICEISOv1!!!");

    public static PayloadInfo? Inspect(string executable)
    {
        try
        {
            using FileStream stream = File.OpenRead(executable);
            if (stream.Length < 56) return null;
            // The trailer holds the marker in bytes 0-15, the little-endian payload length in
            // 16-23 and the 32-byte digest in 24-55.
            stream.Seek(-56, SeekOrigin.End);
            byte[] trailer = new byte[56];
            stream.ReadExactly(trailer);
            if (!trailer.AsSpan(0, 16).SequenceEqual(Marker)) return null;
            long length = BinaryPrimitives.ReadInt64LittleEndian(trailer.AsSpan(16, 8));
            // The payload must fit wholly before the trailer, e.g. a 1,000,056-byte file with
            // length 1,000,000 gives offset 0.
            if (length <= 0 || length > stream.Length - 56) return null;
            return new PayloadInfo(stream.Length - 56 - length, length,
                Convert.ToHexString(trailer.AsSpan(24, 32)));
        }
        catch { return null; }
    }

    public static async Task<string> Extract(string executable, string folder, Action<int> percent)
    {
        PayloadInfo info = Inspect(executable) ?? throw new InvalidDataException("No embedded ISO.");
        Directory.CreateDirectory(folder);
        // The name carries the first 16 hex digits of the expected digest.
        string target = Path.Combine(folder, "Office2021-" + info.Sha256[..16] + ".iso");
        // An earlier extraction is reused only when both its size and its hash match.
        if (File.Exists(target))
        {
            using FileStream existing = File.OpenRead(target);
            if (existing.Length == info.Length &&
                Convert.ToHexString(await SHA256.HashDataAsync(existing)) == info.Sha256) return target;
        }

        string partial = target + ".partial";
        try
        {
            using FileStream source = File.OpenRead(executable);
            source.Position = info.Offset;
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var destination = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true);
            byte[] buffer = new byte[1 << 20];
            long remaining = info.Length;
            int previous = -1;
            while (remaining > 0)
            {
                int request = (int)Math.Min(buffer.Length, remaining);
                int read = await source.ReadAsync(buffer.AsMemory(0, request));
                if (read == 0) throw new EndOfStreamException();
                await destination.WriteAsync(buffer.AsMemory(0, read));
                hash.AppendData(buffer, 0, read);
                remaining -= read;
                // Progress fires only when the whole percent changes, e.g. 4 MiB filled in 1 MiB
                // reads reports 25, 50, 75, 100.
                int current = (int)((info.Length - remaining) * 100 / info.Length);
                if (current != previous) { percent(current); previous = current; }
            }
            // The file is closed here, before the hash check and the move.
            await destination.DisposeAsync();
            if (Convert.ToHexString(hash.GetHashAndReset()) != info.Sha256)
                throw new InvalidDataException("Embedded ISO integrity check failed.");
            // After the move the partial file is gone, so the cleanup only removes leftovers of a
            // failed copy.
            File.Move(partial, target, true);
            return target;
        }
        finally { try { File.Delete(partial); } catch { } }
    }
}
