/*
 * Maps typed objects onto a binary image whose addresses are in bits, using reflection. Each
 * Interface is one typed view of a Value, and the Value owns the address. Block subclasses declare
 * public fields tagged with BlockOffsetAttribute, and Load, SetAddresses and Write walk those
 * fields by reflection. Primitives read and write their own bits, references hold a 32-bit target
 * address, and the two array kinds store a count header followed by their elements. Saving needs
 * SetAddresses over the whole graph before any Write, because a reference can write its target's
 * address only once the target is placed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DalnoZo.Radical {
    public partial class MusicScript {
        /// <summary>
        /// Marks a field's position inside its enclosing block, in bits from the block's start; the
        /// Block walkers ignore fields without it.
        /// </summary>
        public class BlockOffsetAttribute : Attribute {
            public uint Offset;

            public BlockOffsetAttribute(uint Offset) {
                this.Offset = Offset;
            }

            /// <summary>
            /// Returns the first matching attribute's offset, or null when the field has none; a
            /// caller that applies .Value to a null result gets InvalidOperationException.
            /// </summary>
            public static uint? Get(FieldInfo Field) {
                BlockOffsetAttribute[] Attributes = (BlockOffsetAttribute[])Field.GetCustomAttributes(typeof(BlockOffsetAttribute), true);
                if (Attributes.Length < 1) {
                    return null;
                }
                return Attributes[0].Offset;
            }
        }

        /// <summary>
        /// Gives a type's fixed size in bits. Types whose size depends on content, such as strings
        /// and arrays, leave it off and override GetSize instead.
        /// </summary>
        class InterfaceSizeAttribute : Attribute {
            public uint Size;

            public InterfaceSizeAttribute(uint Size) {
                this.Size = Size;
            }

            public static uint? Get(Type Type) {
                // Passes inherit as true, so subclasses without an attribute of their own, such as
                // the generic reference types, pick up the 32 bits declared on
                // BaseReferenceInterface.
                InterfaceSizeAttribute[] Attributes = (InterfaceSizeAttribute[])Type.GetCustomAttributes(typeof(InterfaceSizeAttribute), true);
                if (Attributes.Length < 1) {
                    return null;
                }
                return Attributes[0].Size;
            }
        }

        /// <summary>
        /// Holds the external name of a type or field, which ProjectBlock uses when building class
        /// type descriptors.
        /// </summary>
        public class NameAttribute : Attribute {
            public string Name;

            public NameAttribute(string Name) {
                this.Name = Name;
            }

            /// <summary>
            /// Unlike the other two getters, this throws NotSupportedException instead of returning
            /// null, so every type or field that a class type describes must carry the attribute.
            /// </summary>
            public static string Get(MemberInfo Member) {
                NameAttribute[] Attributes = (NameAttribute[])Member.GetCustomAttributes(typeof(NameAttribute), true);
                if (Attributes.Length < 1) {
                    throw new NotSupportedException();
                }
                return Attributes[0].Name;
            }
        }

        /// <summary>
        /// An interface that represents a block of memory.
        /// </summary>
        public class Interface {
            /// <summary>
            /// SharedValue holds the address and the shared interfaces. Interfaces built for
            /// writing start at NullAddress until UpdateData lays them out.
            /// </summary>
            public MusicScript MusicScript;
            /// <summary>
            /// Changing its Address moves every view that shares it, including views obtained
            /// through GetOtherInterface.
            /// </summary>
            public Value SharedValue;

            /// <summary>
            /// The interface this one is embedded in, such as the block holding an inline field or
            /// the array holding an element; a top-level target has null here.
            /// </summary>
            public Interface DeclaringInterface;

            public uint Address {
                get {
                    return SharedValue.Address;
                }
            }

            /// <summary>
            /// A bare Interface, as used for untyped array elements, prints "void". Other types
            /// that do not override this print their Value, which shows the address in hexadecimal.
            /// </summary>
            public override string ToString() {
                if (GetType() == typeof(Interface)) {
                    return "void";
                }

                return SharedValue.ToString();
            }

            /// <summary>
            /// Load path: Value.GetInterface calls this constructor by reflection and registers the
            /// result itself. Every subclass must therefore keep a constructor with exactly these
            /// three parameter types.
            /// </summary>
            public Interface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) {
                this.MusicScript = MusicScript;
                SharedValue = Value;

                this.DeclaringInterface = DeclaringInterface;
            }

            /// <summary>
            /// Build path: the interface gets its own Value at NullAddress and registers itself
            /// under its runtime type. A later GetInterface on that Value then finds this object
            /// instead of making a new one.
            /// </summary>
            public Interface(MusicScript MusicScript) {
                this.MusicScript = MusicScript;
                SharedValue = new Value(this.MusicScript, NullAddress);
                DeclaringInterface = null;

                SharedValue.Interfaces.Add(GetType(), this);
            }

            /// <summary>
            /// Loads an entire block of memory.
            /// </summary>
            public virtual void Load() { }

            /// <summary>
            /// Lets a view substitute another object as a reference's target;
            /// ReferenceInterface.Load replaces its Target with whatever this returns.
            /// </summary>
            public virtual Interface GetThis() {
                return this;
            }

            /// <summary>
            /// Gets the size of the block of memory, in bits.
            /// </summary>
            public virtual uint GetSize() {
                // Reads the fixed size from the InterfaceSize attribute. A type with neither the
                // attribute nor an override throws InvalidOperationException when .Value is read
                // on the null result.
                uint? Size = InterfaceSizeAttribute.Get(GetType());
                return Size.Value;
            }

            /// <summary>
            /// Saves an entire block of memory.
            /// </summary>
            public virtual void Write() {
                // Plain interfaces cannot be written; every writable kind overrides this.
                throw new InvalidOperationException();
            }

            /// <summary>
            /// Called once this interface has an address, so that nested blocks and references can
            /// take theirs. The Value is recorded so that the next UpdateData resets it.
            /// </summary>
            public virtual void SetAddresses() {
                // Only records the Value; subclasses call this first and then place what they
                // contain.
                MusicScript.Values.Add(SharedValue);
            }

            /// <summary>
            /// Returns another typed view of the same address and keeps this interface's declaring
            /// interface, so a value loaded as one type can be reinterpreted as another.
            /// </summary>
            public T GetOtherInterface<T>() where T : Interface {
                return SharedValue.GetInterface<T>(DeclaringInterface);
            }
        }

        /// <summary>
        /// An interface that represents a block of memory composed of an entire structure.
        /// </summary>
        /// <remarks>
        /// This class relies on sub-classes to define which members are valid.
        /// It automatically manages members declared in these sub-classes if each of these members has an associated size and offset.
        /// The offset is defined using the BlockOffsetAttribute.
        /// </remarks>
        public abstract class Block : Interface {
            public Block(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public Block(MusicScript MusicScript) : base(MusicScript) {}

            /// <summary>
            /// Looks up the Value at the block's address plus the field's bit offset, then gets or
            /// loads a view of the field's declared type with this block as its declaring
            /// interface, and stores it in the field. Example: a LayerBlock at 1000 loads Volume
            /// from the Value at 1000 + 104 = 1104.
            /// </summary>
            void Load(FieldInfo Field, uint Offset) {
                Interface Interface = MusicScript.GetValue(Address + Offset).GetInterface(Field.FieldType, this);
                Field.SetValue(this, Interface);
            }

            /// <summary>
            /// For subclasses that load a single field by hand; the field must carry
            /// BlockOffsetAttribute, or .Value throws.
            /// </summary>
            protected void Load(FieldInfo Field) {
                uint? Offset = BlockOffsetAttribute.Get(Field);
                Load(Field, Offset.Value);
            }

            public override void Load() {
                // GetFields returns public fields only, so private helpers such as ProjectBlock's
                // dictionaries are never touched, and the offset check below also skips public
                // fields without a BlockOffset.
                FieldInfo[] Fields = GetType().GetFields();

                foreach (FieldInfo Field in Fields) {
                    uint? Offset = BlockOffsetAttribute.Get(Field);
                    if (Offset == null) {
                        continue;
                    }

                    Load(Field, Offset.Value);
                }
            }

            /// <summary>
            /// Writes one field through its own Write. Primitive, string, reference and array
            /// writes each seek to their own address first. A reference field writes only its
            /// 32-bit slot and leaves its target to be written separately.
            /// </summary>
            void WriteField(FieldInfo Field, uint Offset) {
                MusicScript.Seek(Offset);
                Interface Interface = (Interface)Field.GetValue(this);
                Interface.Write();
            }

            protected void WriteField(FieldInfo Field) {
                uint? Offset = BlockOffsetAttribute.Get(Field);
                WriteField(Field, Offset.Value);
            }

            /// <summary>
            /// Writes every offset-tagged field in place, so all of them must be non-null; inline
            /// sub-blocks write their own fields in turn.
            /// </summary>
            public override void Write() {
                FieldInfo[] Fields = GetType().GetFields();

                foreach (FieldInfo Field in Fields) {
                    uint? Offset = BlockOffsetAttribute.Get(Field);
                    if (Offset == null) {
                        continue;
                    }

                    WriteField(Field, Offset.Value);
                }
            }

            /// <summary>
            /// Places one inline field at the block's address plus its offset. A field that already
            /// has an address must sit exactly there, or this throws, so one object cannot be
            /// embedded in two places. The field then places its own contents.
            /// </summary>
            void SetFieldAddress(FieldInfo Field, uint Offset) {
                Interface Interface = (Interface)Field.GetValue(this);
                if (Interface.Address != NullAddress && Interface.Address != Address + Offset) {
                    throw new InvalidOperationException();
                }

                Interface.SharedValue.Address = Address + Offset;
                Interface.SetAddresses();
            }

            protected void SetFieldAddress(FieldInfo Field) {
                uint? Offset = BlockOffsetAttribute.Get(Field);
                SetFieldAddress(Field, Offset.Value);
            }

            /// <summary>
            /// Records this block's Value and then places each tagged field. The block itself must
            /// already hold its address, given by SetAddress or by an enclosing block or array.
            /// </summary>
            public override void SetAddresses() {
                base.SetAddresses();

                FieldInfo[] Fields = GetType().GetFields();

                foreach (FieldInfo Field in Fields) {
                    uint? Offset = BlockOffsetAttribute.Get(Field);
                    if (Offset == null) {
                        continue;
                    }

                    SetFieldAddress(Field, Offset.Value);
                }
            }
        }

        /// <summary>
        /// A 32-bit unsigned value read and written in place through BinaryReader and BinaryWriter,
        /// which use little-endian order.
        /// </summary>
        [InterfaceSize(32)]
        public class UInt32Interface : Interface {
            public uint Value;

            public override string ToString() {
                return Value.ToString();
            }

            public UInt32Interface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public UInt32Interface(MusicScript MusicScript, uint Value) : base(MusicScript) {
                this.Value = Value;
            }

            public override void Load() {
                MusicScript.Seek(Address);
                Value = MusicScript.DataReader.ReadUInt32();
            }

            public static implicit operator uint(UInt32Interface UInt32Interface) {
                return UInt32Interface.Value;
            }

            public override void Write() {
                MusicScript.Seek(Address);
                MusicScript.DataWriter.Write(Value);
            }
        }

        /// <summary>
        /// A 32-bit IEEE single-precision value stored in place.
        /// </summary>
        [InterfaceSize(32)]
        public class FloatInterface : Interface {
            public float Value;

            public override string ToString() {
                return Value.ToString();
            }

            public FloatInterface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public FloatInterface(MusicScript MusicScript, float Value) : base(MusicScript) {
                this.Value = Value;
            }

            public override void Load() {
                MusicScript.Seek(Address);
                Value = MusicScript.DataReader.ReadSingle();
            }

            public static implicit operator float(FloatInterface FloatInterface) {
                return FloatInterface.Value;
            }

            public override void Write() {
                MusicScript.Seek(Address);
                MusicScript.DataWriter.Write(Value);
            }
        }

        /// <summary>
        /// One byte: any nonzero byte loads as true, and Write emits 1 or 0.
        /// </summary>
        [InterfaceSize(8)]
        public class BoolInterface : Interface {
            public bool Value;

            public override string ToString() {
                return Value.ToString();
            }

            public BoolInterface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public BoolInterface(MusicScript MusicScript, bool Value) : base(MusicScript) {
                this.Value = Value;
            }

            public override void Load() {
                MusicScript.Seek(Address);
                Value = MusicScript.DataReader.ReadByte() != 0;
            }

            public static implicit operator bool(BoolInterface BoolInterface) {
                return BoolInterface.Value;
            }

            public override void Write() {
                MusicScript.Seek(Address);
                MusicScript.DataWriter.Write(Value ? (byte)1 : (byte)0);
            }
        }

        /// <summary>
        /// One raw byte exposed as a number; ToString prints the number, not a character.
        /// </summary>
        [InterfaceSize(8)]
        public class CharInterface : Interface {
            public byte Value;

            public override string ToString() {
                return Value.ToString();
            }

            public CharInterface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public CharInterface(MusicScript MusicScript, byte Value) : base(MusicScript) {
                this.Value = Value;
            }

            public override void Load() {
                MusicScript.Seek(Address);
                Value = MusicScript.DataReader.ReadByte();
            }

            public static implicit operator byte(CharInterface CharInterface) {
                return CharInterface.Value;
            }

            public override void Write() {
                MusicScript.Seek(Address);
                MusicScript.DataWriter.Write(Value);
            }
        }

        /// <summary>
        /// A zero-terminated ASCII string; it has no fixed size attribute, so its size comes from
        /// its content.
        /// </summary>
        public class StringInterface : Interface {
            public string String;

            public override string ToString() {
                return String;
            }

            public StringInterface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public StringInterface(MusicScript MusicScript, string String) : base(MusicScript) {
                this.String = String;
            }

            public override void Load() {
                MusicScript.Seek(Address);
                // Reads bytes up to the first zero byte; under Encoding.ASCII, bytes above 127
                // decode as '?'.
                String = MusicScript.ReadString(MusicScript.DataReader);
            }

            public static implicit operator string(StringInterface StringInterface) {
                return StringInterface.String;
            }

            public override uint GetSize() {
                // The size in bits includes the terminator: "abc" is 3 bytes plus one zero byte,
                // so 4 * 8 = 32 bits.
                return (uint)(MusicScript.GetStringByteCount(String) * 8);
            }

            public override void Write() {
                MusicScript.Seek(Address);
                // GetStringBytes appends the terminator, so this writes exactly the bytes that
                // GetSize counts.
                MusicScript.DataWriter.Write(MusicScript.GetStringBytes(String));
            }
        }

        /// <summary>
        /// A 32-bit slot that holds the bit address of another value, or NullAddress for none.
        /// </summary>
        [InterfaceSize(32)]
        public abstract class BaseReferenceInterface : Interface {
            /// <summary>
            /// The raw address read from the slot or about to be written to it. After ClearData it
            /// is NullAddress until Write copies it from the target.
            /// </summary>
            public uint TargetAddress;

            /// <summary>
            /// The reference-table entry bound to this slot, if the file's table listed this slot's
            /// address.
            /// </summary>
            public Reference Reference;

            public override string ToString() {
                Interface Interface = GetTarget();

                if (Interface == null) {
                    return "null";
                }

                return Interface.ToString();
            }

            public BaseReferenceInterface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public BaseReferenceInterface(MusicScript MusicScript) : base(MusicScript) {
                TargetAddress = NullAddress;
            }

            /// <summary>
            /// Reads the slot. For a non-null target it looks up the table entry keyed by this
            /// slot's own address and binds it. A slot missing from the table leaves Reference
            /// null, because TryGetValue sets its out argument on failure, and a second binding
            /// throws inside Reference.Set.
            /// </summary>
            public override void Load() {
                MusicScript.Seek(Address);
                TargetAddress = MusicScript.DataReader.ReadUInt32();

                if (TargetAddress != NullAddress) {
                    if (MusicScript.ReferencesByAddress.TryGetValue(Address, out Reference)) {
                        Reference.Set(this);
                    }
                } else {
                    Reference = null;
                }
            }

            public abstract Interface GetTarget();

            public abstract bool IsStrong();

            public override void Write() {
                MusicScript.Seek(Address);
                MusicScript.DataWriter.Write(TargetAddress);
            }
        }

        /// <summary>
        /// A typed reference: loading resolves the target, and writing derives the slot's value
        /// from where the target was placed.
        /// </summary>
        public abstract class ReferenceInterface<T> : BaseReferenceInterface where T : Interface {
            public T Target;

            public ReferenceInterface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public ReferenceInterface(MusicScript MusicScript, T Target) : base(MusicScript) {
                this.Target = Target;
            }
            public ReferenceInterface(MusicScript MusicScript) : base(MusicScript) {
                Target = default(T);
            }

            public override void Load() {
                base.Load();

                if (TargetAddress != NullAddress) {
                    // The target is loaded without a declaring interface, so it counts as top
                    // level unless something that embeds it claims it later. GetThis may then
                    // return a different object, which replaces Target.
                    Target = MusicScript.GetValue(TargetAddress).GetInterface<T>(null);
                    Interface ThisTarget = Target.GetThis();
                    if (ThisTarget != Target) {
                        Target = (T)ThisTarget;
                    }

                    // Each target's Value keeps separate lists of the strong and weak references
                    // that point at it.
                    if (IsStrong()) {
                        Target.SharedValue.StrongReferences.Add(this);
                    } else {
                        Target.SharedValue.WeakReferences.Add(this);
                    }
                } else {
                    Target = default(T);
                }
            }

            public override Interface GetTarget() {
                return Target;
            }

            public override void Write() {
                // A set target must already be placed. An empty slot takes the target's address,
                // and a slot that already holds one must agree with it, or this throws. A null
                // target writes the stored TargetAddress unchanged, which is NullAddress for a new
                // or cleared reference.
                if (Target != null) {
                    if (TargetAddress == NullAddress) {
                        if (Target.Address == NullAddress) {
                            throw new InvalidOperationException();
                        }

                        TargetAddress = Target.Address;
                    } else if (TargetAddress != Target.Address) {
                        throw new InvalidOperationException();
                    }
                }

                base.Write();
            }

            /// <summary>
            /// After recording its Value, the slot registers a Reference entry at its own address
            /// when it has a target; Save later lists that entry in the reference table.
            /// </summary>
            public override void SetAddresses() {
                base.SetAddresses();

                MusicScript.AddReference(this);
            }
        }

        /// <summary>
        /// An owning reference: placing the slot also places its target.
        /// </summary>
        public class StrongReferenceInterface<T> : ReferenceInterface<T> where T : Interface {
            public StrongReferenceInterface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// Takes the script from the target, so the target must be non-null.
            /// </summary>
            public StrongReferenceInterface(T Target) : base(Target.MusicScript, Target) {}

            public override void SetAddresses() {
                base.SetAddresses();

                // AddNewInterface gives the target the next free address. SetAddress throws for an
                // interface that is already placed, so a target can be owned by only one strong
                // reference or inline field.
                if (Target != null) {
                    MusicScript.AddNewInterface(Target);
                }
            }

            public override bool IsStrong() {
                return true;
            }
        }

        /// <summary>
        /// A non-owning reference: placing the slot does not place the target. The target must be
        /// placed through a strong reference or an inline field before Write, or
        /// ReferenceInterface.Write throws.
        /// </summary>
        public class WeakReferenceInterface<T> : ReferenceInterface<T> where T : Interface {
            public WeakReferenceInterface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public WeakReferenceInterface(MusicScript MusicScript, T Target) : base(MusicScript, Target) {}

            public override bool IsStrong() {
                return false;
            }
        }

        /// <summary>
        /// The layout is a 32-bit item count, a 32-bit element size in bits, and then the elements
        /// back to back. Example: three FloatInterface items at address A put the count at A, the
        /// size 32 at A+32 and the items at A+64, A+96 and A+128, for a GetSize of 64 + 3 * 32 =
        /// 160 bits.
        /// </summary>
        public class ArrayInterface<T> : Interface, IList<T> where T : Interface {
            public List<T> List = new List<T>();

            /// <summary>
            /// The element size in bits. On the build path it comes from T's InterfaceSize
            /// attribute, so T must have one.
            /// </summary>
            public uint Size;

            public int Count {
                get {
                    return List.Count;
                }
            }

            public bool IsReadOnly {
                get {
                    return ((ICollection<T>)List).IsReadOnly;
                }
            }

            public T this[int index] {
                get {
                    return List[index];
                }
                set {
                    List[index] = value;
                }
            }

            public override string ToString() {
                string String = "";

                for (int i = 0; i < List.Count; i++) {
                    if (i > 0) {
                        String += ",";
                    }
                    String += List[i].ToString();
                }

                return String;
            }

            public ArrayInterface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public ArrayInterface(MusicScript MusicScript) : base(MusicScript) {
                Size = InterfaceSizeAttribute.Get(typeof(T)).Value;
            }

            public override void Load() {
                // The file's element size must match T's declared size, or this throws
                // FormatException. When T declares no size, only the bare Interface element type
                // is accepted, and the stored size is used as the stride.
                uint? Size = InterfaceSizeAttribute.Get(typeof(T));

                MusicScript.Seek(Address);
                uint ItemCount = MusicScript.DataReader.ReadUInt32();
                this.Size = MusicScript.DataReader.ReadUInt32();
                if (Size != null) {
                    if (this.Size != Size) {
                        throw new FormatException();
                    }
                } else {
                    if (typeof(T) != typeof(Interface)) {
                        throw new FormatException();
                    }
                }

                for (uint i = 0; i < ItemCount; i++) {
                    // Element i sits after the 64-bit header at i strides: with a 96-bit stride,
                    // element 2 is at this.Address + 64 + 192.
                    uint Address = this.Address + 64 + this.Size * i;
                    // Elements are loaded with this array as their declaring interface, so the
                    // same element cannot also be claimed by a parent at another address.
                    T Item = MusicScript.GetValue(Address).GetInterface<T>(this);
                    List.Add(Item);
                }
            }

            public override uint GetSize() {
                return 32 +
                       32 +
                       Size * (uint)List.Count;
            }

            public override void Write() {
                MusicScript.Seek(Address);
                // Writes the header and then each element in place; the elements do their own
                // seeking.
                MusicScript.DataWriter.Write((uint)List.Count);
                MusicScript.DataWriter.Write(Size);

                foreach (T Item in List) {
                    Item.Write();
                }
            }

            public override void SetAddresses() {
                base.SetAddresses();

                // Elements must be unplaced, since only the array decides where each one sits.
                // Each one is then placed at its stride position and places its own contents.
                for (uint i = 0; i < List.Count; i++) {
                    T Item = List[(int)i];
                    if (Item.Address != NullAddress) {
                        throw new InvalidOperationException();
                    }

                    Item.SharedValue.Address = Address + 64 + Size * i;
                    Item.SetAddresses();
                }
            }

            /// <summary>
            /// These IList members forward to List without touching addresses, so changes made
            /// after layout take effect only at the next UpdateData.
            /// </summary>
            public int IndexOf(T item) {
                return List.IndexOf(item);
            }

            public void Insert(int index, T item) {
                List.Insert(index, item);
            }

            public void RemoveAt(int index) {
                List.RemoveAt(index);
            }

            public void Add(T item) {
                List.Add(item);
            }

            public void Clear() {
                List.Clear();
            }

            public bool Contains(T item) {
                return List.Contains(item);
            }

            public void CopyTo(T[] array, int arrayIndex) {
                List.CopyTo(array, arrayIndex);
            }

            public bool Remove(T item) {
                return List.Remove(item);
            }

            public IEnumerator<T> GetEnumerator() {
                return List.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return List.GetEnumerator();
            }
        }

        /// <summary>
        /// A count followed by 32-bit strong reference slots, without the element-size header that
        /// ArrayInterface stores. Two items at A put the count at A and the slots at A+32 and A+64,
        /// for 96 bits.
        /// </summary>
        public class ReferenceArrayInterface<T> : Interface, IList<StrongReferenceInterface<T>> where T : Interface {
            public List<StrongReferenceInterface<T>> List = new List<StrongReferenceInterface<T>>();

            public int Count {
                get {
                    return List.Count;
                }
            }

            public bool IsReadOnly {
                get {
                    return ((ICollection<StrongReferenceInterface<T>>)List).IsReadOnly;
                }
            }

            public StrongReferenceInterface<T> this[int index] {
                get {
                    return List[index];
                }
                set {
                    List[index] = value;
                }
            }

            public override string ToString() {
                string String = "";

                for (int i = 0; i < List.Count; i++) {
                    if (i > 0) {
                        String += ",";
                    }
                    String += List[i].ToString();
                }

                return String;
            }

            public ReferenceArrayInterface(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public ReferenceArrayInterface(MusicScript MusicScript) : base(MusicScript) {}

            public override void Load() {
                MusicScript.Seek(Address);
                uint ItemCount = MusicScript.DataReader.ReadUInt32();

                for (uint i = 0; i < ItemCount; i++) {
                    // Each slot is a StrongReferenceInterface declared by this array, and loading
                    // it also resolves and loads the target it points to.
                    uint Address = this.Address + 32 + 32 * i;
                    StrongReferenceInterface<T> Item = MusicScript.GetValue(Address).GetInterface<StrongReferenceInterface<T>>(this);
                    List.Add(Item);
                }
            }

            public override uint GetSize() {
                return 32 + (uint)(32 * List.Count);
            }

            public override void Write() {
                MusicScript.Seek(Address);
                MusicScript.DataWriter.Write((uint)List.Count);

                foreach (StrongReferenceInterface<T> Item in List) {
                    Item.Write();
                }
            }

            public override void SetAddresses() {
                base.SetAddresses();

                for (uint i = 0; i < List.Count; i++) {
                    StrongReferenceInterface<T> Item = List[(int)i];
                    if (Item.Address != NullAddress) {
                        throw new InvalidOperationException();
                    }

                    // The slots are placed here, and each strong slot then places its own target
                    // elsewhere through AddNewInterface.
                    Item.SharedValue.Address = Address + 32 + 32 * i;
                    Item.SetAddresses();
                }
            }

            public int IndexOf(StrongReferenceInterface<T> item) {
                return List.IndexOf(item);
            }

            public void Insert(int index, StrongReferenceInterface<T> item) {
                List.Insert(index, item);
            }

            public void RemoveAt(int index) {
                List.RemoveAt(index);
            }

            public void Add(StrongReferenceInterface<T> item) {
                List.Add(item);
            }

            public void Clear() {
                List.Clear();
            }

            public bool Contains(StrongReferenceInterface<T> item) {
                return List.Contains(item);
            }

            public void CopyTo(StrongReferenceInterface<T>[] array, int arrayIndex) {
                List.CopyTo(array, arrayIndex);
            }

            public bool Remove(StrongReferenceInterface<T> item) {
                return List.Remove(item);
            }

            public IEnumerator<StrongReferenceInterface<T>> GetEnumerator() {
                return List.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return List.GetEnumerator();
            }
        }

        /// <summary>
        /// Lets callers get any named block's name reference without knowing its concrete type.
        /// </summary>
        public interface IHasName {
            StrongReferenceInterface<StringInterface> GetName();
        }
    }
}
