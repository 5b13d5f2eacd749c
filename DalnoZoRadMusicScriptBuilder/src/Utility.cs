/*
 * Makes names unique within a named-item array and writes a text listing of a music script
 * project's types. RenameDuplicates is standalone. DumpTypes writes each type through DumpType,
 * and DumpType prints class types as a field list annotated with offsets, using DumpField for each
 * field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DalnoZo.Radical;
using static DalnoZo.Radical.MusicScript;

namespace DalnoZo.RadMusicScriptBuilder {
	public static class Utility {
		/// <summary>
		/// Items are visited in order, so the first holder of a name keeps it and later ones get "
		/// (2)", " (3)" and so on. For example, A, A, A becomes A, A (2), A (3). Generated names
		/// are also recorded, so a later item already named "A (2)" becomes "A (2) (2)".
		/// </summary>
		public static void RenameDuplicates<T>(StrongReferenceInterface<ArrayInterface<T>> Interfaces) where T : Interface, IHasName {
			HashSet<string> ExistingNames = new HashSet<string>();
			foreach(T Item in Interfaces.Target) {
				StrongReferenceInterface<StringInterface> Name = Item.GetName();
				string BaseName = Name.Target.String;
				int DupeCount = 1;
				while(ExistingNames.Contains(BaseName)) {
					DupeCount++;
					BaseName = Name.Target.String + " (" + DupeCount.ToString() + ")";
				}
				// The name is only written back when a suffix was actually needed.
				if(DupeCount > 1)
					Name.Target.String = BaseName;
				ExistingNames.Add(BaseName);
			}
		}
		static void DumpField(StreamWriter Writer, ClassTypeFieldBlock ClassTypeFieldBlock, uint Offset) {
			Writer.WriteLine("\t" + ClassTypeFieldBlock.ToString() + ";" +
				"//" + Offset.ToString(CultureInfo.InvariantCulture));
		}
		static void DumpType(StreamWriter Writer, TypeBlock TypeBlock) {
			if(TypeBlock is ClassTypeBlock) {
				ClassTypeBlock ClassTypeBlock = (ClassTypeBlock)TypeBlock;
				Writer.WriteLine();
				Writer.WriteLine(TypeBlock.ToString());
				Writer.WriteLine("{");
				// Offset is a running sum of field sizes, so each field comment shows where that
				// field starts.
				uint Offset = 0;
				foreach(StrongReferenceInterface<ClassTypeFieldBlock> ClassTypeField in ClassTypeBlock.Fields.Target) {
					DumpField(Writer, ClassTypeField.Target, Offset);
					Offset += ClassTypeField.Target.GetFieldSize();
				}
				// After the loop, Offset holds the summed size of every field, and that total is
				// written after the closing brace.
				Writer.WriteLine("}" + "//" + Offset.ToString(CultureInfo.InvariantCulture));
			} else
				Writer.WriteLine(TypeBlock.ToString() + ";");
		}
		public static void DumpTypes(StreamWriter Writer, Radical.MusicScript MusicScript) {
			// The five primitive types come first, then array, reference and class types in
			// collection order.
			DumpType(Writer, MusicScript.Project.UInt32Type);
			DumpType(Writer, MusicScript.Project.BoolType);
			DumpType(Writer, MusicScript.Project.FloatType);
			DumpType(Writer, MusicScript.Project.StringType);
			DumpType(Writer, MusicScript.Project.CharType);
			foreach(StrongReferenceInterface<ArrayTypeBlock> ArrayType in MusicScript.Project.ArrayTypes.Target)
				DumpType(Writer, ArrayType.Target);
			foreach(StrongReferenceInterface<ReferenceTypeBlock> ReferenceType in MusicScript.Project.ReferenceTypes.Target)
				DumpType(Writer, ReferenceType.Target);
			foreach(StrongReferenceInterface<ClassTypeBlock> ClassType in MusicScript.Project.ClassTypes.Target)
				DumpType(Writer, ClassType.Target);
		}
		public static void DumpTypes(string Path, Radical.MusicScript MusicScript) {
			// Opening the file this way replaces any existing content, and disposing the writer
			// flushes the dump.
			using(StreamWriter Writer = new StreamWriter(Path))
				DumpTypes(Writer, MusicScript);
		}
	}
}
