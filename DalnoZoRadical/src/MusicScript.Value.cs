/*
 * Represents one address in the image together with every typed view of it, so different interface
 * types over the same bits stay linked and move together when the address changes.
 */
using System;
using System.Collections.Generic;

namespace DalnoZo.Radical {
    public partial class MusicScript {
        public class Value {
            public MusicScript MusicScript;
            public uint Address;

            /// <summary>
            /// Keyed by the type each view was requested as or built as.
            /// </summary>
            public Dictionary<Type, Interface> Interfaces = new Dictionary<Type, Interface>();

            /// <summary>
            /// ReferenceInterface.Load fills these lists with the references found pointing at this
            /// address.
            /// </summary>
            public List<BaseReferenceInterface> StrongReferences = new List<BaseReferenceInterface>();
            public List<BaseReferenceInterface> WeakReferences = new List<BaseReferenceInterface>();

            public Value(MusicScript MusicScript, uint Address) {
                this.MusicScript = MusicScript;
                this.Address = Address;
            }

            /// <summary>
            /// Returns an existing view when one was stored under exactly this type or is
            /// assignable to it; otherwise it builds one through the three-argument constructor and
            /// loads it. Example: asking for Interface at an address that already has a
            /// StringInterface returns that StringInterface. A reused view takes the given
            /// declaring interface if it has none, and a declaring interface at a different address
            /// throws.
            /// </summary>
            public Interface GetInterface(Type Type, Interface DeclaringInterface) {
                Interface Interface;
                if (Interfaces.TryGetValue(Type, out Interface)) {
                    if (DeclaringInterface != null) {
                        if (Interface.DeclaringInterface == null) {
                            Interface.DeclaringInterface = DeclaringInterface;
                        } else if (DeclaringInterface.Address != Interface.DeclaringInterface.Address) {
                            throw new InvalidOperationException();
                        }
                    }

                    return Interface;
                }

                foreach (Interface ChildInterface in Interfaces.Values) {
                    if (Type.IsAssignableFrom(ChildInterface.GetType())) {
                        Interface = ChildInterface;

                        if (Interface.DeclaringInterface == null) {
                            Interface.DeclaringInterface = DeclaringInterface;
                        } else if (DeclaringInterface != null && DeclaringInterface.Address != Interface.DeclaringInterface.Address) {
                            throw new InvalidOperationException();
                        }

                        return Interface;
                    }
                }

                // For a type without the three-argument constructor, GetConstructor returns null.
                Interface = (Interface)Type.GetConstructor(new Type[] { typeof(MusicScript), typeof(Value), typeof(Interface) }).Invoke(new object[] { MusicScript, this, DeclaringInterface });
                // Registered before Load, so a reference cycle that leads back to this address
                // during loading finds this view instead of building and loading another one.
                Interfaces.Add(Type, Interface);
                Interface.Load();

                return Interface;
            }

            public T GetInterface<T>(Interface DeclaringInterface) where T : Interface {
                return (T)GetInterface(typeof(T), DeclaringInterface);
            }

            public override string ToString() {
                return "0x" + Address.ToString("X");
            }
        }
    }
}
