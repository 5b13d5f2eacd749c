/*
 * Describes the action blocks of a music script: a 32-bit action tag, five tag-selected subclasses
 * that carry region or layer fields after the tag, and a 32-bit resume-type value used by the
 * region actions. On load the generic ActionBlock is read first, and a reference then narrows it
 * through GetThis to the subclass view of the same shared Value, which covers the tag and every
 * field after it. For writing, each subclass constructor builds its own TypeInterface with the
 * matching tag, so the tag in the data always follows the class that was built.
 */
using System;

namespace DalnoZo.Radical {
    public partial class MusicScript {
        /// <summary>
        /// The 32-bit tag at offset 0 selects the concrete action. Each subclass's fields start at
        /// bit 32.
        /// </summary>
        [InterfaceSize(1 * 32)]
        [Name("action")]
        public class ActionBlock : Block {
            /// <summary>
            /// Offset 0 is shared with every subclass, because Block.Load and Block.SetAddresses
            /// walk inherited public fields as well.
            /// </summary>
            [BlockOffset(0 * 32)]
            [Name("type")]
            public TypeInterface Type;

            /// <summary>
            /// Prints the tag's enum name, or its plain number when the stored value has no name.
            /// </summary>
            public override string ToString() {
                return Type.ToString();
            }

            /// <summary>
            /// Used when reading: the block wraps an existing addressed Value, and Load fills its
            /// fields rather than this constructor.
            /// </summary>
            public ActionBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// Used when building data for writing: the block gets a new unaddressed Value from the
            /// tag's MusicScript, and it takes its address later during layout.
            /// </summary>
            public ActionBlock(TypeInterface Type) : base(Type.MusicScript) {
                this.Type = Type;
            }

            /// <summary>
            /// Only the five listed tags map to a subclass. RandStateActionBlock is not reached
            /// from here, so other tags keep the generic block.
            /// </summary>
            public override Interface GetThis() {
                // Each case asks the same shared Value for the subclass view and passes on this
                // block's declaring interface, so the subclass reads its fields at the same
                // address. For example a stored tag of 2 gives the PlayRegionActionBlock view.
                switch (Type.Value) {
                    case Types.PushRegion: return GetOtherInterface<PushRegionActionBlock>();
                    case Types.PopRegion: return GetOtherInterface<PopRegionActionBlock>();
                    case Types.PlayRegion: return GetOtherInterface<PlayRegionActionBlock>();
                    case Types.StartLayer: return GetOtherInterface<StartLayerActionBlock>();
                    case Types.StopLayer: return GetOtherInterface<StopLayerActionBlock>();

                    // A tag above 4 lands here because the cast in TypeInterface.Load keeps any
                    // 32-bit number, and the result stays this 32-bit generic block that holds
                    // only the tag.
                    default: {
                        return base.GetThis();
                    }
                }
            }

            /// <summary>
            /// These values are the 32-bit tag stored in the file, so their order must not change.
            /// </summary>
            public enum Types : uint {
                PushRegion,
                PopRegion,
                PlayRegion,
                StartLayer,
                StopLayer,
            }

            /// <summary>
            /// The tag is a whole 32-bit word, so it fills exactly the 32 bits that ActionBlock
            /// reserves at offset 0.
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
                /// Reads 4 bytes at the bit address divided by 8. For example address 288 reads
                /// bytes 36 to 39.
                /// </summary>
                public override void Load() {
                    MusicScript.Seek(Address);
                    Value = (Types)MusicScript.DataReader.ReadUInt32();
                }

                public static implicit operator Types(TypeInterface TypeInterface) {
                    return TypeInterface.Value;
                }

                /// <summary>
                /// Writes the raw number back, so a loaded tag survives a save unchanged, even one
                /// that has no enum name.
                /// </summary>
                public override void Write() {
                    MusicScript.Seek(Address);
                    MusicScript.DataWriter.Write((uint)Value);
                }
            }
        }

        /// <summary>
        /// Declared outside ActionBlock because both push and play region actions use it. The
        /// project maps this type to the uint32 type block.
        /// </summary>
        [InterfaceSize(32)]
        public class RegionResumeTypeInterface : Interface {
            public RegionResumeType Value;

            public override string ToString() {
                return Value.ToString();
            }

            public RegionResumeTypeInterface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public RegionResumeTypeInterface(MusicScript MusicScript, RegionResumeType Value) : base(MusicScript) {
                this.Value = Value;
            }

            /// <summary>
            /// Resume is stored as 0 and Restart as 1.
            /// </summary>
            public override void Load() {
                MusicScript.Seek(Address);
                Value = (RegionResumeType)MusicScript.DataReader.ReadUInt32();
            }

            public static implicit operator RegionResumeType(RegionResumeTypeInterface RegionResumeTypeInterface) {
                return RegionResumeTypeInterface.Value;
            }

            public override void Write() {
                MusicScript.Seek(Address);
                MusicScript.DataWriter.Write((uint)Value);
            }
        }

        /// <summary>
        /// Stored as a 32-bit value, and unknown values pass through the cast unchanged.
        /// </summary>
        public enum RegionResumeType : uint {
            Resume,
            Restart,
        }

        /// <summary>
        /// The block is 128 bits: the tag, then the region pointer at 32 and the two resume types
        /// at 64 and 96. In an ArrayInterface each item takes these 128 bits, so the third item of
        /// an array at address 0 starts at 64 + 2 * 128 = 320.
        /// </summary>
        [InterfaceSize(4 * 32)]
        [Name("push_region_action")]
        public class PushRegionActionBlock : ActionBlock {
            [BlockOffset(1 * 32)]
            [Name("region_ref")]
            public WeakReferenceInterface<RegionBlock> Region;

            [BlockOffset(2 * 32)]
            [Name("target_region_resume_type")]
            public RegionResumeTypeInterface TargetRegionResumeType;

            [BlockOffset(3 * 32)]
            [Name("current_region_resume_type")]
            public RegionResumeTypeInterface CurrentRegionResumeType;

            public PushRegionActionBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// Region.MusicScript supplies the script, so Region itself must be non-null even when
            /// its target is null.
            /// </summary>
            public PushRegionActionBlock(WeakReferenceInterface<RegionBlock> Region, RegionResumeTypeInterface TargetRegionResumeType, RegionResumeTypeInterface CurrentRegionResumeType) : base(new TypeInterface(Region.MusicScript, Types.PushRegion)) {
                this.Region = Region;
                this.TargetRegionResumeType = TargetRegionResumeType;
                this.CurrentRegionResumeType = CurrentRegionResumeType;
            }

            /// <summary>
            /// Returning this ends the narrowing, so a reference whose target is already this
            /// subclass keeps that object.
            /// </summary>
            public override Interface GetThis() {
                return this;
            }
        }

        [InterfaceSize(2 * 32)]
        [Name("pop_region_action")]
        public class PopRegionActionBlock : ActionBlock {
            [BlockOffset(1 * 32)]
            [Name("region_ref")]
            public WeakReferenceInterface<RegionBlock> Region;

            public PopRegionActionBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public PopRegionActionBlock(WeakReferenceInterface<RegionBlock> Region) : base(new TypeInterface(Region.MusicScript, Types.PopRegion)) {
                this.Region = Region;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        [InterfaceSize(3 * 32)]
        [Name("play_region_action")]
        public class PlayRegionActionBlock : ActionBlock {
            [BlockOffset(1 * 32)]
            [Name("region_ref")]
            public WeakReferenceInterface<RegionBlock> Region;

            [BlockOffset(2 * 32)]
            [Name("region_resume_type")]
            public RegionResumeTypeInterface RegionResumeType;

            public PlayRegionActionBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public PlayRegionActionBlock(WeakReferenceInterface<RegionBlock> Region, RegionResumeTypeInterface RegionResumeType) : base(new TypeInterface(Region.MusicScript, Types.PlayRegion)) {
                this.Region = Region;
                this.RegionResumeType = RegionResumeType;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        /// <summary>
        /// The block is 64 bits: the tag, then a strong pointer at 32 to the layer name string.
        /// </summary>
        [InterfaceSize(2 * 32)]
        [Name("start_layer_action")]
        public class StartLayerActionBlock : ActionBlock {
            [BlockOffset(1 * 32)]
            [Name("layer_name")]
            public StrongReferenceInterface<StringInterface> LayerName;

            public StartLayerActionBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public StartLayerActionBlock(StrongReferenceInterface<StringInterface> LayerName) : base(new TypeInterface(LayerName.MusicScript, Types.StartLayer)) {
                this.LayerName = LayerName;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        /// <summary>
        /// This has the same layout as the start action. Only the tag, 4 instead of 3, tells the
        /// two apart.
        /// </summary>
        [InterfaceSize(2 * 32)]
        [Name("stop_layer_action")]
        public class StopLayerActionBlock : ActionBlock {
            [BlockOffset(1 * 32)]
            [Name("layer_name")]
            public StrongReferenceInterface<StringInterface> LayerName;

            public StopLayerActionBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public StopLayerActionBlock(StrongReferenceInterface<StringInterface> LayerName) : base(new TypeInterface(LayerName.MusicScript, Types.StopLayer)) {
                this.LayerName = LayerName;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        /// <summary>
        /// No constructor for writing is provided, so this block only appears when loaded.
        /// </summary>
        [InterfaceSize(2 * 32)]
        [Name("rand_state_action")]
        public class RandStateActionBlock : ActionBlock {
            [BlockOffset(1 * 32)]
            [Name("state_ref")]
            public WeakReferenceInterface<StateBlock> State;

            public RandStateActionBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}

            public override Interface GetThis() {
                return this;
            }
        }
    }
}
