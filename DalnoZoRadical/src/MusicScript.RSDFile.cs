/*
 * Maps an audio file entry of 32 + 32 + 128 = 192 bits: a name slot, a 32-bit size and an inline
 * audio format block of four 32-bit numbers. The format's encoding is a nested interface that
 * stores an AudioFormatEncodings value as a plain 32-bit unsigned integer.
 */
namespace DalnoZo.Radical {
    public partial class MusicScript {
        /// <summary>
        /// 128 bits: encoding, channels, bit resolution and sampling rate at bits 0, 32, 64 and 96.
        /// </summary>
        [InterfaceSize(16 * 8)]
        [Name("audio_format")]
        public class AudioFormatBlock : Block {
            [BlockOffset(0 * 8)]
            [Name("encoding")]
            public EncodingInterface Encoding;

            [BlockOffset(4 * 8)]
            [Name("channels")]
            public UInt32Interface Channels;

            [BlockOffset(8 * 8)]
            [Name("bit_resolution")]
            public UInt32Interface BitResolution;

            [BlockOffset(12 * 8)]
            [Name("sampling_rate")]
            public UInt32Interface SamplingRate;

            public AudioFormatBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The script is taken from Encoding, which must be non-null.
            /// </summary>
            public AudioFormatBlock(EncodingInterface Encoding, UInt32Interface Channels, UInt32Interface BitResolution, UInt32Interface SamplingRate) : base(Encoding.MusicScript) {
                this.Encoding = Encoding;
                this.Channels = Channels;
                this.BitResolution = BitResolution;
                this.SamplingRate = SamplingRate;
            }

            /// <summary>
            /// Nested in AudioFormatBlock; ProjectBlock maps it to the UInt32 descriptor.
            /// </summary>
            [InterfaceSize(4 * 8)]
            public class EncodingInterface : Interface {
                public AudioFormatEncodings Value;

                public override string ToString() {
                    return Value.ToString();
                }

                public EncodingInterface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
                public EncodingInterface(MusicScript MusicScript, AudioFormatEncodings Value) : base(MusicScript) {
                    this.Value = Value;
                }

                public override void Load() {
                    MusicScript.Seek(Address);
                    // The cast accepts any 32-bit number, including one with no named enum member,
                    // which then prints as digits.
                    Value = (AudioFormatEncodings)MusicScript.DataReader.ReadUInt32();
                }

                public static implicit operator AudioFormatEncodings(EncodingInterface EncodingInterface) {
                    return EncodingInterface.Value;
                }

                public override void Write() {
                    MusicScript.Seek(Address);
                    MusicScript.DataWriter.Write((uint)Value);
                }
            }
        }

        [InterfaceSize(24 * 8)]
        [Name("rsd_file")]
        public class RSDFileBlock : Block, IHasName {
            [BlockOffset(0 * 8)]
            [Name("file_name")]
            public StrongReferenceInterface<StringInterface> FileName;

            [BlockOffset(4 * 8)]
            [Name("size")]
            public UInt32Interface Size;

            /// <summary>
            /// Inline at bit 64, so laying out the file entry places the format's four fields at
            /// bits 64, 96, 128 and 160 relative to the entry.
            /// </summary>
            [BlockOffset(8 * 8)]
            [Name("audio_format")]
            public AudioFormatBlock AudioFormat;

            public override string ToString() {
                return FileName.ToString();
            }

            StrongReferenceInterface<StringInterface> IHasName.GetName() {
                return FileName;
            }

            public RSDFileBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public RSDFileBlock(StrongReferenceInterface<StringInterface> FileName, UInt32Interface Size, AudioFormatBlock AudioFormat) : base(FileName.MusicScript) {
                this.FileName = FileName;
                this.Size = Size;
                this.AudioFormat = AudioFormat;
            }
        }
    }
}
