/*
 * Runs the builder from the command line. It takes switches and exactly two file paths. An input
 * ending in .xml is compiled into a music script, optionally saving only its data part. Any other
 * input is loaded and written back as XML, either the whole project or one named composition,
 * after duplicate stream, clip, region and state names are renamed in every composition instance.
 * Any exception ends the run with an "Error:" line and exit code 1, and success returns 0.
 */
using System;
using System.Collections.Generic;
using DalnoZo.Radical;
using static DalnoZo.Radical.MusicScript;

namespace DalnoZo.RadMusicScriptBuilder {
	public static class Program {
		/// <summary>
		/// These switches take no value; any other argument starting with "-" that is not one of
		/// the three valued options is a usage error.
		/// </summary>
		static readonly string[] Flags = { "-noforceredundantlogicandevents", "-stacksizes", "-inlinerootlogicandevents", "-groups", "-treedepths", "-eventmatrices", "-data" };

		/// <summary>
		/// Returns 1 so that callers can return its result directly as the exit code.
		/// </summary>
		static int ShowUsage() {
			Console.Error.WriteLine("Usage: RadMusicScriptBuilder [-rsdpath DIR]... [-noforceredundantlogicandevents] [-data] [-types FILE]");
			Console.Error.WriteLine("\t[-stacksizes] [-inlinerootlogicandevents] [-groups] [-treedepths] [-eventmatrices] [-composition NAME] <input> <output>");
			Console.Error.WriteLine("An input ending in .xml is compiled to a music script; any other input is decompiled to XML.");
			return 1;
		}

		public static int Main(string[] Args) {
			List<string> RSDPaths = new List<string>();
			List<string> Files = new List<string>();
			HashSet<string> Options = new HashSet<string>();
			string TypesPath = null, CompositionName = null;
			for(int Index = 0; Index < Args.Length; Index++) {
				string Arg = Args[Index];
				// Each valued option consumes the next argument. -rsdpath may repeat and adds to
				// the search list, while a repeated -types or -composition keeps the last value.
				if(Arg == "-rsdpath" || Arg == "-types" || Arg == "-composition") {
					if(++Index == Args.Length)
						return ShowUsage();
					if(Arg == "-rsdpath")
						RSDPaths.Add(Args[Index]);
					else if(Arg == "-types")
						TypesPath = Args[Index];
					else
						CompositionName = Args[Index];
				} else if(Array.IndexOf(Flags, Arg) >= 0)
					Options.Add(Arg);
				else if(Arg.StartsWith("-", StringComparison.Ordinal))
					return ShowUsage();
				else
					Files.Add(Arg);
			}
			// The positional arguments are input then output, in that order; any other count is a
			// usage error.
			if(Files.Count != 2)
				return ShowUsage();
			try {
				Radical.MusicScript MusicScript = new Radical.MusicScript();
				if(Files[0].EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) {
					FromXML.ReadProject(MusicScript, Files[0], RSDPaths, Options.Contains("-noforceredundantlogicandevents"), Warning => Console.Error.WriteLine("Warning: " + Warning));
					// Data is updated after reading and before either save, so both kinds of
					// output come from the project just read.
					MusicScript.UpdateData();
					if(Options.Contains("-data"))
						MusicScript.SaveData(Files[1]);
					else
						MusicScript.Save(Files[1]);
				} else {
					MusicScript.Load(Files[0]);
					// Names that the XML refers to must be unique for the output to read back.
					foreach(InstanceBlock Instance in MusicScript.Project.Instances.Target) {
						if(!Instance.Type.Target.IsClass("comp"))
							continue;
						CompositionBlock Composition = Instance.Instance.Target.GetOtherInterface<CompositionBlock>();
						Utility.RenameDuplicates(Composition.Streams);
						Utility.RenameDuplicates(Composition.Clips);
						Utility.RenameDuplicates(Composition.Regions);
						Utility.RenameDuplicates(Composition.States);
					}
					bool StackSizes = Options.Contains("-stacksizes"), InlineRootLogicAndEvents = Options.Contains("-inlinerootlogicandevents"), Groups = Options.Contains("-groups"), TreeDepths = Options.Contains("-treedepths"), EventMatrices = Options.Contains("-eventmatrices");
					if(CompositionName == null)
						ToXML.WriteProject(Files[1], MusicScript.Project, StackSizes, InlineRootLogicAndEvents, Groups, TreeDepths, EventMatrices);
					else {
						WeakReferenceInterface<TypeBlock> Type;
						// Instance is null when the name is not found, and the type check rejects
						// an instance of any class other than comp.
						StrongReferenceInterface<Interface> Instance = MusicScript.Project.GetInstance(CompositionName, out Type);
						if(Instance == null || !Type.Target.IsClass("comp"))
							throw new Exception("Could not find composition \"" + CompositionName + "\" in \"" + Files[0] + "\".");
						ToXML.WriteComposition(Files[1], Instance.Target.GetOtherInterface<CompositionBlock>(), StackSizes, InlineRootLogicAndEvents, Groups, TreeDepths, EventMatrices);
					}
				}
				// This runs after either direction, so the types file describes the script that
				// was compiled or loaded.
				if(TypesPath != null)
					Utility.DumpTypes(TypesPath, MusicScript);
			} catch(Exception Ex) {
				Console.Error.WriteLine("Error: " + Ex.Message);
				return 1;
			}
			return 0;
		}
	}
}
