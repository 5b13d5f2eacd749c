/*
 * Defines sequences and their events: a sequence points weakly at a root event, and each event is
 * a block that starts with a 32-bit tag, followed by the fields of one of eighteen subclasses.
 * Reading goes through the generic SequenceEventBlock, whose GetThis turns the tag into the
 * matching subclass view of the same Value, and each subclass's GetThis returns itself so the
 * narrowing stops there. For writing, each subclass constructor creates the tag itself, so a block
 * built as a given class always writes the matching tag. Logic events link other events only
 * through weak pointers, so every event they name needs a strong owner elsewhere.
 */
using System;

namespace DalnoZo.Radical {
    public partial class MusicScript {
        /// <summary>
        /// A weak pointer to the root event and a 32-bit stack size.
        /// </summary>
        [InterfaceSize(2 * 32)]
        [Name("sequence")]
        public class SequenceBlock : Block {
            /// <summary>
            /// Because this pointer is weak, the root event must be owned elsewhere, such as in one
            /// of the composition's event arrays. On load the target is narrowed to its subclass by
            /// the event tag.
            /// </summary>
            [BlockOffset(0 * 32)]
            [Name("root_event")]
            public WeakReferenceInterface<SequenceEventBlock> RootEvent;

            /// <summary>
            /// A plain 32-bit number written in place. Nothing here checks it against the events.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("stack_size")]
            public UInt32Interface StackSize;

            public SequenceBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The script is taken from RootEvent, so that argument must be non-null even when it
            /// points at nothing.
            /// </summary>
            public SequenceBlock(WeakReferenceInterface<SequenceEventBlock> RootEvent, UInt32Interface StackSize) : base(RootEvent.MusicScript) {
                this.RootEvent = RootEvent;
                this.StackSize = StackSize;
            }
        }

        /// <summary>
        /// The 32-bit tag at offset 0 decides which concrete event block the data is. Each
        /// subclass's fields start at bit 32.
        /// </summary>
        [InterfaceSize(1 * 32)]
        [Name("sequence_event")]
        public class SequenceEventBlock : Block {
            /// <summary>
            /// 0 * 8 and 0 * 32 both give offset 0, the start of the block.
            /// </summary>
            [BlockOffset(0 * 8)]
            [Name("type")]
            public TypeInterface Type;

            public SequenceEventBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// Writing constructor, called by each subclass with the tag that subclass uses.
            /// </summary>
            public SequenceEventBlock(TypeInterface Type) : base(Type.MusicScript) {
                this.Type = Type;
            }

            /// <summary>
            /// Loading through the base class picks the subclass by the tag. An unknown tag leaves
            /// the generic block.
            /// </summary>
            public override Interface GetThis() {
                // There is one case per enum member, eighteen in all. Each asks the shared Value
                // for the subclass view with this block's declaring interface. For example a
                // stored tag of 15 yields the EventLogicAndBlock view.
                switch (Type.Value) {
                    case Types.Clip:          return GetOtherInterface<EventClipBlock>();
                    case Types.Stream:        return GetOtherInterface<EventStreamBlock>();
                    case Types.Silence:       return GetOtherInterface<EventSilenceBlock>();
                    case Types.VarVolume:     return GetOtherInterface<EventVarVolumeBlock>();
                    case Types.VarPitch:      return GetOtherInterface<EventVarPitchBlock>();
                    case Types.VarVolumeRandMin:   return GetOtherInterface<EventVarVolumeRandMinBlock>();
                    case Types.VarVolumeRandMax:   return GetOtherInterface<EventVarVolumeRandMaxBlock>();
                    case Types.VarPitchRandMin:    return GetOtherInterface<EventVarPitchRandMinBlock>();
                    case Types.VarPitchRandMax:    return GetOtherInterface<EventVarPitchRandMaxBlock>();
                    case Types.VarAuxGain:         return GetOtherInterface<EventVarAuxGainBlock>();
                    case Types.VarPositional:      return GetOtherInterface<EventVarPositionalBlock>();
                    case Types.VarPosFallOff:      return GetOtherInterface<EventVarPosFallOffBlock>();
                    case Types.VarPosDistMin:      return GetOtherInterface<EventVarPosDistMinBlock>();
                    case Types.VarPosDistMax:      return GetOtherInterface<EventVarPosDistMaxBlock>();
                    case Types.Callback:      return GetOtherInterface<EventCallbackBlock>();
                    case Types.LogicAnd:      return GetOtherInterface<EventLogicAndBlock>();
                    case Types.LogicOr:       return GetOtherInterface<EventLogicOrBlock>();
                    case Types.LogicRepeat:   return GetOtherInterface<EventLogicRepeatBlock>();

                    // A tag of 18 or more reaches this branch and keeps the 32-bit generic block,
                    // which has only the tag.
                    default: {
                        return base.GetThis();
                    }
                }
            }

            /// <summary>
            /// These values are the 32-bit tag stored in the file, so their order must not change.
            /// </summary>
            public enum Types : uint {
                /// <summary>
                /// The members are numbered implicitly from 0, so Clip is 0, LogicAnd is 15 and
                /// LogicRepeat is 17.
                /// </summary>
                Clip,
                Stream,
                Silence,
                VarVolume,
                VarPitch,
                VarVolumeRandMin,
                VarVolumeRandMax,
                VarPitchRandMin,
                VarPitchRandMax,
                VarAuxGain,
                VarPositional,
                VarPosFallOff,
                VarPosDistMin,
                VarPosDistMax,
                Callback,
                LogicAnd,
                LogicOr,
                LogicRepeat,
            }

            /// <summary>
            /// One 32-bit word. The project maps this type to the uint32 type block, so the type
            /// table describes it as a plain number.
            /// </summary>
            [InterfaceSize(32)]
            public class TypeInterface : Interface {
                public Types Value;

                public override string ToString() {
                    return Value.ToString();
                }

                public TypeInterface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
                public TypeInterface(MusicScript MusicScript, Types Value) : base(MusicScript) {
                    this.Value = Value;
                }

                /// <summary>
                /// Reads 4 bytes at the bit address divided by 8. For example a tag at bit 256 is
                /// read from bytes 32 to 35.
                /// </summary>
                public override void Load() {
                    MusicScript.Seek(Address);
                    Value = (Types)MusicScript.DataReader.ReadUInt32();
                }

                public static implicit operator Types(TypeInterface TypeInterface) {
                    return TypeInterface.Value;
                }

                /// <summary>
                /// Writes the tag back as a raw 32-bit number, so an unnamed tag read from a file
                /// survives a save.
                /// </summary>
                public override void Write() {
                    MusicScript.Seek(Address);
                    MusicScript.DataWriter.Write((uint)Value);
                }
            }
        }

        /// <summary>
        /// The block is 64 bits: the tag at 0 and a weak clip pointer at 32.
        /// </summary>
        [InterfaceSize(2 * 32)]
        [Name("event_clip")]
        public class EventClipBlock : SequenceEventBlock {
            /// <summary>
            /// Because this pointer is weak, the ClipBlock must be in the composition's Clips array
            /// or under another strong owner so that it has an address before writing.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("clip_ref")]
            public WeakReferenceInterface<ClipBlock> Clip;

            public EventClipBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// This constructor fixes the tag to Clip. The script comes from the Clip argument, so
            /// that argument must be non-null.
            /// </summary>
            public EventClipBlock(WeakReferenceInterface<ClipBlock> Clip) : base(new TypeInterface(Clip.MusicScript, Types.Clip)) {
                this.Clip = Clip;
            }

            /// <summary>
            /// The tag already matches this class, so returning this stops the narrowing and the
            /// reference keeps this object.
            /// </summary>
            public override Interface GetThis() {
                return this;
            }
        }

        /// <summary>
        /// The block is 64 bits: the tag and a weak pointer to a stream block.
        /// </summary>
        [InterfaceSize(2 * 32)]
        [Name("event_stream")]
        public class EventStreamBlock : SequenceEventBlock {
            /// <summary>
            /// The StreamBlock needs a strong owner, such as the composition's Streams array,
            /// before this event is written.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("stream_ref")]
            public WeakReferenceInterface<StreamBlock> Stream;

            public EventStreamBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public EventStreamBlock(WeakReferenceInterface<StreamBlock> Stream) : base(new TypeInterface(Stream.MusicScript, Types.Stream)) {
                this.Stream = Stream;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        /// <summary>
        /// The block is 96 bits: the tag, then two 32-bit floats with the min time at 32.
        /// </summary>
        [InterfaceSize(3 * 32)]
        [Name("event_silence")]
        public class EventSilenceBlock : SequenceEventBlock {
            /// <summary>
            /// Read with ReadSingle, as 4 bytes of a single-precision float.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("min_time")]
            public FloatInterface MinTime;

            /// <summary>
            /// Offset 64 is the second field after the 32-bit tag.
            /// </summary>
            [BlockOffset(2 * 32)]
            [Name("max_time")]
            public FloatInterface MaxTime;

            public EventSilenceBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The script is taken from MinTime. Both times are stored exactly as passed.
            /// </summary>
            public EventSilenceBlock(FloatInterface MinTime, FloatInterface MaxTime) : base(new TypeInterface(MinTime.MusicScript, Types.Silence)) {
                this.MinTime = MinTime;
                this.MaxTime = MaxTime;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        /// <summary>
        /// Like the pitch, random min and max, fall-off and distance events, this block is 64 bits:
        /// the tag, then one float at 32.
        /// </summary>
        [InterfaceSize(2 * 32)]
        [Name("event_var_volume")]
        public class EventVarVolumeBlock : SequenceEventBlock {
            [BlockOffset(1 * 32)]
            [Name("volume")]
            public FloatInterface Volume;

            public EventVarVolumeBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The tag is fixed to VarVolume, and the float keeps whatever value is passed.
            /// </summary>
            public EventVarVolumeBlock(FloatInterface Volume) : base(new TypeInterface(Volume.MusicScript, Types.VarVolume)) {
                this.Volume = Volume;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        [InterfaceSize(2 * 32)]
        [Name("event_var_pitch")]
        public class EventVarPitchBlock : SequenceEventBlock {
            /// <summary>
            /// Only the tag, 4 here and 3 for volume, separates this block from the volume event in
            /// the data.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("pitch")]
            public FloatInterface Pitch;

            public EventVarPitchBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public EventVarPitchBlock(FloatInterface Pitch) : base(new TypeInterface(Pitch.MusicScript, Types.VarPitch)) {
                this.Pitch = Pitch;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        [InterfaceSize(2 * 32)]
        [Name("event_var_volume_rand_min")]
        public class EventVarVolumeRandMinBlock : SequenceEventBlock {
            /// <summary>
            /// The min and max random volume values live in two separate event blocks with their
            /// own tags, 5 and 6.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("volume_rand_min")]
            public FloatInterface VolumeRandMin;

            public EventVarVolumeRandMinBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public EventVarVolumeRandMinBlock(FloatInterface VolumeRandMin) : base(new TypeInterface(VolumeRandMin.MusicScript, Types.VarVolumeRandMin)) {
                this.VolumeRandMin = VolumeRandMin;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        [InterfaceSize(2 * 32)]
        [Name("event_var_volume_rand_max")]
        public class EventVarVolumeRandMaxBlock : SequenceEventBlock {
            [BlockOffset(1 * 32)]
            [Name("volume_rand_max")]
            public FloatInterface VolumeRandMax;

            public EventVarVolumeRandMaxBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public EventVarVolumeRandMaxBlock(FloatInterface VolumeRandMax) : base(new TypeInterface(VolumeRandMax.MusicScript, Types.VarVolumeRandMax)) {
                this.VolumeRandMax = VolumeRandMax;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        [InterfaceSize(2 * 32)]
        [Name("event_var_pitch_rand_min")]
        public class EventVarPitchRandMinBlock : SequenceEventBlock {
            [BlockOffset(1 * 32)]
            [Name("pitch_rand_min")]
            public FloatInterface PitchRandMin;

            public EventVarPitchRandMinBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public EventVarPitchRandMinBlock(FloatInterface PitchRandMin) : base(new TypeInterface(PitchRandMin.MusicScript, Types.VarPitchRandMin)) {
                this.PitchRandMin = PitchRandMin;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        [InterfaceSize(2 * 32)]
        [Name("event_var_pitch_rand_max")]
        public class EventVarPitchRandMaxBlock : SequenceEventBlock {
            [BlockOffset(1 * 32)]
            [Name("pitch_rand_max")]
            public FloatInterface PitchRandMax;

            public EventVarPitchRandMaxBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public EventVarPitchRandMaxBlock(FloatInterface PitchRandMax) : base(new TypeInterface(PitchRandMax.MusicScript, Types.VarPitchRandMax)) {
                this.PitchRandMax = PitchRandMax;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        /// <summary>
        /// The block is 96 bits: the tag, a 32-bit aux number at 32 and a float gain at 64.
        /// </summary>
        [InterfaceSize(3 * 32)]
        [Name("event_var_aux_gain")]
        public class EventVarAuxGainBlock : SequenceEventBlock {
            /// <summary>
            /// A plain 32-bit integer, unlike the float fields of the other variation events.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("aux_number")]
            public UInt32Interface AuxNumber;

            [BlockOffset(2 * 32)]
            [Name("aux_gain")]
            public FloatInterface AuxGain;

            public EventVarAuxGainBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The script comes from AuxNumber, so that argument must be non-null.
            /// </summary>
            public EventVarAuxGainBlock(UInt32Interface AuxNumber, FloatInterface AuxGain) : base(new TypeInterface(AuxNumber.MusicScript, Types.VarAuxGain)) {
                this.AuxNumber = AuxNumber;
                this.AuxGain = AuxGain;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        /// <summary>
        /// 40 bits: the 32-bit tag followed by a one-byte bool.
        /// </summary>
        [InterfaceSize(32 + 8)]
        [Name("event_var_positional")]
        public class EventVarPositionalBlock : SequenceEventBlock {
            /// <summary>
            /// The one-byte bool ends the block at bit 40, so an array of these packs items 40 bits
            /// apart: item 2 of an array at 0 sits at 64 + 80 = 144, which is still a whole byte.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("positional")]
            public BoolInterface Positional;

            public EventVarPositionalBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public EventVarPositionalBlock(BoolInterface Positional) : base(new TypeInterface(Positional.MusicScript, Types.VarPositional)) {
                this.Positional = Positional;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        [InterfaceSize(2 * 32)]
        [Name("event_var_pos_fall_off")]
        public class EventVarPosFallOffBlock : SequenceEventBlock {
            /// <summary>
            /// One float at 32, with the tag set to 11.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("pos_fall_off")]
            public FloatInterface PosFallOff;

            public EventVarPosFallOffBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public EventVarPosFallOffBlock(FloatInterface PosFallOff) : base(new TypeInterface(PosFallOff.MusicScript, Types.VarPosFallOff)) {
                this.PosFallOff = PosFallOff;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        [InterfaceSize(2 * 32)]
        [Name("event_var_pos_dist_min")]
        public class EventVarPosDistMinBlock : SequenceEventBlock {
            /// <summary>
            /// The distance min and max are separate events, tags 12 and 13, each with one float.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("pos_dist_min")]
            public FloatInterface PosDistMin;

            public EventVarPosDistMinBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public EventVarPosDistMinBlock(FloatInterface PosDistMin) : base(new TypeInterface(PosDistMin.MusicScript, Types.VarPosDistMin)) {
                this.PosDistMin = PosDistMin;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        [InterfaceSize(2 * 32)]
        [Name("event_var_pos_dist_max")]
        public class EventVarPosDistMaxBlock : SequenceEventBlock {
            [BlockOffset(1 * 32)]
            [Name("pos_dist_max")]
            public FloatInterface PosDistMax;

            public EventVarPosDistMaxBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public EventVarPosDistMaxBlock(FloatInterface PosDistMax) : base(new TypeInterface(PosDistMax.MusicScript, Types.VarPosDistMax)) {
                this.PosDistMax = PosDistMax;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        /// <summary>
        /// The block is 64 bits: the tag and a strong pointer to the callback name string.
        /// </summary>
        [InterfaceSize(2 * 32)]
        [Name("event_callback")]
        public class EventCallbackBlock : SequenceEventBlock {
            /// <summary>
            /// Because the pointer is strong, the string is laid out as its own block when this
            /// event is laid out. A 5-character ASCII name takes 48 bits with its terminator.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("callback_name")]
            public StrongReferenceInterface<StringInterface> CallbackName;

            public EventCallbackBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public EventCallbackBlock(StrongReferenceInterface<StringInterface> CallbackName) : base(new TypeInterface(CallbackName.MusicScript, Types.Callback)) {
                this.CallbackName = CallbackName;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        [InterfaceSize(2 * 32)]
        [Name("event_logic_and")]
        public class EventLogicAndBlock : SequenceEventBlock {
            /// <summary>
            /// A strong pointer to an array owned by this event, whose items are 32-bit weak
            /// pointers to other events. An array of 3 events takes 64 + 3 * 32 = 160 bits.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("events")]
            public StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<SequenceEventBlock>>> Events;

            public EventLogicAndBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// Starts with an empty events array, and callers add weak pointers to it. Each event
            /// it points at must be owned by a strong pointer, or writing that weak pointer throws.
            /// </summary>
            public EventLogicAndBlock(MusicScript MusicScript) : base(new TypeInterface(MusicScript, Types.LogicAnd)) {
                Events = new StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<SequenceEventBlock>>>(new ArrayInterface<WeakReferenceInterface<SequenceEventBlock>>(MusicScript));
            }

            public override Interface GetThis() {
                return this;
            }
        }

        [InterfaceSize(2 * 32)]
        [Name("event_logic_or")]
        public class EventLogicOrBlock : SequenceEventBlock {
            /// <summary>
            /// Same layout as the and-event. Only the tag, 16 instead of 15, tells the two apart.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("events")]
            public StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<SequenceEventBlock>>> Events;

            public EventLogicOrBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// Also starts empty. Each array item is sized at 32 bits, taken from the weak pointer
            /// type's inherited InterfaceSize.
            /// </summary>
            public EventLogicOrBlock(MusicScript MusicScript) : base(new TypeInterface(MusicScript, Types.LogicOr)) {
                Events = new StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<SequenceEventBlock>>>(new ArrayInterface<WeakReferenceInterface<SequenceEventBlock>>(MusicScript));
            }

            public override Interface GetThis() {
                return this;
            }
        }

        /// <summary>
        /// The layout is 128 bits: the tag, then the min count at 32, the max count at 64 and the
        /// repeated event at 96.
        /// </summary>
        [InterfaceSize(4 * 32)]
        [Name("event_logic_repeat")]
        public class EventLogicRepeatBlock : SequenceEventBlock {
            /// <summary>
            /// The min and max counts are stored as two separate 32-bit numbers.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("min_times")]
            public UInt32Interface MinTimes;

            [BlockOffset(2 * 32)]
            [Name("max_times")]
            public UInt32Interface MaxTimes;

            /// <summary>
            /// Because this pointer is weak, the repeated event needs its own strong owner. It may
            /// be any event subclass, narrowed by tag on load.
            /// </summary>
            [BlockOffset(3 * 32)]
            [Name("event_ref")]
            public WeakReferenceInterface<SequenceEventBlock> Event;

            public EventLogicRepeatBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The script comes from MinTimes, and the tag is fixed to LogicRepeat.
            /// </summary>
            public EventLogicRepeatBlock(UInt32Interface MinTimes, UInt32Interface MaxTimes, WeakReferenceInterface<SequenceEventBlock> Event) : base(new TypeInterface(MinTimes.MusicScript, Types.LogicRepeat)) {
                this.MinTimes = MinTimes;
                this.MaxTimes = MaxTimes;
                this.Event = Event;
            }

            public override Interface GetThis() {
                return this;
            }
        }
    }
}
