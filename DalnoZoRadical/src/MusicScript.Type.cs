/*
 * Defines the type table entries that describe the data layout: a one-byte type tag, plus array,
 * ref and class subclasses that add pointers after that byte. A TypeBlock read through a reference
 * is narrowed by its tag in GetThis to a subclass view, and ToString and GetFieldSize then answer
 * per tag or per subclass. GetFieldSize gives the bits that a field of the type takes inside a
 * block, and class types sum their fields through ClassTypeFieldBlock. These blocks are sized in
 * bytes, so their pointers sit at byte offsets 1 and 5 rather than on 32-bit boundaries.
 */
using System;

namespace DalnoZo.Radical {
    public partial class MusicScript {
        /// <summary>
        /// A one-byte type tag. The array, ref and class subtypes extend it with further fields.
        /// </summary>
        [InterfaceSize(8)]
        public class TypeBlock : Block {
            /// <summary>
            /// This field has no Name attribute, unlike the music block fields. Offset 0 holds the
            /// one-byte tag.
            /// </summary>
            [BlockOffset(0)]
            public TypeInterface Type;

            /// <summary>
            /// Has no BlockOffset, so Load, Write and layout all skip this field.
            /// </summary>
            public TypeBlock This;

            public override string ToString() {
                // Gives the type-table name for each tag. Subclasses override this to add their
                // element, target or class name.
                switch (Type.Value) {
                    case Types.UInt32:
                        return "uint32";

                    case Types.Bool:
                        return "bool";

                    case Types.Float:
                        return "float";

                    case Types.String:
                        return "string";

                    case Types.Char:
                        return "char";

                    case Types.Array:
                        return "array";

                    case Types.Reference:
                        return "ref";

                    case Types.Class:
                        return "class";

                    // A tag byte above 7 prints through the base text of the shared Value.
                    default:
                        return base.ToString();
                }
            }

            public TypeBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public TypeBlock(TypeInterface Type) : base(Type.MusicScript) {
                this.Type = Type;
            }

            /// <summary>
            /// The tag decides which subclass view of the same Value stands for this type, so that
            /// references see an ArrayTypeBlock and not the bare tag.
            /// </summary>
            public override Interface GetThis() {
                // Only the three compound tags narrow. The five built-in tags keep this one-byte
                // block.
                switch (Type.Value) {
                    case Types.Array: {
                        return GetOtherInterface<ArrayTypeBlock>();
                    }

                    case Types.Reference: {
                        return GetOtherInterface<ReferenceTypeBlock>();
                    }

                    case Types.Class: {
                        return GetOtherInterface<ClassTypeBlock>();
                    }

                    default: {
                        return base.GetThis();
                    }
                }
            }

            /// <summary>
            /// Only ClassTypeBlock can answer true, and only for its own name.
            /// </summary>
            public virtual bool IsClass(string Name) {
                return false;
            }

            /// <summary>
            /// The size in bits that a value of this type takes inside a block. A class type sums
            /// its fields, and a bare class tag without a field list cannot be sized, so it throws.
            /// </summary>
            public virtual uint GetFieldSize() {
                switch (Type.Value) {
                    case Types.UInt32: {
                        return 32;
                    }

                    // A bool takes one byte, as BoolInterface reads and writes it.
                    case Types.Bool: {
                        return 8;
                    }

                    case Types.Float: {
                        return 32;
                    }

                    // A string field is stored as a 32-bit strong pointer rather than inline, so
                    // it takes 32 bits whatever the string's length.
                    case Types.String: {
                        return 32;
                    }

                    case Types.Char: {
                        return 8;
                    }

                    // Array and ref fields are also stored as 32-bit pointers.
                    case Types.Array: {
                        return 32;
                    }

                    case Types.Reference: {
                        return 32;
                    }

                    case Types.Class: {
                        throw new InvalidOperationException();
                    }

                    // Reached only by a tag byte above 7 read from a file.
                    default: {
                        throw new FormatException();
                    }
                }
            }

            /// <summary>
            /// These values are the byte stored in the file, so their order must not change.
            /// </summary>
            public enum Types : byte {
                UInt32,
                Bool,
                Float,
                String,
                Char,
                Array,
                Reference,
                Class,
            }

            /// <summary>
            /// One byte, matching the 8-bit TypeBlock size.
            /// </summary>
            [InterfaceSize(8)]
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
                /// Reads a single byte. A byte above 7 is cast unchanged and reaches the default
                /// branches.
                /// </summary>
                public override void Load() {
                    MusicScript.Seek(Address);
                    Value = (Types)MusicScript.DataReader.ReadByte();
                }

                public static implicit operator Types(TypeInterface TypeInterface) {
                    return TypeInterface.Value;
                }

                public override void Write() {
                    MusicScript.Seek(Address);
                    MusicScript.DataWriter.Write((byte)Value);
                }
            }
        }

        /// <summary>
        /// The layout is 40 bits: the 8-bit tag followed by a 32-bit pointer to the element type.
        /// </summary>
        [InterfaceSize(5 * 8)]
        public class ArrayTypeBlock : TypeBlock {
            /// <summary>
            /// At bit 8, so the pointer occupies bytes 1 to 4 and is not on a 32-bit boundary.
            /// </summary>
            [BlockOffset(1 * 8)]
            public WeakReferenceInterface<TypeBlock> ElementType;

            public override string ToString() {
                // The weak pointer prints its target, so an array of uint32 prints as
                // array<uint32>.
                return "array<" + ElementType.ToString() + ">";
            }

            public ArrayTypeBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// The element type may be null here and set later. ProjectBlock does this so that the
            /// array type is registered before its element type is resolved.
            /// </summary>
            public ArrayTypeBlock(MusicScript MusicScript, WeakReferenceInterface<TypeBlock> Type) : base(new TypeInterface(MusicScript, Types.Array)) {
                ElementType = Type;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        [InterfaceSize(5 * 8)]
        public class ReferenceTypeBlock : TypeBlock {
            [BlockOffset(1 * 8)]
            public WeakReferenceInterface<TypeBlock> TargetType;
            
            public override string ToString() {
                // For example a ref to a class named state prints as ref<class state>.
                return "ref<" + TargetType.ToString() + ">";
            }

            public ReferenceTypeBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public ReferenceTypeBlock(MusicScript MusicScript, WeakReferenceInterface<TypeBlock> Type) : base(new TypeInterface(MusicScript, Types.Reference)) {
                TargetType = Type;
            }

            public override Interface GetThis() {
                return this;
            }
        }

        /// <summary>
        /// The layout is 64 bits: a name pointer followed by a type pointer.
        /// </summary>
        [InterfaceSize(8 * 8)]
        public class ClassTypeFieldBlock : Block, IHasName {
            /// <summary>
            /// The name pointer occupies bytes 0 to 3.
            /// </summary>
            [BlockOffset(0 * 8)]
            public StrongReferenceInterface<StringInterface> Name;

            /// <summary>
            /// Weak, because the type block belongs to the project: either a built-in type field
            /// embedded in the project block or an entry in its type arrays.
            /// </summary>
            [BlockOffset(4 * 8)]
            public WeakReferenceInterface<TypeBlock> Type;

            public override string ToString() {
                return Type.ToString() + " " + Name.ToString();
            }

            StrongReferenceInterface<StringInterface> IHasName.GetName() {
                return Name;
            }

            public ClassTypeFieldBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public ClassTypeFieldBlock(MusicScript MusicScript, StrongReferenceInterface<StringInterface> Name, WeakReferenceInterface<TypeBlock> Type) : base(MusicScript) {
                this.Name = Name;
                this.Type = Type;
            }

            public uint GetFieldSize() {
                // Delegates to the field's type, so a field whose type is a class adds that whole
                // class's size, recursively. The pointer's target must be set.
                return Type.Target.GetFieldSize();
            }
        }

        /// <summary>
        /// The layout is 72 bits: the tag, a name pointer at byte 1, and a pointer to the field
        /// list at byte 5.
        /// </summary>
        [InterfaceSize(9 * 8)]
        public class ClassTypeBlock : TypeBlock, IHasName {
            [BlockOffset(1 * 8)]
            public StrongReferenceInterface<StringInterface> Name;

            /// <summary>
            /// A strong pointer to a reference array, so the array and each field block are laid
            /// out as separate blocks.
            /// </summary>
            [BlockOffset(5 * 8)]
            public StrongReferenceInterface<ReferenceArrayInterface<ClassTypeFieldBlock>> Fields;

            public override string ToString() {
                return "class " + Name.ToString();
            }

            StrongReferenceInterface<StringInterface> IHasName.GetName() {
                return Name;
            }

            public ClassTypeBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// Starts with an empty field list, which ProjectBlock fills in offset order.
            /// </summary>
            public ClassTypeBlock(StrongReferenceInterface<StringInterface> Name) : base(new TypeInterface(Name.MusicScript, Types.Class)) {
                this.Name = Name;

                Fields = new StrongReferenceInterface<ReferenceArrayInterface<ClassTypeFieldBlock>>(new ReferenceArrayInterface<ClassTypeFieldBlock>(Name.MusicScript));
            }

            public override Interface GetThis() {
                return this;
            }

            /// <summary>
            /// The comparison is ordinal and case-sensitive.
            /// </summary>
            public override bool IsClass(string Name) {
                // The name pointer must have a target here.
                return string.Equals(this.Name.Target.String, Name, StringComparison.Ordinal);
            }

            public override uint GetFieldSize() {
                // For example the event_var_positional class, with its type field mapped to uint32
                // and its bool field, gives 32 + 8 = 40, which equals its InterfaceSize. A class
                // with no fields gives 0.
                uint Size = 0;
                foreach (StrongReferenceInterface<ClassTypeFieldBlock> Field in Fields.Target) {
                    Size += Field.Target.GetFieldSize();
                }

                return Size;
            }
        }
    }
}
