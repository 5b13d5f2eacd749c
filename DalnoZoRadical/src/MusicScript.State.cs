/*
 * Maps a state in 64 bits: a name and an owned array of owned value names, each in its own 32-bit
 * slot. Each element of the values array is itself a 32-bit strong reference, so every value
 * string is placed apart from the array.
 */
namespace DalnoZo.Radical {
    public partial class MusicScript {
        [InterfaceSize(2 * 32)]
        [Name("state")]
        public class StateBlock : Block, IHasName {
            [BlockOffset(0 * 32)]
            [Name("name")]
            public StrongReferenceInterface<StringInterface> Name;

            [BlockOffset(1 * 32)]
            [Name("values")]
            public StrongReferenceInterface<ArrayInterface<StrongReferenceInterface<StringInterface>>> Values;

            public override string ToString() {
                return Name.ToString();
            }

            StrongReferenceInterface<StringInterface> IHasName.GetName() {
                return Name;
            }

            public StateBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// Starts with an empty value list.
            /// </summary>
            public StateBlock(StrongReferenceInterface<StringInterface> Name) : base(Name.MusicScript) {
                this.Name = Name;
                Values = new StrongReferenceInterface<ArrayInterface<StrongReferenceInterface<StringInterface>>>(new ArrayInterface<StrongReferenceInterface<StringInterface>>(Name.MusicScript));
            }
        }
    }
}
