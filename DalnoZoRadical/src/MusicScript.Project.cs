/*
 * Maps the root block, which UpdateData places at address 0 and Load reads from there. It holds
 * the built-in type descriptors inline, owned lists of array, reference and class type
 * descriptors, and the named instances. Two private dictionaries are rebuilt on construction or
 * load rather than stored: one maps instance names to blocks, the other maps CLR interface types
 * to descriptors. AddInstance uses the second to derive a descriptor for a new value, creating
 * array, reference and class descriptors on demand.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DalnoZo.Radical {
    public partial class MusicScript {
        /// <summary>
        /// 200 bits: a 32-bit name slot, five descriptors placed 8 bits apart from bit 32, then
        /// four 32-bit slots at bits 72, 104, 136 and 168.
        /// </summary>
        [InterfaceSize(25 * 8)]
        public class ProjectBlock : Block, IHasName {
            Dictionary<string, InstanceBlock> InstancesByName = new Dictionary<string, InstanceBlock>();

            Dictionary<Type, TypeBlock> TypeBlocksByType = new Dictionary<Type, TypeBlock>();

            [BlockOffset(0 * 8)]
            public StrongReferenceInterface<StringInterface> Name;

            [BlockOffset(4 * 8)]
            public TypeBlock UInt32Type;

            [BlockOffset(5 * 8)]
            public TypeBlock BoolType;

            [BlockOffset(6 * 8)]
            public TypeBlock FloatType;

            [BlockOffset(7 * 8)]
            public TypeBlock StringType;

            [BlockOffset(8 * 8)]
            public TypeBlock CharType;

            [BlockOffset(9 * 8)]
            public StrongReferenceInterface<ReferenceArrayInterface<ArrayTypeBlock>> ArrayTypes;

            [BlockOffset(13 * 8)]
            public StrongReferenceInterface<ReferenceArrayInterface<ReferenceTypeBlock>> ReferenceTypes;

            [BlockOffset(17 * 8)]
            public StrongReferenceInterface<ReferenceArrayInterface<ClassTypeBlock>> ClassTypes;

            [BlockOffset(21 * 8)]
            public StrongReferenceInterface<ArrayInterface<InstanceBlock>> Instances;

            StrongReferenceInterface<StringInterface> IHasName.GetName() {
                return Name;
            }

            void AddTypeBlock(Type Type, TypeBlock TypeBlock) {
                TypeBlocksByType.Add(Type, TypeBlock);
            }

            /// <summary>
            /// Dictionary.Add throws on duplicates, so this runs once per object: from the build
            /// constructor or from Load, since the load-path constructor does not call it.
            /// </summary>
            void AddTypeBlocks() {
                AddTypeBlock(typeof(UInt32Interface), UInt32Type);
                AddTypeBlock(typeof(BoolInterface), BoolType);
                AddTypeBlock(typeof(FloatInterface), FloatType);
                AddTypeBlock(typeof(StrongReferenceInterface<StringInterface>), StringType);
                AddTypeBlock(typeof(CharInterface), CharType);

                // These interface types are described by the UInt32 descriptor rather than by
                // descriptors of their own.
                TypeBlocksByType.Add(typeof(SequenceEventBlock.TypeInterface), UInt32Type);
                TypeBlocksByType.Add(typeof(ActionBlock.TypeInterface), UInt32Type);
                TypeBlocksByType.Add(typeof(RegionResumeTypeInterface), UInt32Type);
                TypeBlocksByType.Add(typeof(AudioFormatBlock.EncodingInterface), UInt32Type);
            }

            public ProjectBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            public ProjectBlock(StrongReferenceInterface<StringInterface> Name) : base(Name.MusicScript) {
                this.Name = Name;

                // Type Blocks
                UInt32Type  = new TypeBlock(new TypeBlock.TypeInterface(MusicScript, TypeBlock.Types.UInt32));
                BoolType    = new TypeBlock(new TypeBlock.TypeInterface(MusicScript, TypeBlock.Types.Bool));
                FloatType   = new TypeBlock(new TypeBlock.TypeInterface(MusicScript, TypeBlock.Types.Float));
                StringType  = new TypeBlock(new TypeBlock.TypeInterface(MusicScript, TypeBlock.Types.String));
                CharType    = new TypeBlock(new TypeBlock.TypeInterface(MusicScript, TypeBlock.Types.Char));
                ArrayTypes  = new StrongReferenceInterface<ReferenceArrayInterface<ArrayTypeBlock>>(new ReferenceArrayInterface<ArrayTypeBlock>(MusicScript));
                ReferenceTypes = new StrongReferenceInterface<ReferenceArrayInterface<ReferenceTypeBlock>>(new ReferenceArrayInterface<ReferenceTypeBlock>(MusicScript));
                ClassTypes  = new StrongReferenceInterface<ReferenceArrayInterface<ClassTypeBlock>>(new ReferenceArrayInterface<ClassTypeBlock>(MusicScript));
                Instances   = new StrongReferenceInterface<ArrayInterface<InstanceBlock>>(new ArrayInterface<InstanceBlock>(MusicScript));

                AddTypeBlocks();
            }

            public override void Load() {
                base.Load();
                // Runs after base.Load, so the five descriptor fields are already loaded when they
                // go into the map.
                AddTypeBlocks();

                // Instances
                foreach (InstanceBlock Instance in Instances.Target) {
                    // Duplicate instance names in the file throw ArgumentException here.
                    InstancesByName.Add(Instance.Name.Target.String, Instance);
                    // An instance added later with the same interface type reuses the loaded type.
                    TypeBlocksByType[Instance.Instance.Target.GetType()] = Instance.Type.Target;
                }
            }

            /// <summary>
            /// Returns the owned value reference and its type reference for a name; an unknown name
            /// gives null for both.
            /// </summary>
            public StrongReferenceInterface<Interface> GetInstance(string Name, out WeakReferenceInterface<TypeBlock> Type) {
                InstanceBlock Instance;
                if (InstancesByName.TryGetValue(Name, out Instance)) {
                    Type = Instance.Type;
                } else {
                    Type = null;
                }

                return Instance != null ? Instance.Instance : null;
            }

            /// <summary>
            /// Builds a class descriptor named by DescribedType's Name attribute, with one field
            /// entry per offset-tagged field in ascending offset order, as the SortedList keeps
            /// them. Two fields at the same offset make SortedList.Add throw.
            /// </summary>
            ClassTypeBlock AddClassTypeBlock(Type Type, Type DescribedType) {
                ClassTypeBlock ClassType = new ClassTypeBlock(new StrongReferenceInterface<StringInterface>(new StringInterface(MusicScript, NameAttribute.Get(DescribedType))));

                SortedList<uint, FieldInfo> Fields = new SortedList<uint, FieldInfo>();
                foreach (FieldInfo Field in DescribedType.GetFields()) {
                    uint? Offset = BlockOffsetAttribute.Get(Field);
                    if (!Offset.HasValue) {
                        continue;
                    }

                    Fields.Add(Offset.Value, Field);
                }

                // The class is registered in the map before its fields are described. A field that
                // refers back to the same type, such as a group's Parent, then finds this
                // descriptor instead of recursing without end.
                ClassTypes.Target.Add(new StrongReferenceInterface<ClassTypeBlock>(ClassType));
                AddTypeBlock(Type, ClassType);

                foreach (FieldInfo Field in Fields.Values) {
                    ClassTypeFieldBlock ClassTypeField = new ClassTypeFieldBlock(MusicScript, new StrongReferenceInterface<StringInterface>(new StringInterface(MusicScript, NameAttribute.Get(Field))), new WeakReferenceInterface<TypeBlock>(MusicScript, GetTypeBlock(Field.FieldType)));
                    ClassType.Fields.Target.Add(new StrongReferenceInterface<ClassTypeFieldBlock>(ClassTypeField));
                }

                return ClassType;
            }

            /// <summary>
            /// Chooses the descriptor kind by the type's shape: a strong reference to
            /// ArrayInterface of X becomes an array descriptor of X, a weak reference to X becomes
            /// a reference descriptor of X, and anything else becomes a class descriptor. Strong
            /// references to strings never reach here, because AddTypeBlocks registers them up
            /// front. Example: WeakReferenceInterface of RegionBlock yields a reference descriptor
            /// whose target is the RegionBlock class descriptor, created on first use.
            /// </summary>
            TypeBlock AddTypeBlock(Type Type) {
                if (Type.IsGenericType) {
                    Type GenericTypeDefinition = Type.GetGenericTypeDefinition();

                    if (GenericTypeDefinition == typeof(StrongReferenceInterface<>)) {
                        Type GenericArgument = Type.GetGenericArguments()[0];

                        if (GenericArgument.IsGenericType) {
                            Type ArrayTypeDefinition = GenericArgument.GetGenericTypeDefinition();

                            if (ArrayTypeDefinition == typeof(ArrayInterface<>)) {
                                Type ArrayGenericArgument = GenericArgument.GetGenericArguments()[0];

                                // The element type is filled in after registration, for the same
                                // recursion reason as in AddClassTypeBlock.
                                ArrayTypeBlock ArrayType = new ArrayTypeBlock(MusicScript, null);
                                ArrayTypes.Target.Add(new StrongReferenceInterface<ArrayTypeBlock>(ArrayType));
                                AddTypeBlock(Type, ArrayType);

                                TypeBlock ArrayGenericArgumentBlock = GetTypeBlock(ArrayGenericArgument);

                                ArrayType.ElementType = new WeakReferenceInterface<TypeBlock>(MusicScript, ArrayGenericArgumentBlock);

                                return ArrayType;
                            }
                        }
                    } else if (GenericTypeDefinition == typeof(WeakReferenceInterface<>)) {
                        Type GenericArgument = Type.GetGenericArguments()[0];

                        ReferenceTypeBlock ReferenceType = new ReferenceTypeBlock(MusicScript, null);
                        ReferenceTypes.Target.Add(new StrongReferenceInterface<ReferenceTypeBlock>(ReferenceType));
                        AddTypeBlock(Type, ReferenceType);

                        TypeBlock ReferenceGenericArgumentBlock = GetTypeBlock(GenericArgument);

                        ReferenceType.TargetType = new WeakReferenceInterface<TypeBlock>(MusicScript, ReferenceGenericArgumentBlock);

                        return ReferenceType;
                    }
                }

                return AddClassTypeBlock(Type, Type);
            }

            /// <summary>
            /// Returns the cached descriptor, or creates one and caches it.
            /// </summary>
            TypeBlock GetTypeBlock(Type Type) {
                TypeBlock TypeBlock;
                if (!TypeBlocksByType.TryGetValue(Type, out TypeBlock)) {
                    TypeBlock = AddTypeBlock(Type);
                }

                return TypeBlock;
            }

            /// <summary>
            /// Adds the instance to the owned list and to the name map; a name already in the map
            /// throws.
            /// </summary>
            void AddInstance(InstanceBlock Instance) {
                Instances.Target.Add(Instance);
                InstancesByName.Add(Instance.Name.Target, Instance);
            }

            /// <summary>
            /// Wraps the name and the value in new owned references and links a descriptor for the
            /// value's runtime type, which MusicScript.Project creates if the type is unknown.
            /// </summary>
            public void AddInstance(string Name, Interface Interface) {
                AddInstance(new InstanceBlock(new StrongReferenceInterface<StringInterface>(new StringInterface(MusicScript, Name)), new StrongReferenceInterface<Interface>(Interface), new WeakReferenceInterface<TypeBlock>(MusicScript, MusicScript.Project.GetTypeBlock(Interface.GetType()))));
            }
        }
    }
}
