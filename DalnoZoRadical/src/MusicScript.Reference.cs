/*
 * Records, by its bit address, one pointer slot that the file's reference table lists or that
 * layout registers, together with the target it holds. Only one reference interface may bind to
 * it, and a target already recorded must match the bound interface's target.
 */
using System;

namespace DalnoZo.Radical {
    public partial class MusicScript {
        public class Reference {
            public uint Address;
            public BaseReferenceInterface Interface;

            /// <summary>
            /// NullAddress until an interface binds, or until MusicScript.Load reads the target
            /// straight from the slot.
            /// </summary>
            public uint TargetAddress = NullAddress;

            public Reference(uint Address) {
                this.Address = Address;
            }

            public void Set(BaseReferenceInterface Interface) {
                if (this.Interface != null) {
                    throw new InvalidOperationException();
                }

                this.Interface = Interface;

                if (TargetAddress != NullAddress && Interface.TargetAddress != TargetAddress) {
                    throw new InvalidOperationException();
                }

                TargetAddress = Interface.TargetAddress;
            }

            public override string ToString() {
                return "0x" + Address.ToString("X");
            }
        }
    }
}
