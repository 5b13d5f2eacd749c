// Stands in for the FlacLibSharp package, which the NuGet registry does not serve. It reads only
// what the builder uses: the STREAMINFO block at the start of a FLAC file.
using System;
using System.IO;
using System.Text;

namespace FlacLibSharp {
    public class StreamInfo {
        public uint SampleRateHz;
        public int Channels;
        public int BitsPerSample;
        public long Samples;
    }

    public class FlacFile {
        public StreamInfo StreamInfo = new StreamInfo();

        /// <summary>
        /// Reads the "fLaC" marker and the first metadata block, which must be STREAMINFO (type
        /// 0). Its bit fields follow the 16-bit block sizes and the 24-bit frame sizes, big-endian:
        /// sample rate 20 bits, channels minus one 3 bits, bits per sample minus one 5 bits and
        /// total samples 36 bits. Any other file throws.
        /// </summary>
        public FlacFile(string Path) {
            byte[] Header = new byte[26];
            using (FileStream Stream = File.OpenRead(Path)) {
                Stream.ReadExactly(Header, 0, Header.Length);
            }

            if (Encoding.ASCII.GetString(Header, 0, 4) != "fLaC" || (Header[4] & 0x7F) != 0) {
                throw new InvalidDataException();
            }

            ulong Fields = 0;
            for (int i = 18; i < 26; i++) {
                Fields = (Fields << 8) | Header[i];
            }

            StreamInfo.SampleRateHz = (uint)(Fields >> 44);
            StreamInfo.Channels = (int)((Fields >> 41) & 0x7) + 1;
            StreamInfo.BitsPerSample = (int)((Fields >> 36) & 0x1F) + 1;
            StreamInfo.Samples = (long)(Fields & 0xFFFFFFFFF);
        }
    }
}
