/*
 * Maps a node of a group tree in seven 32-bit slots at bits 0 to 192: a name, owned child groups,
 * weak lists of streams, clips and regions, a weak parent link and a depth number. Children sit
 * inline in an owned array, so laying out a group lays out its whole subtree, while the parent
 * link only points back.
 */
namespace DalnoZo.Radical {
    public partial class MusicScript {
        [InterfaceSize(7 * 32)]
        [Name("group")]
        public class GroupBlock : Block, IHasName {
            [BlockOffset(0 * 32)]
            [Name("name")]
            public StrongReferenceInterface<StringInterface> Name;

            /// <summary>
            /// The elements are GroupBlock values themselves, 224 bits each, placed back to back
            /// after the array's 64-bit header.
            /// </summary>
            [BlockOffset(1 * 32)]
            [Name("children")]
            public StrongReferenceInterface<ArrayInterface<GroupBlock>> Children;

            [BlockOffset(2 * 32)]
            [Name("stream_refs")]
            public StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<StreamBlock>>> Streams;

            [BlockOffset(3 * 32)]
            [Name("clip_refs")]
            public StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<ClipBlock>>> Clips;

            [BlockOffset(4 * 32)]
            [Name("region_refs")]
            public StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<RegionBlock>>> Regions;

            /// <summary>
            /// Weak, so before Write runs the parent must already have been placed by some other
            /// owner.
            /// </summary>
            [BlockOffset(5 * 32)]
            [Name("parent_ref")]
            public WeakReferenceInterface<GroupBlock> Parent;

            /// <summary>
            /// Stored inline at bit 192, which ends the block at 224.
            /// </summary>
            [BlockOffset(6 * 32)]
            [Name("tree_depth")]
            public UInt32Interface TreeDepth;

            public override string ToString() {
                return Name.ToString();
            }

            StrongReferenceInterface<StringInterface> IHasName.GetName() {
                return Name;
            }

            public GroupBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// Each list starts as a new, empty, owned array. The parent and depth are taken as
            /// given, and nothing here checks the depth against the parent's.
            /// </summary>
            public GroupBlock(StrongReferenceInterface<StringInterface> Name, WeakReferenceInterface<GroupBlock> Parent, UInt32Interface TreeDepth) : base(Name.MusicScript) {
                this.Name = Name;
                Children = new StrongReferenceInterface<ArrayInterface<GroupBlock>>(new ArrayInterface<GroupBlock>(Name.MusicScript));
                Streams = new StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<StreamBlock>>>(new ArrayInterface<WeakReferenceInterface<StreamBlock>>(Name.MusicScript));
                Clips = new StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<ClipBlock>>>(new ArrayInterface<WeakReferenceInterface<ClipBlock>>(Name.MusicScript));
                Regions = new StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<RegionBlock>>>(new ArrayInterface<WeakReferenceInterface<RegionBlock>>(Name.MusicScript));
                this.Parent = Parent;
                this.TreeDepth = TreeDepth;
            }
        }
    }
}
