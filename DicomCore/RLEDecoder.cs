/*
 * Decodes a DICOM RLE frame into planar bytes, one plane per sample. The 64-byte header gives the
 * segment count and the start offset of each segment. Each segment is expanded by PackBits rules
 * and then placed into its sample plane at the byte slot for its significance.
 */
using System;

namespace DicomCore
{
    /// <summary>DICOM RLE (PackBits-like) decode for 1.2.840.10008.1.2.5.</summary>
    internal static class RLEDecoder
    {
        internal static byte[] Decode(ReadOnlySpan<byte> bytes, PixelDescriptor desc)
        {
            // Reads a little-endian unsigned 32-bit header field.
            long U32(ReadOnlySpan<byte> s, int o) => s[o] | (long)s[o + 1] << 8 | (long)s[o + 2] << 16 | (long)s[o + 3] << 24;
            // The header is always 64 bytes: a segment count followed by 15 offsets.
            if (bytes.Length < 64) throw DicomException.DecodeFailed("RLE header missing");
            long segments = U32(bytes, 0);
            int bytesPerSample = Math.Max(1, desc.BitsAllocated / 8);
            int samples = desc.SamplesPerPixel;
            int pixels = desc.PixelCount;
            if (segments is < 1 or > 15) throw DicomException.DecodeFailed("Bad RLE segment count");
            // There must be one segment per byte of every sample; for example, 16-bit RGB needs 2
            // × 3 = 6 segments.
            if (segments != (long)bytesPerSample * samples)
                throw DicomException.DecodeFailed($"RLE segments ({segments}) do not match pixel format");
            int segCount = (int)segments;
            var offsets = new long[segCount + 1];
            for (int s = 0; s < segCount; s++) offsets[s] = U32(bytes, 4 + s * 4);
            // A sentinel at the data length gives the last segment an end bound.
            offsets[segCount] = bytes.Length;
            var output = new byte[checked(pixels * samples * bytesPerSample)];
            var seg = new byte[pixels];
            for (int s = 0; s < segCount; s++)
            {
                long start = offsets[s];
                // Each segment's end is clamped between its start and the data length. A segment
                // starting past the data is skipped and its bytes stay zero.
                long end = Math.Min(Math.Max(offsets[s + 1], start), bytes.Length);
                if (start >= bytes.Length) continue;
                DecodeSegment(bytes, (int)start, (int)end, seg);
                // Segments are ordered by sample and then from most significant byte down. With 2
                // bytes per sample, segment 0 fills byte slot 1 and segment 1 fills slot 0, which
                // gives little-endian output.
                int sample = s / bytesPerSample;
                int byteIndex = s % bytesPerSample;
                int shift = bytesPerSample - 1 - byteIndex;
                int destBase = sample * pixels;
                if (bytesPerSample == 1)
                {
                    seg.AsSpan().CopyTo(output.AsSpan(destBase, pixels));
                }
                else
                {
                    for (int p = 0; p < pixels; p++) output[(destBase + p) * bytesPerSample + shift] = seg[p];
                }
            }
            return output;
        }

        /// <summary>
        /// Expands one PackBits segment. A header n from 0 to 127 copies n + 1 literal bytes, −127
        /// to −1 repeats the next byte 1 − n times, and −128 is skipped. Output is cleared first,
        /// so a short segment leaves zeros at the end.
        /// </summary>
        private static void DecodeSegment(ReadOnlySpan<byte> bytes, int start, int end, byte[] output)
        {
            int read = start;
            int write = 0;
            int outCount = output.Length;
            Array.Clear(output);
            while (read < end && write < outCount)
            {
                int n = (sbyte)bytes[read];
                read++;
                if (n >= 0)
                {
                    int len = Math.Min(Math.Min(n + 1, outCount - write), end - read);
                    if (len <= 0) break;
                    bytes.Slice(read, len).CopyTo(output.AsSpan(write, len));
                    write += len;
                    // read advances by the full literal count even when fewer bytes were copied,
                    // which ends the loop on the next check.
                    read += n + 1;
                }
                else if (n > -128)
                {
                    if (read >= end) break;
                    byte v = bytes[read];
                    read++;
                    int len = Math.Min(-n + 1, outCount - write);
                    output.AsSpan(write, len).Fill(v);
                    write += len;
                }
            }
        }
    }
}
