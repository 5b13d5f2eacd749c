using System;
using System.IO;
using System.Text;

namespace DalnoZo.Radical {
    /// <summary>
    /// The header of a native RSD sound file.
    /// </summary>
    public class SoundFile {
        public int Version;
        public AudioFormatEncodings AudioFormatEncoding;
        public uint AudioFormatChannels;
        public uint AudioFormatBitResolution;
        public uint AudioFormatSamplingRate;

        /// <summary>
        /// The header is "RSD" and the version as an ASCII digit, the encoding as four ASCII
        /// characters padded with spaces, then the channels, bits per sample and sampling rate in
        /// Hz as 32-bit little-endian integers. A file that is too short, that does not start with
        /// "RSD" or that names an unknown encoding throws.
        /// </summary>
        public void LoadHeader(FileInfo FileInfo) {
            using (BinaryReader Reader = new BinaryReader(FileInfo.OpenRead())) {
                byte[] Id = Reader.ReadBytes(8);
                if (Id.Length < 8 || Encoding.ASCII.GetString(Id, 0, 3) != "RSD") {
                    throw new FormatException();
                }

                string EncodingName = Encoding.ASCII.GetString(Id, 4, 4).TrimEnd(' ');
                if (!Enum.IsDefined(typeof(AudioFormatEncodings), EncodingName)) {
                    throw new FormatException();
                }

                Version = Id[3] - '0';
                AudioFormatEncoding = (AudioFormatEncodings)Enum.Parse(typeof(AudioFormatEncodings), EncodingName);
                AudioFormatChannels = Reader.ReadUInt32();
                AudioFormatBitResolution = Reader.ReadUInt32();
                AudioFormatSamplingRate = Reader.ReadUInt32();
            }
        }
    }
}
