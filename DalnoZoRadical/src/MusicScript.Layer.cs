/*
 * Maps a list of beat times and a layer. A layer packs an 8-bit flag among 32-bit fields, so its
 * offsets are 0, 32, 40, 72 and 104, for 136 bits in all. Every offset stays a multiple of 8, as
 * Seek requires.
 */
namespace DalnoZo.Radical {
    public partial class MusicScript {
        /// <summary>
        /// A 32-bit block whose only slot, at offset 0, owns an array of 32-bit floats.
        /// </summary>
        [InterfaceSize(1 * 32)]
        [Name("beat_set")]
        public class BeatSetBlock : Block {
            [BlockOffset(0 * 8)]
            [Name("beats")]
            public StrongReferenceInterface<ArrayInterface<FloatInterface>> Beats;

            public BeatSetBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public BeatSetBlock(MusicScript MusicScript) : base(MusicScript) {
                Beats = new StrongReferenceInterface<ArrayInterface<FloatInterface>>(new ArrayInterface<FloatInterface>(MusicScript));
            }
        }

        [InterfaceSize(4 * 32 + 8)]
        [Name("layer")]
        public class LayerBlock : Block, IHasName {
            [BlockOffset(0)]
            [Name("name")]
            public StrongReferenceInterface<StringInterface> Name;

            [BlockOffset(1 * 32)]
            [Name("constant")]
            public BoolInterface Constant;

            /// <summary>
            /// An inline BeatSetBlock rather than a reference: its 32-bit slot sits inside the
            /// layer at bit 40, and Block.SetAddresses places it there.
            /// </summary>
            [BlockOffset(1 * 32 + 8)]
            [Name("beat_set")]
            public BeatSetBlock BeatSet;

            [BlockOffset(2 * 32 + 8)]
            [Name("sequence_ref")]
            public WeakReferenceInterface<SequenceBlock> Sequence;

            [BlockOffset(3 * 32 + 8)]
            [Name("volume")]
            public FloatInterface Volume;

            public override string ToString() {
                return Name.ToString();
            }

            StrongReferenceInterface<StringInterface> IHasName.GetName() {
                return Name;
            }

            public LayerBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The caller supplies every part, and the inline parts must be unplaced, or already at
            /// their exact offsets, when the layer is laid out.
            /// </summary>
            public LayerBlock(StrongReferenceInterface<StringInterface> Name, BoolInterface Constant, BeatSetBlock BeatSet, WeakReferenceInterface<SequenceBlock> Sequence, FloatInterface Volume) : base(Name.MusicScript) {
                this.Name = Name;
                this.Constant = Constant;
                this.BeatSet = BeatSet;
                this.Sequence = Sequence;
                this.Volume = Volume;
            }
        }
    }
}
