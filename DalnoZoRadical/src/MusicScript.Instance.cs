/*
 * Maps a named instance in 96 bits: a name at bit 0, an owned reference to an untyped value at bit
 * 32 and a weak reference to its type descriptor at bit 64. After the generic field loading, a
 * value whose type is the "comp" class is re-viewed as a CompositionBlock over the same Value.
 */
namespace DalnoZo.Radical {
    public partial class MusicScript {
        /// <summary>
        /// Unlike most blocks, this one carries no Name attributes on its type or its fields.
        /// </summary>
        [InterfaceSize(12 * 8)]
        public class InstanceBlock : Block, IHasName {
            [BlockOffset(0 * 8)]
            public StrongReferenceInterface<StringInterface> Name;

            [BlockOffset(4 * 8)]
            public StrongReferenceInterface<Interface> Instance;

            [BlockOffset(8 * 8)]
            public WeakReferenceInterface<TypeBlock> Type;

            public override string ToString() {
                return Name.ToString();
            }

            StrongReferenceInterface<StringInterface> IHasName.GetName() {
                return Name;
            }

            public InstanceBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public InstanceBlock(StrongReferenceInterface<StringInterface> Name, StrongReferenceInterface<Interface> Instance, WeakReferenceInterface<TypeBlock> Type) : base(Name.MusicScript) {
                this.Name = Name;
                this.Instance = Instance;
                this.Type = Type;
            }

            public override void Load() {
                base.Load();

                // The untyped target was created as a plain Interface. GetOtherInterface asks the
                // same Value for a CompositionBlock view, which Value.GetInterface builds and
                // loads if none exists yet. Type.Target must be non-null here.
                if (Type.Target.IsClass("comp")) {
                    Instance.Target = Instance.Target.GetOtherInterface<CompositionBlock>();
                }
            }
        }
    }
}
