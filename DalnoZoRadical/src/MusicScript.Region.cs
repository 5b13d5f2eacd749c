/*
 * Maps a region in five 32-bit slots, 160 bits in all: a name, an owned list of weak layer
 * references, weak links to an exit region and a group, and a 32-bit float volume. The exit-region
 * and group links are weak, so the regions and groups they point to must be owned and placed
 * elsewhere before writing.
 */
namespace DalnoZo.Radical {
    public partial class MusicScript {
        [InterfaceSize(5 * 32)]
        [Name("region")]
        public class RegionBlock : Block, IHasName {
            [BlockOffset(0 * 32)]
            [Name("name")]
            public StrongReferenceInterface<StringInterface> Name;

            [BlockOffset(1 * 32)]
            [Name("layer_refs")]
            public StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<LayerBlock>>> Layers;

            [BlockOffset(2 * 32)]
            [Name("exit_region_ref")]
            public WeakReferenceInterface<RegionBlock> ExitRegion;

            [BlockOffset(3 * 32)]
            [Name("group_ref")]
            public WeakReferenceInterface<GroupBlock> Group;

            [BlockOffset(4 * 32)]
            [Name("volume")]
            public FloatInterface Volume;

            public override string ToString() {
                return Name.ToString();
            }

            StrongReferenceInterface<StringInterface> IHasName.GetName() {
                return Name;
            }

            public RegionBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The layer list starts empty. The other parts are taken as given, and their targets
            /// may be null, which writes NullAddress.
            /// </summary>
            public RegionBlock(StrongReferenceInterface<StringInterface> Name, WeakReferenceInterface<RegionBlock> ExitRegion, WeakReferenceInterface<GroupBlock> Group, FloatInterface Volume) : base(Name.MusicScript) {
                this.Name = Name;
                Layers = new StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<LayerBlock>>>(new ArrayInterface<WeakReferenceInterface<LayerBlock>>(Name.MusicScript));
                this.ExitRegion = ExitRegion;
                this.Group = Group;
                this.Volume = Volume;
            }
        }
    }
}
