/*
 * Describes two block layouts whose addresses are in bits. The event matrix is one 32-bit strong
 * reference to an array of weak state references. The event keeps its name, its action lists and
 * its matrix reference in three 32-bit slots at bits 0, 32 and 64 of its 96. Both follow the
 * shared Block pattern: the three-argument constructor is the load path used by
 * Value.GetInterface, and the other builds a fresh, unplaced block whose arrays start empty.
 */
using System;
using System.Collections.Generic;

namespace DalnoZo.Radical {
    public partial class MusicScript {
        /// <summary>
        /// 32 bits, which is exactly the one reference slot at offset 0.
        /// </summary>
        [InterfaceSize(4 * 8)]
        [Name("event_matrix")]
        public class EventMatrixBlock : Block {
            [BlockOffset(0 * 8)]
            [Name("state_ref_array")]
            public StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<StateBlock>>> States;

            public override string ToString() {
                return States.ToString();
            }

            public EventMatrixBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public EventMatrixBlock(MusicScript MusicScript) : base(MusicScript) {
                States = new StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<StateBlock>>>(new ArrayInterface<WeakReferenceInterface<StateBlock>>(MusicScript));
            }

            /// <summary>
            /// Matches only when both lists have the same length and each position holds the very
            /// same StateBlock object, compared by reference and in order; two empty lists match.
            /// </summary>
            public bool Equals(IList<StateBlock> States) {
                if (this.States.Target.Count != States.Count) {
                    return false;
                }

                for (int i = 0; i < States.Count; i++) {
                    if (this.States.Target[i].Target != States[i]) {
                        return false;
                    }
                }

                return true;
            }
        }

        [InterfaceSize(12 * 8)]
        [Name("event")]
        public class EventBlock : Block, IHasName {
            [BlockOffset(0 * 8)]
            [Name("name")]
            public StrongReferenceInterface<StringInterface> Name;

            /// <summary>
            /// A strong reference to an array whose elements are themselves strong references to
            /// arrays of weak action references. Each inner list is owned and laid out with the
            /// event, while the actions are only pointed at.
            /// </summary>
            [BlockOffset(4 * 8)]
            [Name("action_arrays")]
            public StrongReferenceInterface<ArrayInterface<StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<ActionBlock>>>>> Actions;

            [BlockOffset(8 * 8)]
            [Name("event_matrix_ref")]
            public WeakReferenceInterface<EventMatrixBlock> EventMatrix;

            public override string ToString() {
                return Name.ToString();
            }

            StrongReferenceInterface<StringInterface> IHasName.GetName() {
                return Name;
            }

            public EventBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The script is taken from the name, so the name reference must be non-null; the event
            /// matrix reference is stored as given.
            /// </summary>
            public EventBlock(StrongReferenceInterface<StringInterface> Name, WeakReferenceInterface<EventMatrixBlock> EventMatrix) : base(Name.MusicScript) {
                this.Name = Name;
                Actions = new StrongReferenceInterface<ArrayInterface<StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<ActionBlock>>>>>(new ArrayInterface<StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<ActionBlock>>>>(MusicScript));
                this.EventMatrix = EventMatrix;
            }
        }
    }
}
