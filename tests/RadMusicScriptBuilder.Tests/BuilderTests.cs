using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DalnoZo.Radical;
using Xunit;
using static DalnoZo.Radical.MusicScript;

namespace DalnoZo.RadMusicScriptBuilder.Tests {
	public class BuilderTests : IDisposable {
		static readonly string DataPath = Path.Combine(AppContext.BaseDirectory, "Data");
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own temporary folder,
		/// which Dispose removes with its contents.
		/// </summary>
		readonly string TempPath = Directory.CreateTempSubdirectory().FullName;

		public void Dispose() {
			Directory.Delete(TempPath, true);
		}

		string Write(string Name, string Text) {
			string Path = System.IO.Path.Combine(TempPath, Name);
			File.WriteAllText(Path, Text);
			return Path;
		}

		/// <summary>
		/// Writes Id at offset 0. When there is room for a full 20-byte header, it also writes 2
		/// channels, 16 bits and 32000 Hz as three 32-bit values at offsets 8, 12 and 16. The rest
		/// stays zero, so the file length equals Length; for example, a 64-byte file has 44 bytes
		/// of padding.
		/// </summary>
		void WriteRSD(string Name, string Id, int Length) {
			byte[] Bytes = new byte[Length];
			Encoding.ASCII.GetBytes(Id).CopyTo(Bytes, 0);
			if(Length >= 20) {
				BitConverter.GetBytes(2u).CopyTo(Bytes, 8);
				BitConverter.GetBytes(16u).CopyTo(Bytes, 12);
				BitConverter.GetBytes(32000u).CopyTo(Bytes, 16);
			}
			File.WriteAllBytes(Path.Combine(TempPath, Name + ".rsd"), Bytes);
		}

		CompositionBlock ReadComposition(string Xml, List<string> Warnings) {
			Radical.MusicScript MusicScript = new Radical.MusicScript();
			// The composition is taken as the project's first instance, and warnings go into the
			// caller's list.
			FromXML.ReadProject(MusicScript, Write("comp.xml", Xml), new[] { TempPath, DataPath }, false, Warnings.Add);
			return MusicScript.Project.Instances.Target[0].Instance.Target.GetOtherInterface<CompositionBlock>();
		}

		static string Run(int ExitCode, params string[] Args) {
			TextWriter Error = Console.Error;
			StringWriter Writer = new StringWriter();
			Console.SetError(Writer);
			try {
				// The finally block restores the real standard error even when the exit code
				// assertion fails.
				Assert.Equal(ExitCode, Program.Main(Args));
			} finally {
				Console.SetError(Error);
			}
			return Writer.ToString();
		}

		[Fact]
		public void RSDFilesFoundOnRSDPathTakeSizeAndFormatFromTheFile() {
			WriteRSD("native", "RSD4PCMB", 64);
			List<string> Warnings = new List<string>();
			CompositionBlock Composition = ReadComposition("<Composition SoundMemoryMax='1' CacheMemoryMax='1' StreamSizeMin='1'>" +
				"<RSDFile FileName='native' /><RSDFile FileName='mono' /><RSDFile FileName='stereo' /></Composition>", Warnings);

			Assert.Empty(Warnings);
			// Each row is Size, encoding, channels, bits and sampling rate. The native file takes
			// its size of 64 from the file length and the rest from its header. The others expect
			// samples times channels times two bytes plus 2048; for stereo, 2205 * 2 * 2 + 2048 =
			// 10868.
			uint[][] Expected = {
				new uint[] { 64, (uint)AudioFormatEncodings.PCMB, 2, 16, 32000 },
				new uint[] { 1103 * 1 * 2 + 2048, (uint)AudioFormatEncodings.PCM, 1, 16, 11025 },
				new uint[] { 2205 * 2 * 2 + 2048, (uint)AudioFormatEncodings.PCM, 2, 16, 22050 },
			};
			for(int Index = 0; Index < Expected.Length; Index++) {
				RSDFileBlock RSDFile = Composition.RSDFiles.Target[Index];
				Assert.Equal(Expected[Index], new uint[] { RSDFile.Size, (uint)RSDFile.AudioFormat.Encoding.Value, RSDFile.AudioFormat.Channels, RSDFile.AudioFormat.BitResolution, RSDFile.AudioFormat.SamplingRate });
			}
		}

		[Fact]
		public void AttributesBesideAFoundFileAndAnOtherVersionOnlyWarn() {
			WriteRSD("native", "RSD3VAG ", 20);
			List<string> Warnings = new List<string>();
			CompositionBlock Composition = ReadComposition("<Composition SoundMemoryMax='1' CacheMemoryMax='1' StreamSizeMin='1'>" +
				"<RSDFile FileName='native' Size='5' /></Composition>", Warnings);

			// The Size='5' attribute loses to the file's 20-byte length and only warns, and
			// version digit 3 in "RSD3" also only warns.
			Assert.Equal(20u, (uint)Composition.RSDFiles.Target[0].Size);
			Assert.Equal(AudioFormatEncodings.VAG, Composition.RSDFiles.Target[0].AudioFormat.Encoding.Value);
			Assert.Equal(2, Warnings.Count);
			Assert.StartsWith("Redundant Size attribute specified on RSDFile found in \"" + Path.Combine(TempPath, "native.rsd") + "\"", Warnings[0]);
			Assert.StartsWith("Unexpected RSD version 3", Warnings[1]);
		}

		[Theory]
		[InlineData("RIFFPCM ", 20)]
		[InlineData("RSD4MP3 ", 20)]
		[InlineData("RSD4PCM ", 12)]
		public void AnRSDFileWithABadHeaderStopsTheRead(string Id, int Length) {
			WriteRSD("native", Id, Length);
			FromXML.Exception Exception = Assert.Throws<FromXML.Exception>(() => ReadComposition("<Composition SoundMemoryMax='1' CacheMemoryMax='1' StreamSizeMin='1'>" +
				"<RSDFile FileName='native' /></Composition>", new List<string>()));
			Assert.StartsWith("Unsupported RSD file", Exception.Message);
		}

		[Fact]
		public void MainCompilesWithOptionsThenDecompilesOneComposition() {
			string Xml = Write("project.xml", "<Project Name='demo'><Composition Name='level' SoundMemoryMax='1' CacheMemoryMax='2' StreamSizeMin='3'>" +
				"<RSDFile FileName='stereo' /><Stream Name='theme' RSDFile='stereo' TempoTrack='120 4/4' />" +
				"<Region Name='calm'><Layer Name='base'><StreamEvent Name='theme' /></Layer></Region>" +
				"<Region Name='calm'><Layer Name='base'><StreamEvent Name='theme' /></Layer></Region>" +
				"</Composition></Project>");
			string Binary = Path.Combine(TempPath, "project.rms"), Data = Path.Combine(TempPath, "project.data"), Types = Path.Combine(TempPath, "types.txt"), Output = Path.Combine(TempPath, "level.xml");

			// An empty capture means the compile wrote no warning or error.
			Assert.Equal("", Run(0, "-rsdpath", DataPath, "-types", Types, Xml, Binary));
			Run(0, "-data", "-rsdpath", DataPath, Xml, Data);
			Run(0, "-composition", "level", "-stacksizes", Binary, Output);

			byte[] BinaryBytes = File.ReadAllBytes(Binary), DataBytes = File.ReadAllBytes(Data);
			// The -data output must equal the tail of the full script, taking the same length
			// counted back from the end.
			Assert.Equal(DataBytes, BinaryBytes.Skip(BinaryBytes.Length - DataBytes.Length));
			Assert.Contains("class comp", File.ReadAllText(Types));
			string Text = File.ReadAllText(Output);
			Assert.Contains("<Composition SoundMemoryMax=\"1\" CacheMemoryMax=\"2\" StreamSizeMin=\"3\">", Text);
			// Size 10868 is 2205 * 2 * 2 + 2048, the same value as the stereo row in the first
			// test.
			Assert.Contains("<RSDFile FileName=\"stereo\" Size=\"10868\" AudioFormatEncoding=\"PCM\" AudioFormatChannels=\"2\" AudioFormatBitResolution=\"16\" AudioFormatSamplingRate=\"22050\" />", Text);
			Assert.Contains("<!--StackSize: 2-->", Text);
			Assert.Contains("<Region Name=\"calm\" Volume=\"1\">", Text);
			// The second region with the duplicate name comes back as calm (2).
			Assert.Contains("<Region Name=\"calm (2)\" Volume=\"1\">", Text);
		}

		[Fact]
		public void MainRejectsABadCommandLineOrInputWithExitCodeOne() {
			Assert.StartsWith("Usage:", Run(1, "-bogus", "a.xml", "a.rms"));
			Assert.StartsWith("Usage:", Run(1, "a.xml"));
			string Xml = Write("bad.xml", "<Composition SoundMemoryMax='1' CacheMemoryMax='1' />");
			Assert.Equal("Error: Could not find attribute StreamSizeMin on line 1 of \"" + Xml + "\"." + Environment.NewLine, Run(1, Xml, Path.Combine(TempPath, "bad.rms")));
			string Binary = Write("truncated.rms", "\u0001");
			Assert.StartsWith("Error: ", Run(1, Binary, Path.Combine(TempPath, "truncated.xml")));
		}

		[Fact]
		public void TransitionsFromAnythingAndAPopWithoutRegionCompileBackToTheSameBytes() {
			string Xml = Write("comp.xml", "<Composition SoundMemoryMax='1' CacheMemoryMax='1' StreamSizeMin='1'>" +
				"<Region Name='calm' /><FadeTransition SourceRegion='anything' TargetRegion='calm' SourceTime='1' SourceStart='0' TargetTime='1' TargetStart='0' />" +
				"<StitchTransition SourceRegion='calm' TargetRegion='anything' /><Event Name='leave'><PopRegionAction /></Event></Composition>");
			string First = Path.Combine(TempPath, "first.rms"), Output = Path.Combine(TempPath, "out.xml"), Second = Path.Combine(TempPath, "second.rms");

			Run(0, Xml, First);
			Run(0, "-groups", First, Output);
			Run(0, Output, Second);

			Assert.Contains("<FadeTransition SourceRegion=\"anything\" TargetRegion=\"calm\"", File.ReadAllText(Output));
			Assert.Equal(File.ReadAllBytes(First), File.ReadAllBytes(Second));
		}

		static byte[] Save(Radical.MusicScript MusicScript) {
			// UpdateData runs before every save, as Main does after reading XML.
			MusicScript.UpdateData();
			MemoryStream Stream = new MemoryStream();
			MusicScript.Save(Stream);
			return Stream.ToArray();
		}

		[Fact]
		public void UpdatingTheDataOfABuiltOrLoadedScriptAgainGivesTheSameBytes() {
			Radical.MusicScript Built = ReadComposition("<Composition SoundMemoryMax='1' CacheMemoryMax='1' StreamSizeMin='1'><Region Name='calm' /></Composition>", new List<string>()).MusicScript;
			byte[] Bytes = Save(Built);
			// Saving the same built script twice, and then a script loaded from those bytes twice,
			// must give the first bytes each time.
			Assert.Equal(Bytes, Save(Built));

			Radical.MusicScript Loaded = new Radical.MusicScript();
			Loaded.Load(new MemoryStream(Bytes));
			Assert.Equal(Bytes, Save(Loaded));
			Assert.Equal(Bytes, Save(Loaded));
		}

		[Fact]
		public void AnInstanceAddedAfterALoadReusesTheLoadedTypes() {
			byte[] Bytes = Save(ReadComposition("<Composition SoundMemoryMax='1' CacheMemoryMax='1' StreamSizeMin='1' />", new List<string>()).MusicScript);
			Radical.MusicScript MusicScript = new Radical.MusicScript();
			MusicScript.Load(new MemoryStream(Bytes));
			// Adds a second composition and a plain uint32 instance to the loaded script. After a
			// save and a reload, the class type count must match the script's own count, and the
			// instance types must read comp, comp, uint32 in order.
			MusicScript.Project.AddInstance("second", new CompositionBlock(new UInt32Interface(MusicScript, 2), new UInt32Interface(MusicScript, 2), new UInt32Interface(MusicScript, 2)));
			MusicScript.Project.AddInstance("count", new UInt32Interface(MusicScript, 3));

			Radical.MusicScript Reloaded = new Radical.MusicScript();
			Reloaded.Load(new MemoryStream(Save(MusicScript)));
			Assert.Equal(MusicScript.Project.ClassTypes.Target.Count, Reloaded.Project.ClassTypes.Target.Count);
			Assert.Equal(new[] { "comp", "comp", "uint32" }, Reloaded.Project.Instances.Target.Select(Instance => Instance.Type.Target.IsClass("comp") ? "comp" : Instance.Type.Target.ToString()));
		}
	}
}
