/*
 * Defines stream and clip blocks and the tempo track that both embed inline. A tempo track is a
 * plain Block field of its parent, so loading, layout and writing reach it through the parent's
 * offset fields rather than through a pointer, and it never gets a separate place at NextAddress.
 * Streams and clips name their group and RSD file only through weak pointers, so those blocks need
 * strong owners elsewhere.
 */
using System;

namespace DalnoZo.Radical {
    public partial class MusicScript {
        /// <summary>
        /// Four 32-bit fields: two floats followed by the time-signature numerator and denominator.
        /// </summary>
        [InterfaceSize(4 * 32)]
        [Name("tempo_track")]
        public class TempoTrackBlock : Block {
            /// <summary>
            /// BPM and start beat are 32-bit floats at bits 0 and 32.
            /// </summary>
            [BlockOffset(0 * 32)]
            [Name("bpm")]
            public FloatInterface BPM;

            [BlockOffset(1 * 32)]
            [Name("start_beat")]
            public FloatInterface StartBeat;

            [BlockOffset(2 * 32)]
            [Name("time_sig_numerator")]
            public UInt32Interface TimeSigNumerator;

            [BlockOffset(3 * 32)]
            [Name("time_sig_denominator")]
            public UInt32Interface TimeSigDenominator;

            /// <summary>
            /// The provider controls the number format, so the output depends on culture unless an
            /// invariant provider is passed.
            /// </summary>
            public string ToString(IFormatProvider provider) {
                // The start beat is left out. For example BPM 120 with a 4/4 signature prints as
                // 120 4/4 under an invariant provider.
                return BPM.Value.ToString(provider) + " " + TimeSigNumerator.Value.ToString(provider) + "/" + TimeSigDenominator.Value.ToString(provider);
            }

            public override string ToString() {
                // Uses the current culture, so a BPM of 120.5 can print with a comma as the
                // decimal mark.
                return ToString(System.Globalization.NumberFormatInfo.CurrentInfo);
            }

            public TempoTrackBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The script comes from BPM, so that argument must be non-null.
            /// </summary>
            public TempoTrackBlock(FloatInterface BPM, FloatInterface StartBeat, UInt32Interface TimeSigNumerator, UInt32Interface TimeSigDenominator) : base(BPM.MusicScript) {
                this.BPM = BPM;
                this.StartBeat = StartBeat;
                this.TimeSigNumerator = TimeSigNumerator;
                this.TimeSigDenominator = TimeSigDenominator;
            }
        }

        /// <summary>
        /// The layout is 232 bits: three pointers, a one-byte bool, then an embedded 128-bit tempo
        /// track at bit 104, so the tempo track is not 32-bit aligned.
        /// </summary>
        [InterfaceSize(3 * 32 + 8 + 4 * 32)]
        [Name("stream")]
        public class StreamBlock : Block, IHasName {
            [BlockOffset(0 * 32)]
            [Name("name")]
            public StrongReferenceInterface<StringInterface> Name;

            [BlockOffset(1 * 32)]
            [Name("parent_group_ref")]
            public WeakReferenceInterface<GroupBlock> ParentGroup;

            [BlockOffset(2 * 32)]
            [Name("rsd_file_ref")]
            public WeakReferenceInterface<RSDFileBlock> RSDFile;

            /// <summary>
            /// A single byte, so the tempo track after it starts at bit 104, which is byte 13.
            /// </summary>
            [BlockOffset(3 * 32)]
            [Name("streamed")]
            public BoolInterface Streamed;

            /// <summary>
            /// Layout gives this embedded track the block's address plus 104 and recurses into its
            /// four fields. In an array of streams, item i's track sits at 64 + 232 * i + 104 bits.
            /// </summary>
            [BlockOffset(3 * 32 + 8)]
            [Name("tempo_track")]
            public TempoTrackBlock TempoTrack;

            /// <summary>
            /// Prints the name string through the pointer, or null when the pointer has no target.
            /// </summary>
            public override string ToString() {
                return Name.ToString();
            }

            StrongReferenceInterface<StringInterface> IHasName.GetName() {
                return Name;
            }

            public StreamBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public StreamBlock(StrongReferenceInterface<StringInterface> Name, WeakReferenceInterface<GroupBlock> ParentGroup, WeakReferenceInterface<RSDFileBlock> RSDFile, BoolInterface Streamed, TempoTrackBlock TempoTrack) : base(Name.MusicScript) {
                this.Name = Name;
                this.ParentGroup = ParentGroup;
                this.RSDFile = RSDFile;
                this.Streamed = Streamed;
                this.TempoTrack = TempoTrack;
            }
        }

        /// <summary>
        /// The layout is 224 bits: three pointers followed by an embedded 128-bit tempo track at
        /// bit 96.
        /// </summary>
        [InterfaceSize(3 * 32 + 4 * 32)]
        [Name("clip")]
        public class ClipBlock : Block, IHasName {
            [BlockOffset(0 * 32)]
            [Name("name")]
            public StrongReferenceInterface<StringInterface> Name;

            [BlockOffset(1 * 32)]
            [Name("parent_group_ref")]
            public WeakReferenceInterface<GroupBlock> ParentGroup;

            [BlockOffset(2 * 32)]
            [Name("rsd_file_ref")]
            public WeakReferenceInterface<RSDFileBlock> RSDFile;

            /// <summary>
            /// With no bool before it, the embedded track starts at bit 96, which is byte 12.
            /// </summary>
            [BlockOffset(3 * 32)]
            [Name("tempo_track")]
            public TempoTrackBlock TempoTrack;

            public override string ToString() {
                return Name.ToString();
            }

            StrongReferenceInterface<StringInterface> IHasName.GetName() {
                return Name;
            }

            public ClipBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The script comes from Name, so the name pointer must be non-null.
            /// </summary>
            public ClipBlock(StrongReferenceInterface<StringInterface> Name, WeakReferenceInterface<GroupBlock> ParentGroup, WeakReferenceInterface<RSDFileBlock> RSDFile, TempoTrackBlock TempoTrack) : base(Name.MusicScript) {
                this.Name = Name;
                this.ParentGroup = ParentGroup;
                this.RSDFile = RSDFile;
                this.TempoTrack = TempoTrack;
            }
        }
    }
}
