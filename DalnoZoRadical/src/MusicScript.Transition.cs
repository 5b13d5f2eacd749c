/*
 * Maps two kinds of transition between regions. A fade holds weak source and target region links,
 * four 32-bit float timings and an inline beat set at bit 192, for 224 bits. A stitch holds three
 * weak region links at bits 0, 32 and 64. None of these links owns its region, so the owners must
 * place the regions before Write resolves the addresses.
 */
namespace DalnoZo.Radical {
    public partial class MusicScript {
        [InterfaceSize(7 * 32)]
        [Name("fade_transition")]
        public class FadeTransitionBlock : Block {
            [BlockOffset(0 * 32)]
            [Name("source_region_ref")]
            public WeakReferenceInterface<RegionBlock> SourceRegion;

            [BlockOffset(1 * 32)]
            [Name("target_region_ref")]
            public WeakReferenceInterface<RegionBlock> TargetRegion;

            [BlockOffset(2 * 32)]
            [Name("source_time")]
            public FloatInterface SourceTime;

            [BlockOffset(3 * 32)]
            [Name("source_start")]
            public FloatInterface SourceStart;

            [BlockOffset(4 * 32)]
            [Name("target_time")]
            public FloatInterface TargetTime;

            [BlockOffset(5 * 32)]
            [Name("target_start")]
            public FloatInterface TargetStart;

            /// <summary>
            /// Inline, so its single array slot lives inside the transition at bit 192, and its
            /// float array is placed through that slot's strong reference.
            /// </summary>
            [BlockOffset(6 * 32)]
            [Name("beat_set")]
            public BeatSetBlock BeatSet;

            public FadeTransitionBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The script is taken from SourceRegion, which must be non-null; the other parts are
            /// stored as given.
            /// </summary>
            public FadeTransitionBlock(WeakReferenceInterface<RegionBlock> SourceRegion, WeakReferenceInterface<RegionBlock> TargetRegion, FloatInterface SourceTime, FloatInterface SourceStart, FloatInterface TargetTime, FloatInterface TargetStart, BeatSetBlock BeatSet) : base(SourceRegion.MusicScript) {
                this.SourceRegion = SourceRegion;
                this.TargetRegion = TargetRegion;
                this.SourceTime = SourceTime;
                this.SourceStart = SourceStart;
                this.TargetTime = TargetTime;
                this.TargetStart = TargetStart;
                this.BeatSet = BeatSet;
            }
        }

        [InterfaceSize(3 * 32)]
        [Name("stitch_transition")]
        public class StitchTransitionBlock : Block {
            [BlockOffset(0 * 32)]
            [Name("source_region_ref")]
            public WeakReferenceInterface<RegionBlock> SourceRegion;

            [BlockOffset(1 * 32)]
            [Name("target_region_ref")]
            public WeakReferenceInterface<RegionBlock> TargetRegion;

            [BlockOffset(2 * 32)]
            [Name("transition_region_ref")]
            public WeakReferenceInterface<RegionBlock> TransitionRegion;

            public StitchTransitionBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The script is taken from SourceRegion, so that reference must be non-null.
            /// </summary>
            public StitchTransitionBlock(WeakReferenceInterface<RegionBlock> SourceRegion, WeakReferenceInterface<RegionBlock> TargetRegion, WeakReferenceInterface<RegionBlock> TransitionRegion) : base(SourceRegion.MusicScript) {
                this.SourceRegion = SourceRegion;
                this.TargetRegion = TargetRegion;
                this.TransitionRegion = TransitionRegion;
            }
        }
    }
}
