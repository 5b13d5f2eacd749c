/*
 * Reads a music project written as XML, together with any files it pulls in through Include
 * elements, and builds the matching RMS block graph inside a MusicScript. The public ReadProject
 * loads the document and decides between a bare Composition root and a named project that holds
 * several compositions. Each composition is read in two passes by its own CompositionContext. The
 * first pass walks the tree, builds groups and queues the other elements with their file context.
 * The second pass builds the queued elements in dependency order, so a name always refers to an
 * item that is already in a lookup table. XMLContext follows the current file and turns every
 * failure into a FromXML.Exception that gives the file and line number, and it sends warnings to
 * the caller's callback.
 */
using System;
using System.Collections.Generic;
using RMS = DalnoZo.Radical.MusicScript;
using DalnoZo.Radical;
using System.Xml.Linq;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections;

namespace DalnoZo.RadMusicScriptBuilder
{
	[SuppressMessage("Microsoft.Naming", "CA1724")]
	public static class FromXML
	{
		/// <summary>
		/// Anchored pattern for a tempo track: a number that may be negative, then a space, then
		/// numerator/denominator. For example "120 4/4" gives groups "120", "4" and "4", and "90.5
		/// 6/8" gives "90.5", "6" and "8".
		/// </summary>
		private static Regex TempoTrackRegex = new Regex(@"^(-?[\d\.]+?) (\d+?)\/(\d+?)$");

		/// <summary>
		/// Splits a tempo track string into its three parts and parses them with the invariant
		/// culture, so "." is the decimal separator whatever the machine's locale is. Input that
		/// does not fit the pattern makes one of the Parse calls throw. AttributeToTempoTrack
		/// catches that and reports it against the attribute.
		/// </summary>
		private static void ParseTempoTrack(string TempoTrack, out float BPM, out uint TimeSigNumerator, out uint TimeSigDenominator)
		{
			Match TempoMatch = TempoTrackRegex.Match(TempoTrack);

			BPM = Single.Parse(TempoMatch.Groups[1].Value, CultureInfo.InvariantCulture);
			TimeSigNumerator = UInt32.Parse(TempoMatch.Groups[2].Value, CultureInfo.InvariantCulture);
			TimeSigDenominator = UInt32.Parse(TempoMatch.Groups[3].Value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Warns, but does not fail, when an included file's root carries an attribute that only
		/// the outer file's root is read for. The warning is reported against the included file's
		/// path.
		/// </summary>
		private static void ShowIgnoredRootAttributeWarning(XAttribute Attribute, XMLContext XMLContext)
		{
			XMLContext.ShowXMLWarning(Attribute, "Redundant " + Attribute.Name.LocalName + " attribute specified on root " + Attribute.Parent.Name.LocalName + " in included file");
		}

		/// <summary>
		/// Inside FromXML the plain name Exception refers to this nested type, so every "throw new
		/// Exception" in this class throws FromXML.Exception. Callers can therefore catch every
		/// reported input error as this one type.
		/// </summary>
		public class Exception : System.Exception
		{
			public Exception(string Message) : base(Message) {}
		}

		/// <summary>
		/// Holds what is needed to report problems and resolve paths while reading one XML file.
		/// Path appears in messages, ParentPath is the directory that Include paths are resolved
		/// against, and WarningCallback is passed on unchanged to the context of each included
		/// file.
		/// </summary>
		private class XMLContext
		{
			public string Path, ParentPath;
			public Action<string> WarningCallback;

			public XMLContext(string Path, string ParentPath, Action<string> WarningCallback)
			{
				this.Path = Path;
				this.ParentPath = ParentPath;
				this.WarningCallback = WarningCallback;
			}

			/// <summary>
			/// Expands environment variables in the Include path and then joins the result to this
			/// file's directory. For example ParentPath "C:\proj" and "sub\a.xml" give
			/// "C:\proj\sub\a.xml". An absolute path comes back unchanged, because Path.Combine
			/// keeps a rooted second argument.
			/// </summary>
			public string GetPath(string Path)
			{
				return System.IO.Path.Combine(ParentPath, Environment.ExpandEnvironmentVariables(Path));
			}

			/// <summary>
			/// Always throws, and adds the line of the offending node and this context's file to
			/// the message. Line numbers are available because every document here is loaded with
			/// LoadOptions.SetLineInfo.
			/// </summary>
			public void ThrowXMLException(XObject Object, string Message)
			{
				IXmlLineInfo Info = Object;
				throw new Exception(Message + " on line " + Info.LineNumber + " of \"" + Path + "\".");
			}

			public void ThrowNotFoundException(XObject Object, string Name, string Type)
			{
				ThrowXMLException(Object, "Could not find " + Type + " with name \"" + Name + "\" referenced");
			}

			public void ThrowUnexpectedElement(XElement Element)
			{
				ThrowXMLException(Element, "Unexpected element " + Element.Name);
			}

			/// <summary>
			/// Uses the same message format as ThrowXMLException, but passes the text to the
			/// caller's callback, so reading carries on after a warning.
			/// </summary>
			public void ShowXMLWarning(XObject Object, string Message)
			{
				IXmlLineInfo Info = Object;
				WarningCallback(Message + " on line " + Info.LineNumber + " of \"" + Path + "\".");
			}

			/// <summary>
			/// Returns the attribute or throws. Callers can use the result without a null check,
			/// while optional attributes are read with Element.Attribute directly.
			/// </summary>
			public XAttribute GetAttribute(XElement Element, string Name)
			{
				XAttribute Attribute = Element.Attribute(Name);
				if (Attribute == null) ThrowXMLException(Element, "Could not find attribute " + Name);
				return Attribute;
			}

			public string GetAttributeValue(XAttribute Attribute)
			{
				return Attribute.Value;
			}

			/// <summary>
			/// XmlConvert parses the XML Schema forms and ignores culture, so "1.5" and "-2E3" are
			/// accepted and "1,5" is not. Any failure is reported as an XML error; the return after
			/// the throw is never reached and is there only because C# needs a value on every path.
			/// </summary>
			public Single AttributeToSingle(XAttribute Attribute)
			{
				string InStr = GetAttributeValue(Attribute);
				try { return XmlConvert.ToSingle(InStr); }
				catch { ThrowXMLException(Attribute, "Invalid floating point value \"" + InStr + "\" for attribute " + Attribute.Name); return 0; }
			}
			/// <summary>
			/// XmlConvert.ToUInt32 rejects negative numbers and values above 4294967295, so "-1"
			/// ends up here as an XML error.
			/// </summary>
			public UInt32 AttributeToUInt32(XAttribute Attribute)
			{
				string InStr = GetAttributeValue(Attribute);
				try { return XmlConvert.ToUInt32(InStr); }
				catch { ThrowXMLException(Attribute, "Invalid unsigned 32-bit integer value \"" + InStr + "\" for attribute " + Attribute.Name); return 0; }
			}
			/// <summary>
			/// XmlConvert.ToBoolean accepts "true", "false", "1" and "0" (surrounding whitespace is
			/// allowed), and nothing else.
			/// </summary>
			public Boolean AttributeToBoolean(XAttribute Attribute)
			{
				string InStr = GetAttributeValue(Attribute);
				try { return XmlConvert.ToBoolean(InStr); }
				catch { ThrowXMLException(Attribute, "Invalid boolean value \"" + InStr + "\" for attribute " + Attribute.Name); return false; }
			}
			public RMS.RegionResumeType AttributeToRegionResumeType(XAttribute Attribute)
			{
				string InStr = GetAttributeValue(Attribute);
				switch (InStr)
				{
					case "Resume": return RMS.RegionResumeType.Resume;
					// The XML word "Restart" maps to RegionResumeType.Restart. Anything other than
					// the two exact words throws.
					case "Restart": return RMS.RegionResumeType.Restart;
					// Matching is exact and case-sensitive, so "resume" is rejected.
					default: ThrowXMLException(Attribute, "Invalid region resume type value \"" + InStr + "\" for attribute " + Attribute.Name); return RMS.RegionResumeType.Resume;
				}
			}
			/// <summary>
			/// Maps the exact, case-sensitive encoding names to AudioFormatEncodings values. Any
			/// other text throws an error that points at the attribute.
			/// </summary>
			public AudioFormatEncodings AttributeToEncoding(XAttribute Attribute)
			{
				string InStr = GetAttributeValue(Attribute);
				switch (InStr)
				{
					case "PCM": return AudioFormatEncodings.PCM;
					case "VAG": return AudioFormatEncodings.VAG;
					case "PCMB": return AudioFormatEncodings.PCMB;
					case "XADP": return AudioFormatEncodings.XADP;
					case "GADP": return AudioFormatEncodings.GADP;
					case "RADP": return AudioFormatEncodings.RADP;
					default: ThrowXMLException(Attribute, "Invalid audio format encoding value \"" + InStr + "\" for attribute " + Attribute.Name); return AudioFormatEncodings.PCM;
				}
			}
			/// <summary>
			/// Wraps ParseTempoTrack so that a badly formed value is reported with this file and
			/// line. The out parameters are set in the catch block only to meet C#'s definite
			/// assignment rule, because ThrowXMLException has already thrown by then.
			/// </summary>
			public void AttributeToTempoTrack(XAttribute Attribute, out float BPM, out uint TimeSigNumerator, out uint TimeSigDenominator)
			{
				string InStr = GetAttributeValue(Attribute);
				try { FromXML.ParseTempoTrack(InStr, out BPM, out TimeSigNumerator, out TimeSigDenominator); }
				catch
				{
					ThrowXMLException(Attribute, "Invalid tempo track value \"" + InStr + "\" for attribute " + Attribute.Name);
					BPM = 0;
					TimeSigNumerator = TimeSigDenominator = 0;
				}
			}

			public string GetElementValue(XElement Element)
			{
				return Element.Value;
			}
			/// <summary>
			/// Parses an element's text content, such as a Beat value, with the same XmlConvert
			/// rules as AttributeToSingle.
			/// </summary>
			public Single ElementToSingle(XElement Element)
			{
				string InStr = GetElementValue(Element);
				try { return XmlConvert.ToSingle(InStr); }
				catch { ThrowXMLException(Element, "Invalid floating point value \"" + InStr + "\" for element " + Element.Name); return 0; }
			}
		}

		/// <summary>
		/// Carries all state for reading one Composition element: the name lookup tables, the
		/// queues of elements waiting for the second pass, and the composition that receives the
		/// built blocks. A new instance is created for each composition, so names never resolve
		/// across compositions.
		/// </summary>
		private class CompositionContext
		{
			private IList<string> RSDPaths;
			/// <summary>
			/// When true, ShouldForceLogicAndEvent stops wrapping a single event in a LogicAnd
			/// because it sits under a LogicRepeatEvent or is a StreamEvent.
			/// </summary>
			private bool NoForceRedundantLogicAndEvents;

			private RMS.CompositionBlock Composition;
			/// <summary>
			/// Created on first use by GetDefaultGroup, and then shared by every Stream, Clip and
			/// Region written directly under the composition.
			/// </summary>
			private RMS.GroupBlock DefaultGroup;

			private Radical.MusicScript MusicScript { get { return Composition.MusicScript; } }

			/// <summary>
			/// Maps item names to built blocks for one kind of item. The Type string is used only
			/// in error messages. Lookups match the exact string.
			/// </summary>
			private class NamedItems<T> where T : RMS.IHasName
			{	
				public Dictionary<string, T> Items = new Dictionary<string, T>();
				private string Type;
				private bool IgnoreDuplicates;

				public NamedItems(string Type, bool IgnoreDuplicates = false)
				{
					this.Type = Type;
					this.IgnoreDuplicates = IgnoreDuplicates;
				}

				/// <summary>
				/// Resolves a reference held in an attribute value. An unknown name throws a
				/// not-found error at that attribute, so callers never get back a default item.
				/// </summary>
				public T Get(XAttribute Attribute, XMLContext XMLContext)
				{
					string Name = XMLContext.GetAttributeValue(Attribute);
					T Item;
					if (!Items.TryGetValue(Name, out Item)) XMLContext.ThrowNotFoundException(Attribute, Name, Type);
					return Item;
				}

				/// <summary>
				/// Same lookup as the attribute form, but the name is the element's text, as in a
				/// State child of an Event.
				/// </summary>
				public T Get(XElement Element, XMLContext XMLContext)
				{
					string Name = XMLContext.GetElementValue(Element);
					T Item;
					if (!Items.TryGetValue(Name, out Item)) XMLContext.ThrowNotFoundException(Element, Name, Type);
					return Item;
				}

				/// <summary>
				/// The key is the name stored in the block itself. For a repeated name,
				/// IgnoreDuplicates keeps the first entry and returns quietly; otherwise it throws
				/// at the element of the second item. Either way the caller goes on to add the
				/// block to the composition.
				/// </summary>
				public void Add(T Item, XElement Element, XMLContext XMLContext)
				{
					RMS.StrongReferenceInterface<RMS.StringInterface> ItemName = Item.GetName();
					if (Items.ContainsKey(ItemName.Target.String))
					{
						if (IgnoreDuplicates) return;
						XMLContext.ThrowXMLException(Element, "Found duplicate " + Type + " named \"" + ItemName.Target.String + "\"");
					}
					Items.Add(ItemName.Target.String, Item);
				}
			}

			/// <summary>
			/// Regions and Streams accept repeated names, and references then resolve to the first
			/// one read. RSD files, Clips and States treat a repeated name as an error.
			/// </summary>
			private NamedItems<RMS.RSDFileBlock> RSDFiles = new NamedItems<RMS.RSDFileBlock>("RSDFile", false);
			private NamedItems<RMS.RegionBlock> Regions = new NamedItems<RMS.RegionBlock>("Region", true);
			private NamedItems<RMS.StreamBlock> Streams = new NamedItems<RMS.StreamBlock>("Stream", true);
			private NamedItems<RMS.ClipBlock> Clips = new NamedItems<RMS.ClipBlock>("Clip", false);
			private NamedItems<RMS.StateBlock> States = new NamedItems<RMS.StateBlock>("State", false);

			/// <summary>
			/// Pairs a queued element with the context of the file it came from, so errors raised
			/// in the second pass still name the right file and line.
			/// </summary>
			private class ElementContext
			{
				public XElement Element;
				public XMLContext XMLContext;

				public ElementContext(XElement Element, XMLContext XMLContext)
				{
					this.Element = Element;
					this.XMLContext = XMLContext;
				}
			}

			/// <summary>
			/// Also records the group that owned the element when it was queued. The built stream,
			/// clip or region is attached to that group.
			/// </summary>
			private class GroupElementContext : ElementContext
			{
				public RMS.GroupBlock Group;

				public GroupElementContext(XElement Element, RMS.GroupBlock Group, XMLContext XMLContext)
					: base(Element, XMLContext)
				{
					this.Group = Group;
				}
			}

			/// <summary>
			/// Records a region's ExitRegion attribute until every region has been read. The
			/// attribute can name a region that appears later, even in another included file.
			/// </summary>
			private class ExitRegion
			{
				public RMS.RegionBlock Region;
				public XAttribute Attribute;
				public XMLContext XMLContext;

				public ExitRegion(RMS.RegionBlock Region, XAttribute Attribute, XMLContext XMLContext)
				{
					this.Region = Region;
					this.Attribute = Attribute;
					this.XMLContext = XMLContext;
				}
			}

			private List<ExitRegion> ExitRegions = new List<ExitRegion>();

			/// <summary>
			/// Queues filled by the first pass. ReadCompositionElements works through them in a
			/// fixed order and clears each one after it is done.
			/// </summary>
			private List<ElementContext> FadeTransitionElements = new List<ElementContext>();
			private List<ElementContext> StitchTransitionElements = new List<ElementContext>();
			private List<ElementContext> EventElements = new List<ElementContext>();

			private List<ElementContext> RSDFileElements = new List<ElementContext>();
			private List<GroupElementContext> StreamElements = new List<GroupElementContext>();
			private List<GroupElementContext> ClipElements = new List<GroupElementContext>();
			private List<GroupElementContext> RegionElements = new List<GroupElementContext>();
			private List<ElementContext> StateElements = new List<ElementContext>();

			/// <summary>
			/// Like Regions.Get, but the exact word "anything" gives null instead of a region. The
			/// transition then refers to no particular region.
			/// </summary>
			private RMS.RegionBlock GetRegionOrAnything(XAttribute Attribute, XMLContext XMLContext)
			{
				string Name = XMLContext.GetAttributeValue(Attribute);
				if (Name == "anything") return null;
				RMS.RegionBlock Region;
				if (!Regions.Items.TryGetValue(Name, out Region)) XMLContext.ThrowNotFoundException(Attribute, Name, "Region");
				return Region;
			}

			public CompositionContext(IList<string> RSDPaths, bool NoForceRedundantLogicAndEvents, RMS.CompositionBlock Composition)
			{
				this.RSDPaths = RSDPaths;
				this.NoForceRedundantLogicAndEvents = NoForceRedundantLogicAndEvents;
				this.Composition = Composition;
			}

			/// <summary>
			/// Looks through the RSD paths in the given order, and in each directory tries .flac,
			/// then .ogg, then .rsd. The first file found wins, so with paths A and B holding
			/// A\x.ogg and B\x.flac the result is A\x.ogg. Returns null when no candidate exists.
			/// </summary>
			private FileInfo GetFileInfo(string FileName)
			{
				foreach (string RSDPath in RSDPaths)
				{
					FileInfo FlacFileInfo = new FileInfo(Path.Combine(RSDPath, FileName + ".flac"));
					if (FlacFileInfo.Exists) return FlacFileInfo;
					FileInfo OggFileInfo = new FileInfo(Path.Combine(RSDPath, FileName + ".ogg"));
					if (OggFileInfo.Exists) return OggFileInfo;
					FileInfo RsdFileInfo = new FileInfo(Path.Combine(RSDPath, FileName + ".rsd"));
					if (RsdFileInfo.Exists) return RsdFileInfo;
				}
				return null;
			}

			private void ShowRedundantRSDFileAttributeWarning(XAttribute Attribute, XMLContext XMLContext, FileInfo FileInfo)
			{
				XMLContext.ShowXMLWarning(Attribute, "Redundant " + Attribute.Name.LocalName + " attribute specified on " + Attribute.Parent.Name.LocalName + " found in \"" + FileInfo.FullName + "\"");
			}

			private void ThrowMissingRSDFileAttributeException(XElement Element, string Name, XMLContext XMLContext, string Path)
			{
				XMLContext.ThrowXMLException(Element, "Could not find attribute " + Name + " for " + Element.Name.LocalName + " \"" + Path + "\" that isn't present in any specified RSD path");
			}

			/// <summary>
			/// Builds an RSD file block. When the named file can be found under an RSD path, size
			/// and format come from the file and any matching XML attributes only raise warnings.
			/// When it cannot be found, all five attributes are required and are used as given.
			/// </summary>
			private RMS.RSDFileBlock ReadRSDFile(XElement Element, XMLContext XMLContext)
			{
				XAttribute PathAttribute = XMLContext.GetAttribute(Element, "FileName");
				XAttribute SizeAttribute = Element.Attribute("Size");
				XAttribute AudioFormatEncodingAttribute = Element.Attribute("AudioFormatEncoding");
				XAttribute AudioFormatChannelsAttribute = Element.Attribute("AudioFormatChannels");
				XAttribute AudioFormatBitResolutionAttribute = Element.Attribute("AudioFormatBitResolution");
				XAttribute AudioFormatSamplingRateAttribute = Element.Attribute("AudioFormatSamplingRate");
				string Path = XMLContext.GetAttributeValue(PathAttribute);
				uint Size;
				AudioFormatEncodings AudioFormatEncoding;
				uint AudioFormatChannels, AudioFormatBitResolution, AudioFormatSamplingRateHz;
				FileInfo FileInfo = GetFileInfo(Path);
				if (FileInfo != null)
				{
					if (SizeAttribute != null) ShowRedundantRSDFileAttributeWarning(SizeAttribute, XMLContext, FileInfo);
					if (AudioFormatEncodingAttribute != null) ShowRedundantRSDFileAttributeWarning(AudioFormatEncodingAttribute, XMLContext, FileInfo);
					if (AudioFormatChannelsAttribute != null) ShowRedundantRSDFileAttributeWarning(AudioFormatChannelsAttribute, XMLContext, FileInfo);
					if (AudioFormatBitResolutionAttribute != null) ShowRedundantRSDFileAttributeWarning(AudioFormatBitResolutionAttribute, XMLContext, FileInfo);
					if (AudioFormatSamplingRateAttribute != null) ShowRedundantRSDFileAttributeWarning(AudioFormatSamplingRateAttribute, XMLContext, FileInfo);

					if (String.Equals(FileInfo.Extension, ".flac", StringComparison.OrdinalIgnoreCase))
					{
						FlacLibSharp.FlacFile FlacFile;
						try { FlacFile = new FlacLibSharp.FlacFile(FileInfo.FullName); }
						catch { XMLContext.ThrowXMLException(PathAttribute, "Unsupported FLAC file \"" + FileInfo.FullName + "\""); return null; }

						// The size is the sample count times channels times whole bytes per
						// sample, plus 2048. For example, 44100 samples in stereo at 16 bits give
						// 44100 × 2 × 2 + 2048 = 178448. The integer division by 8 turns 24 bits
						// into 3 bytes.
						Size = ((uint)FlacFile.StreamInfo.Samples) * ((uint)FlacFile.StreamInfo.Channels) * (((uint)FlacFile.StreamInfo.BitsPerSample) / 8) + 2048;
						// FLAC sources are recorded as PCM, with the channel count, bit depth and
						// sample rate of the stream.
						AudioFormatEncoding = AudioFormatEncodings.PCM;
						AudioFormatChannels = (uint)FlacFile.StreamInfo.Channels;
						AudioFormatBitResolution = ((uint)FlacFile.StreamInfo.BitsPerSample);
						AudioFormatSamplingRateHz = FlacFile.StreamInfo.SampleRateHz;
					}
					else if (String.Equals(FileInfo.Extension, ".ogg", StringComparison.OrdinalIgnoreCase))
					{
						NVorbis.VorbisReader VorbisReader;
						try { VorbisReader = new NVorbis.VorbisReader(FileInfo.FullName); }
						catch { XMLContext.ThrowXMLException(PathAttribute, "Unsupported Ogg file \"" + FileInfo.FullName + "\""); return null; }

						// Ogg sources are always recorded as 16-bit PCM, so each sample takes 2
						// bytes. For example, 1000 mono samples give 1000 × 1 × 2 + 2048 = 4048.
						Size = ((uint)VorbisReader.TotalSamples) * ((uint)VorbisReader.Channels) * (16 / 8) + 2048;
						AudioFormatEncoding = AudioFormatEncodings.PCM;
						AudioFormatChannels = (uint)VorbisReader.Channels;
						AudioFormatBitResolution = 16;
						AudioFormatSamplingRateHz = (uint)VorbisReader.SampleRate;
					}
					else
					{
						// For an .rsd file, the size is the file's length on disk, and the format
						// fields come from the header that SoundFile reads.
						Size = (uint)FileInfo.Length;

						SoundFile SoundFile = new SoundFile();
						try { SoundFile.LoadHeader(FileInfo); }
						catch { XMLContext.ThrowXMLException(PathAttribute, "Unsupported RSD file \"" + FileInfo.FullName + "\""); return null; }
						// A version other than 4 only raises a warning, and the header values are
						// still used.
						if (SoundFile.Version != 4) XMLContext.ShowXMLWarning(PathAttribute, "Unexpected RSD version " + SoundFile.Version + " in \"" + FileInfo.FullName + "\"");
						AudioFormatEncoding = SoundFile.AudioFormatEncoding;
						AudioFormatChannels = SoundFile.AudioFormatChannels;
						AudioFormatBitResolution = SoundFile.AudioFormatBitResolution;
						AudioFormatSamplingRateHz = SoundFile.AudioFormatSamplingRate;
					}
				}
				else
				{
					// Missing attributes are checked in this order, and the first one missing
					// throws, so the error names only that one.
					if (SizeAttribute == null) ThrowMissingRSDFileAttributeException(Element, "Size", XMLContext, Path);
					if (AudioFormatEncodingAttribute == null) ThrowMissingRSDFileAttributeException(Element, "AudioFormatEncoding", XMLContext, Path);
					if (AudioFormatChannelsAttribute == null) ThrowMissingRSDFileAttributeException(Element, "AudioFormatChannels", XMLContext, Path);
					if (AudioFormatBitResolutionAttribute == null) ThrowMissingRSDFileAttributeException(Element, "AudioFormatBitResolution", XMLContext, Path);
					if (AudioFormatSamplingRateAttribute == null) ThrowMissingRSDFileAttributeException(Element, "AudioFormatSamplingRate", XMLContext, Path);
					Size = XMLContext.AttributeToUInt32(SizeAttribute);
					AudioFormatEncoding = XMLContext.AttributeToEncoding(AudioFormatEncodingAttribute);
					AudioFormatChannels = XMLContext.AttributeToUInt32(AudioFormatChannelsAttribute);
					AudioFormatBitResolution = XMLContext.AttributeToUInt32(AudioFormatBitResolutionAttribute);
					AudioFormatSamplingRateHz = XMLContext.AttributeToUInt32(AudioFormatSamplingRateAttribute);
				}

				// The four format values are wrapped as RMS interfaces tied to this MusicScript
				// and combined into the RSD file block under the FileName text.
				RMS.AudioFormatBlock AudioFormat = new RMS.AudioFormatBlock(
					new RMS.AudioFormatBlock.EncodingInterface(MusicScript, AudioFormatEncoding),
					new RMS.UInt32Interface(MusicScript, AudioFormatChannels),
					new RMS.UInt32Interface(MusicScript, AudioFormatBitResolution),
					new RMS.UInt32Interface(MusicScript, AudioFormatSamplingRateHz)
				);

				return new RMS.RSDFileBlock(
					new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, Path)),
					new RMS.UInt32Interface(MusicScript, Size),
					AudioFormat
				);
			}
			/// <summary>
			/// Requires Name, RSDFile and TempoTrack. The RSDFile name must already be in RSDFiles,
			/// which is always true when called from ReadCompositionElements because RSD files are
			/// built first.
			/// </summary>
			private RMS.StreamBlock ReadStream(XElement Element, RMS.GroupBlock Group, XMLContext XMLContext)
			{
				string Name = XMLContext.GetAttributeValue(XMLContext.GetAttribute(Element, "Name"));
				RMS.RSDFileBlock RSDFile = RSDFiles.Get(XMLContext.GetAttribute(Element, "RSDFile"), XMLContext);
				float BPM;
				uint TimeSigNumerator, TimeSigDenominator;
				XMLContext.AttributeToTempoTrack(XMLContext.GetAttribute(Element, "TempoTrack"), out BPM, out TimeSigNumerator, out TimeSigDenominator);
				XAttribute TempoTrackStartBeatAttribute = Element.Attribute("TempoTrackStartBeat");
				// The XML counts beats from 1 and the block stores them from 0, so "1" becomes 0
				// and "3.5" becomes 2.5. Without the attribute the value is 0.
				float TempoTrackStartBeat = (TempoTrackStartBeatAttribute != null) ? XMLContext.AttributeToSingle(TempoTrackStartBeatAttribute) - 1 : 0;
				RMS.TempoTrackBlock TempoTrack = new RMS.TempoTrackBlock(
					new RMS.FloatInterface(MusicScript, BPM),
					new RMS.FloatInterface(MusicScript, TempoTrackStartBeat),
					new RMS.UInt32Interface(MusicScript, TimeSigNumerator),
					new RMS.UInt32Interface(MusicScript, TimeSigDenominator)
				);
				XAttribute StreamedAttribute = Element.Attribute("Streamed");
				// A stream is streamed unless the attribute says otherwise.
				bool Streamed = (StreamedAttribute != null) ? XMLContext.AttributeToBoolean(StreamedAttribute) : true;
				return new RMS.StreamBlock(
					new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, Name)),
					new RMS.WeakReferenceInterface<RMS.GroupBlock>(MusicScript, Group),
					new RMS.WeakReferenceInterface<RMS.RSDFileBlock>(MusicScript, RSDFile),
					new RMS.BoolInterface(MusicScript, Streamed),
					TempoTrack
				);
			}

			/// <summary>
			/// Reads the same Name, RSDFile and tempo attributes as ReadStream, with the same
			/// 1-based start beat, but there is no Streamed flag.
			/// </summary>
			private RMS.ClipBlock ReadClip(XElement Element, RMS.GroupBlock Group, XMLContext XMLContext)
			{
				string Name = XMLContext.GetAttributeValue(XMLContext.GetAttribute(Element, "Name"));
				RMS.RSDFileBlock RSDFile = RSDFiles.Get(XMLContext.GetAttribute(Element, "RSDFile"), XMLContext);
				float BPM;
				uint TimeSigNumerator, TimeSigDenominator;
				XMLContext.AttributeToTempoTrack(XMLContext.GetAttribute(Element, "TempoTrack"), out BPM, out TimeSigNumerator, out TimeSigDenominator);
				XAttribute TempoTrackStartBeatAttribute = Element.Attribute("TempoTrackStartBeat");
				float TempoTrackStartBeat = (TempoTrackStartBeatAttribute != null) ? XMLContext.AttributeToSingle(TempoTrackStartBeatAttribute) - 1 : 0;
				RMS.TempoTrackBlock TempoTrack = new RMS.TempoTrackBlock(
					new RMS.FloatInterface(MusicScript, BPM),
					new RMS.FloatInterface(MusicScript, TempoTrackStartBeat),
					new RMS.UInt32Interface(MusicScript, TimeSigNumerator),
					new RMS.UInt32Interface(MusicScript, TimeSigDenominator)
				);
				return new RMS.ClipBlock(
					new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, Name)),
					new RMS.WeakReferenceInterface<RMS.GroupBlock>(MusicScript, Group),
					new RMS.WeakReferenceInterface<RMS.RSDFileBlock>(MusicScript, RSDFile),
					TempoTrack
				);
			}

			/// <summary>
			/// Builds the block for one event element and adds it to the matching list in the
			/// composition. StackSize holds the largest nesting level seen in the sequence so far.
			/// Depth is the level of this element's parent, so a plain event at Depth 0 raises
			/// StackSize to at least 1. Logic events read their children at Depth + 1 before
			/// counting themselves.
			/// </summary>
			private RMS.SequenceEventBlock ReadSequenceEventBlock(XElement Element, ref uint StackSize, XMLContext XMLContext, uint Depth, bool IgnoreBeats)
			{
				RMS.SequenceEventBlock Event;
				switch (Element.Name.LocalName)
				{
					case "LogicRepeatEvent":
						{
							XAttribute TimesAttribute = Element.Attribute("Times");
							uint MinTimes, MaxTimes;
							// Times sets both bounds, so Times="3" gives 3 and 3. Without it,
							// MinTimes and MaxTimes are read separately, and each one that is
							// missing is set to uint.MaxValue.
							if (TimesAttribute != null) MaxTimes = MinTimes = XMLContext.AttributeToUInt32(TimesAttribute);
							else
							{
								XAttribute MinTimesAttribute = Element.Attribute("MinTimes");
								XAttribute MaxTimesAttribute = Element.Attribute("MaxTimes");
								MinTimes = (MinTimesAttribute != null) ? XMLContext.AttributeToUInt32(MinTimesAttribute) : uint.MaxValue;
								MaxTimes = (MaxTimesAttribute != null) ? XMLContext.AttributeToUInt32(MaxTimesAttribute) : uint.MaxValue;
							}
							uint EventStackSize;
							// The body of the repeat is read as a root of its own, with its own
							// StackSize starting at 0, and Beat children are not skipped here. For
							// example, a top-level repeat holding two events gets an inner size of
							// 1, plus 1 for the LogicAnd wrapper, so EventDepth is 0 + 1 + 2 = 3.
							RMS.SequenceEventBlock SequenceEvent = ReadSequenceRootEventBlock(Element, out EventStackSize, XMLContext, ShouldForceLogicAndEventParentType.LogicRepeatEvent, false);
							uint EventDepth = Depth + 1 + EventStackSize;
							if (EventDepth > StackSize) StackSize = EventDepth;
							RMS.EventLogicRepeatBlock EventLogicRepeat = new RMS.EventLogicRepeatBlock(
								new RMS.UInt32Interface(MusicScript, MinTimes),
								new RMS.UInt32Interface(MusicScript, MaxTimes),
								new RMS.WeakReferenceInterface<RMS.SequenceEventBlock>(MusicScript, SequenceEvent)
							);
							Composition.EventLogicRepeats.Target.Add(EventLogicRepeat);
							Event = EventLogicRepeat;
							break;
						}
					case "LogicAndEvent":
						{
							RMS.EventLogicAndBlock EventLogicAnd = new RMS.EventLogicAndBlock(MusicScript);
							// Children are read one level deeper into the same StackSize, and each
							// one becomes a weak reference in this LogicAnd, in document order.
							foreach (RMS.SequenceEventBlock ChildEvent in ReadSequenceEventBlocks(Element, ref StackSize, XMLContext, false, Depth + 1))
								EventLogicAnd.Events.Target.Add(new RMS.WeakReferenceInterface<RMS.SequenceEventBlock>(MusicScript, ChildEvent));
							Composition.EventLogicAnds.Target.Add(EventLogicAnd);
							Event = EventLogicAnd;
							break;
						}
					case "SilenceEvent":
						{
							XAttribute TimeAttribute = Element.Attribute("Time");
							float MinTime, MaxTime;
							// Time sets both bounds. Without it, both MinTime and MaxTime are
							// required.
							if (TimeAttribute != null) MaxTime = MinTime = XMLContext.AttributeToSingle(TimeAttribute);
							else { MinTime = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "MinTime")); MaxTime = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "MaxTime")); }
							RMS.EventSilenceBlock EventSilence = new RMS.EventSilenceBlock(
								new RMS.FloatInterface(MusicScript, MinTime),
								new RMS.FloatInterface(MusicScript, MaxTime)
							);
							Composition.EventSilences.Target.Add(EventSilence);
							Event = EventSilence;
							break;
						}
					case "StreamEvent":
						{
							// The stream is looked up by name. Streams is filled before any region
							// is read, and layer sequences are read only inside regions, so a
							// stream from any file in the composition can be named.
							RMS.StreamBlock Stream = Streams.Get(XMLContext.GetAttribute(Element, "Name"), XMLContext);
							RMS.EventStreamBlock EventStream = new RMS.EventStreamBlock(
								new RMS.WeakReferenceInterface<RMS.StreamBlock>(MusicScript, Stream)
							);
							Composition.EventStreams.Target.Add(EventStream);
							Event = EventStream;
							break;
						}
					case "ClipEvent":
						{
							// Clips are looked up by name in the same way, and they too are filled
							// before regions.
							RMS.ClipBlock Clip = Clips.Get(XMLContext.GetAttribute(Element, "Name"), XMLContext);
							RMS.EventClipBlock EventClip = new RMS.EventClipBlock(
								new RMS.WeakReferenceInterface<RMS.ClipBlock>(MusicScript, Clip)
							);
							Composition.EventClips.Target.Add(EventClip);
							Event = EventClip;
							break;
						}
					case "LogicOrEvent":
						{
							RMS.EventLogicOrBlock EventLogicOr = new RMS.EventLogicOrBlock(MusicScript);
							foreach (RMS.SequenceEventBlock ChildEvent in ReadSequenceEventBlocks(Element, ref StackSize, XMLContext, false, Depth + 1))
								EventLogicOr.Events.Target.Add(new RMS.WeakReferenceInterface<RMS.SequenceEventBlock>(MusicScript, ChildEvent));
							Composition.EventLogicOrs.Target.Add(EventLogicOr);
							Event = EventLogicOr;
							break;
						}
					case "VarVolumeEvent":
						{
							float Volume = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "Volume"));
							RMS.EventVarVolumeBlock EventVarVolume = new RMS.EventVarVolumeBlock(
								new RMS.FloatInterface(MusicScript, Volume)
							);
							Composition.EventVarVolumes.Target.Add(EventVarVolume);
							Event = EventVarVolume;
							break;
						}
					case "VarPitchEvent":
						{
							float Pitch = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "Pitch"));
							RMS.EventVarPitchBlock EventVarPitch = new RMS.EventVarPitchBlock(
								new RMS.FloatInterface(MusicScript, Pitch)
							);
							Composition.EventVarPitches.Target.Add(EventVarPitch);
							Event = EventVarPitch;
							break;
						}
					case "VarVolumeRandMinEvent":
						{
							float VolumeRandMin = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "VolumeRandMin"));
							RMS.EventVarVolumeRandMinBlock EventVarVolumeRandMin = new RMS.EventVarVolumeRandMinBlock(
								new RMS.FloatInterface(MusicScript, VolumeRandMin)
							);
							Composition.EventVarVolumeRandMins.Target.Add(EventVarVolumeRandMin);
							Event = EventVarVolumeRandMin;
							break;
						}
					case "VarVolumeRandMaxEvent":
						{
							float VolumeRandMax = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "VolumeRandMax"));
							RMS.EventVarVolumeRandMaxBlock EventVarVolumeRandMax = new RMS.EventVarVolumeRandMaxBlock(
								new RMS.FloatInterface(MusicScript, VolumeRandMax)
							);
							Composition.EventVarVolumeRandMaxs.Target.Add(EventVarVolumeRandMax);
							Event = EventVarVolumeRandMax;
							break;
						}
					case "VarPitchRandMinEvent":
						{
							float PitchRandMin = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "PitchRandMin"));
							RMS.EventVarPitchRandMinBlock EventVarPitchRandMin = new RMS.EventVarPitchRandMinBlock(
								new RMS.FloatInterface(MusicScript, PitchRandMin)
							);
							Composition.EventVarPitchRandMins.Target.Add(EventVarPitchRandMin);
							Event = EventVarPitchRandMin;
							break;
						}
					case "VarPitchRandMaxEvent":
						{
							float PitchRandMax = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "PitchRandMax"));
							RMS.EventVarPitchRandMaxBlock EventVarPitchRandMax = new RMS.EventVarPitchRandMaxBlock(
								new RMS.FloatInterface(MusicScript, PitchRandMax)
							);
							Composition.EventVarPitchRandMaxs.Target.Add(EventVarPitchRandMax);
							Event = EventVarPitchRandMax;
							break;
						}
					case "VarAuxGainEvent":
						{
							// Both the aux number and its gain are required.
							uint AuxNumber = XMLContext.AttributeToUInt32(XMLContext.GetAttribute(Element, "AuxNumber"));
							float AuxGain = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "AuxGain"));
							RMS.EventVarAuxGainBlock EventVarAuxGain = new RMS.EventVarAuxGainBlock(
								new RMS.UInt32Interface(MusicScript, AuxNumber),
								new RMS.FloatInterface(MusicScript, AuxGain)
							);
							Composition.EventVarAuxGains.Target.Add(EventVarAuxGain);
							Event = EventVarAuxGain;
							break;
						}
					case "VarPositionalEvent":
						{
							bool Positional = XMLContext.AttributeToBoolean(XMLContext.GetAttribute(Element, "Positional"));
							RMS.EventVarPositionalBlock EventVarPositional = new RMS.EventVarPositionalBlock(
								new RMS.BoolInterface(MusicScript, Positional)
							);
							Composition.EventVarPositionals.Target.Add(EventVarPositional);
							Event = EventVarPositional;
							break;
						}
					case "VarPosFallOffEvent":
						{
							float PosFallOff = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "PosFallOff"));
							RMS.EventVarPosFallOffBlock EventVarPosFallOff = new RMS.EventVarPosFallOffBlock(
								new RMS.FloatInterface(MusicScript, PosFallOff)
							);
							Composition.EventVarPosFallOffs.Target.Add(EventVarPosFallOff);
							Event = EventVarPosFallOff;
							break;
						}
					case "VarPosDistMinEvent":
						{
							float PosDistMin = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "PosDistMin"));
							RMS.EventVarPosDistMinBlock EventVarPosDistMin = new RMS.EventVarPosDistMinBlock(
								new RMS.FloatInterface(MusicScript, PosDistMin)
							);
							Composition.EventVarPosDistMins.Target.Add(EventVarPosDistMin);
							Event = EventVarPosDistMin;
							break;
						}
					case "VarPosDistMaxEvent":
						{
							float PosDistMax = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "PosDistMax"));
							RMS.EventVarPosDistMaxBlock EventVarPosDistMax = new RMS.EventVarPosDistMaxBlock(
								new RMS.FloatInterface(MusicScript, PosDistMax)
							);
							Composition.EventVarPosDistMaxs.Target.Add(EventVarPosDistMax);
							Event = EventVarPosDistMax;
							break;
						}
					case "CallbackEvent":
						{
							string CallbackName = XMLContext.GetAttributeValue(XMLContext.GetAttribute(Element, "CallbackName"));
							// The callback name is kept as text and is not checked against
							// anything here.
							RMS.EventCallbackBlock EventCallback = new RMS.EventCallbackBlock(new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, CallbackName)));
							Composition.EventCallbacks.Target.Add(EventCallback);
							Event = EventCallback;
							break;
						}
					default:
						// Beat children are skipped only when the caller asked for it, as
						// ReadSequenceBlock does for a Layer, whose Beats ReadBeatSetBlock reads.
						// Any other unknown element name throws.
						if (IgnoreBeats && String.Equals(Element.Name.LocalName, "Beat", StringComparison.Ordinal)) return null;
						XMLContext.ThrowUnexpectedElement(Element); return null;
				}
				// The event itself takes one level below its parent, and StackSize keeps the
				// largest value reached.
				Depth++;
				if (Depth > StackSize) StackSize = Depth;
				return Event;
			}
			/// <summary>
			/// Reads the element children in document order and skips text, comments and other
			/// non-element nodes. Null results, which come from skipped Beats, are left out of the
			/// list.
			/// </summary>
			private List<RMS.SequenceEventBlock> ReadSequenceEventBlocks(XElement Element, ref uint StackSize, XMLContext XMLContext, bool IgnoreBeats, uint Depth = 0)
			{
				List<RMS.SequenceEventBlock> Events = new List<RMS.SequenceEventBlock>();
				foreach (XNode Node in Element.Nodes())
				{
					if (Node.NodeType != XmlNodeType.Element) continue;
					XElement ChildElement = (XElement)Node;
					RMS.SequenceEventBlock Event = ReadSequenceEventBlock(ChildElement, ref StackSize, XMLContext, Depth, IgnoreBeats);
					if (Event != null) Events.Add(Event);
				}
				return Events;
			}

			/// <summary>
			/// Records whether a sequence root sits directly under a Sequence or inside a
			/// LogicRepeatEvent. ShouldForceLogicAndEvent decides differently for the two.
			/// </summary>
			private enum ShouldForceLogicAndEventParentType
			{
				Sequence, LogicRepeatEvent
			}

			/// <summary>
			/// Decides whether the root events need a LogicAnd wrapper. Zero events or more than
			/// one always do, so an empty sequence gets an empty LogicAnd. A single LogicAnd never
			/// does. Unless forcing is turned off, a single event under a repeat is wrapped, and so
			/// is a single StreamEvent. A single ClipEvent directly in a sequence is not wrapped.
			/// </summary>
			private bool ShouldForceLogicAndEvent(IList<RMS.SequenceEventBlock> Events, ShouldForceLogicAndEventParentType ShouldForceLogicAndParentType)
			{
				if (Events.Count != 1) return true;
				RMS.SequenceEventBlock Event = Events[0];
				if (Event is RMS.EventLogicAndBlock) return false;
				if (!NoForceRedundantLogicAndEvents)
				{
					if (ShouldForceLogicAndParentType == ShouldForceLogicAndEventParentType.LogicRepeatEvent) return true;
					if (Event is RMS.EventStreamBlock) return true;
				}
				return false;
			}

			/// <summary>
			/// StackSize starts at 0 for every root. Events[0] is used only when
			/// ShouldForceLogicAndEvent returned false, which needs exactly one event. The wrapper
			/// adds one level, so two plain events give a StackSize of 1 + 1 = 2.
			/// </summary>
			private RMS.SequenceEventBlock ReadSequenceRootEventBlock(XElement Element, out uint StackSize, XMLContext XMLContext, ShouldForceLogicAndEventParentType ShouldForceLogicAndParentType, bool IgnoreBeats)
			{
				StackSize = 0;
				List<RMS.SequenceEventBlock> Events = ReadSequenceEventBlocks(Element, ref StackSize, XMLContext, IgnoreBeats);
				if (!ShouldForceLogicAndEvent(Events, ShouldForceLogicAndParentType)) return Events[0];
				RMS.EventLogicAndBlock LogicAnd = new RMS.EventLogicAndBlock(MusicScript);
				foreach (RMS.SequenceEventBlock ChildEvent in Events)
					LogicAnd.Events.Target.Add(new RMS.WeakReferenceInterface<RMS.SequenceEventBlock>(MusicScript, ChildEvent));
				Composition.EventLogicAnds.Target.Add(LogicAnd);
				StackSize++;
				return LogicAnd;
			}

			/// <summary>
			/// Beat children are skipped because a Layer element holds both Beat and event
			/// children. The sequence stores its root event and the deepest level found.
			/// </summary>
			private RMS.SequenceBlock ReadSequenceBlock(XElement Element, XMLContext XMLContext)
			{
				RMS.SequenceEventBlock RootEvent; uint StackSize;
				RootEvent = ReadSequenceRootEventBlock(Element, out StackSize, XMLContext, ShouldForceLogicAndEventParentType.Sequence, true);
				RMS.SequenceBlock Sequence = new RMS.SequenceBlock(new RMS.WeakReferenceInterface<RMS.SequenceEventBlock>(MusicScript, RootEvent), new RMS.UInt32Interface(MusicScript, StackSize));
				Composition.Sequences.Target.Add(Sequence);
				return Sequence;
			}

			/// <summary>
			/// The same Layer element is read twice: once by ReadBeatSetBlock, which ignores
			/// everything except Beats, and once as a sequence, which skips Beats. Constant
			/// defaults to true and Volume to 1.
			/// </summary>
			private RMS.LayerBlock ReadLayer(XElement Element, XMLContext XMLContext)
			{
				string Name = XMLContext.GetAttributeValue(XMLContext.GetAttribute(Element, "Name"));
				XAttribute ConstantAttribute = Element.Attribute("Constant");
				bool Constant = (ConstantAttribute != null) ? XMLContext.AttributeToBoolean(ConstantAttribute) : true;
				RMS.BeatSetBlock BeatSet = ReadBeatSetBlock(Element, XMLContext, true);
				RMS.SequenceBlock Sequence = ReadSequenceBlock(Element, XMLContext);
				XAttribute VolumeAttribute = Element.Attribute("Volume");
				float Volume = (VolumeAttribute != null) ? XMLContext.AttributeToSingle(VolumeAttribute) : 1;
				return new RMS.LayerBlock(
					new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, Name)),
					new RMS.BoolInterface(MusicScript, Constant),
					BeatSet,
					new RMS.WeakReferenceInterface<RMS.SequenceBlock>(MusicScript, Sequence),
					new RMS.FloatInterface(MusicScript, Volume)
				);
			}

			/// <summary>
			/// Builds a region with no exit region yet. The ExitRegion attribute, if present, is
			/// queued and resolved once all regions exist. Only Layer children are allowed. Each
			/// layer is linked from the region and also added to the composition's layer list.
			/// </summary>
			private RMS.RegionBlock ReadRegion(XElement Element, RMS.GroupBlock Group, XMLContext XMLContext)
			{
				string Name = XMLContext.GetAttributeValue(XMLContext.GetAttribute(Element, "Name"));
				XAttribute ExitRegionAttribute = Element.Attribute("ExitRegion");
				XAttribute VolumeAttribute = Element.Attribute("Volume");
				float Volume = (VolumeAttribute != null) ? XMLContext.AttributeToSingle(VolumeAttribute) : 1;

				RMS.RegionBlock NewRegion = new RMS.RegionBlock(
					new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, Name)),
					new RMS.WeakReferenceInterface<RMS.RegionBlock>(MusicScript, null),
					new RMS.WeakReferenceInterface<RMS.GroupBlock>(MusicScript, Group),
					new RMS.FloatInterface(MusicScript, Volume)
				);

				if (ExitRegionAttribute != null) ExitRegions.Add(new ExitRegion(NewRegion, ExitRegionAttribute, XMLContext));

				foreach (XNode Node in Element.Nodes())
				{
					if (Node.NodeType != XmlNodeType.Element) continue;
					XElement ChildElement = (XElement)Node;
					switch (ChildElement.Name.LocalName)
					{
						case "Layer":
							RMS.LayerBlock NewLayer = ReadLayer(ChildElement, XMLContext);
							NewRegion.Layers.Target.Add(new RMS.WeakReferenceInterface<RMS.LayerBlock>(MusicScript, NewLayer));
							Composition.Layers.Target.Add(NewLayer);
							break;
						default: XMLContext.ThrowUnexpectedElement(ChildElement); break;
					}
				}

				return NewRegion;
			}

			/// <summary>
			/// Beat text counts from 1 and is stored from 0, so "1" becomes 0 and "2.5" becomes
			/// 1.5. Layers pass IgnoreNonBeats so that their event children are allowed. Fade
			/// transitions do not, so any child there other than Beat throws.
			/// </summary>
			private RMS.BeatSetBlock ReadBeatSetBlock(XElement Element, XMLContext XMLContext, bool IgnoreNonBeats)
			{
				RMS.BeatSetBlock BeatSet = new RMS.BeatSetBlock(MusicScript);
				foreach (XNode Node in Element.Nodes())
				{
					if (Node.NodeType != XmlNodeType.Element) continue;
					XElement ChildElement = (XElement)Node;
					switch (ChildElement.Name.LocalName)
					{
						case "Beat":
							float Time = XMLContext.ElementToSingle(ChildElement) - 1;
							BeatSet.Beats.Target.Add(new RMS.FloatInterface(MusicScript, Time));
							break;
						default: if (!IgnoreNonBeats) XMLContext.ThrowUnexpectedElement(ChildElement); break;
					}
				}
				return BeatSet;
			}

			/// <summary>
			/// Source and target can each be "anything", which gives null. All four time values are
			/// required, and the Beat children become the transition's beat set.
			/// </summary>
			private RMS.FadeTransitionBlock ReadFadeTransition(XElement Element, XMLContext XMLContext)
			{
				RMS.RegionBlock SourceRegion = GetRegionOrAnything(XMLContext.GetAttribute(Element, "SourceRegion"), XMLContext);
				RMS.RegionBlock TargetRegion = GetRegionOrAnything(XMLContext.GetAttribute(Element, "TargetRegion"), XMLContext);
				float SourceTime = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "SourceTime"));
				float SourceStart = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "SourceStart"));
				float TargetTime = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "TargetTime"));
				float TargetStart = XMLContext.AttributeToSingle(XMLContext.GetAttribute(Element, "TargetStart"));
				RMS.BeatSetBlock BeatSet = ReadBeatSetBlock(Element, XMLContext, false);
				return new RMS.FadeTransitionBlock(
					new RMS.WeakReferenceInterface<RMS.RegionBlock>(MusicScript, SourceRegion),
					new RMS.WeakReferenceInterface<RMS.RegionBlock>(MusicScript, TargetRegion),
					new RMS.FloatInterface(MusicScript, SourceTime),
					new RMS.FloatInterface(MusicScript, SourceStart),
					new RMS.FloatInterface(MusicScript, TargetTime),
					new RMS.FloatInterface(MusicScript, TargetStart),
					BeatSet
				);
			}

			private RMS.StitchTransitionBlock ReadStitchTransition(XElement Element, XMLContext XMLContext)
			{
				RMS.RegionBlock SourceRegion = GetRegionOrAnything(XMLContext.GetAttribute(Element, "SourceRegion"), XMLContext);
				RMS.RegionBlock TargetRegion = GetRegionOrAnything(XMLContext.GetAttribute(Element, "TargetRegion"), XMLContext);
				XAttribute TransitionRegionAttribute = Element.Attribute("TransitionRegion");
				// TransitionRegion is optional. It goes through Regions.Get, so "anything" is
				// looked up here as a region name.
				RMS.RegionBlock TransitionRegion = (TransitionRegionAttribute != null) ? Regions.Get(TransitionRegionAttribute, XMLContext) : null;
				return new RMS.StitchTransitionBlock(
					new RMS.WeakReferenceInterface<RMS.RegionBlock>(MusicScript, SourceRegion),
					new RMS.WeakReferenceInterface<RMS.RegionBlock>(MusicScript, TargetRegion),
					new RMS.WeakReferenceInterface<RMS.RegionBlock>(MusicScript, TransitionRegion)
				);
			}

			/// <summary>
			/// Builds one action from its element name, adds it to the composition's list for that
			/// kind of action, and returns it. Every region reference must name a region that has
			/// already been read.
			/// </summary>
			private RMS.ActionBlock ReadActionBlock(XElement Element, XMLContext XMLContext)
			{
				switch (Element.Name.LocalName)
				{
					case "PlayRegionAction":
						{
							RMS.RegionBlock Region = Regions.Get(XMLContext.GetAttribute(Element, "Region"), XMLContext);
							RMS.RegionResumeType RegionResumeType = XMLContext.AttributeToRegionResumeType(XMLContext.GetAttribute(Element, "RegionResumeType"));
							RMS.PlayRegionActionBlock PlayRegionAction = new RMS.PlayRegionActionBlock(
								new RMS.WeakReferenceInterface<RMS.RegionBlock>(MusicScript, Region),
								new RMS.RegionResumeTypeInterface(MusicScript, RegionResumeType)
							);
							Composition.PlayRegionActions.Target.Add(PlayRegionAction);
							return PlayRegionAction;
						}
					case "PushRegionAction":
						{
							RMS.RegionBlock Region = Regions.Get(XMLContext.GetAttribute(Element, "Region"), XMLContext);
							RMS.RegionResumeType TargetRegionResumeType = XMLContext.AttributeToRegionResumeType(XMLContext.GetAttribute(Element, "TargetRegionResumeType"));
							RMS.RegionResumeType CurrentRegionResumeType = XMLContext.AttributeToRegionResumeType(XMLContext.GetAttribute(Element, "CurrentRegionResumeType"));
							RMS.PushRegionActionBlock PushRegionAction = new RMS.PushRegionActionBlock(
								new RMS.WeakReferenceInterface<RMS.RegionBlock>(MusicScript, Region),
								new RMS.RegionResumeTypeInterface(MusicScript, TargetRegionResumeType),
								new RMS.RegionResumeTypeInterface(MusicScript, CurrentRegionResumeType)
							);
							Composition.PushRegionActions.Target.Add(PushRegionAction);
							return PushRegionAction;
						}
					case "PopRegionAction":
						{
							XAttribute RegionAttribute = Element.Attribute("Region");
							// Region is optional for a pop, and null is stored when it is absent.
							RMS.RegionBlock Region = (RegionAttribute != null) ? Regions.Get(RegionAttribute, XMLContext) : null;
							RMS.PopRegionActionBlock PopRegionAction = new RMS.PopRegionActionBlock(
								new RMS.WeakReferenceInterface<RMS.RegionBlock>(MusicScript, Region)
							);
							Composition.PopRegionActions.Target.Add(PopRegionAction);
							return PopRegionAction;
						}
					case "StartLayerAction":
						{
							// Layer names are kept as text and are not checked against the layers
							// that have been read.
							string LayerName = XMLContext.GetAttributeValue(XMLContext.GetAttribute(Element, "LayerName"));
							RMS.StartLayerActionBlock StartLayerAction = new RMS.StartLayerActionBlock(
								new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, LayerName))
							);
							Composition.StartLayerActions.Target.Add(StartLayerAction);
							return StartLayerAction;
						}
					case "StopLayerAction":
						{
							string LayerName = XMLContext.GetAttributeValue(XMLContext.GetAttribute(Element, "LayerName"));
							RMS.StopLayerActionBlock StopLayerAction = new RMS.StopLayerActionBlock(
								new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, LayerName))
							);
							Composition.StopLayerActions.Target.Add(StopLayerAction);
							return StopLayerAction;
						}
					default: XMLContext.ThrowUnexpectedElement(Element); return null;
				}
			}

			/// <summary>
			/// An event takes one of three forms. With a State attribute, each StateValue child
			/// gives one list of actions, and the matrix comes from that single state. With State
			/// children instead, Actions and State children can appear in any order, and the matrix
			/// comes from the listed states. With neither, every child is an action in one list and
			/// the EventMatrix stays null.
			/// </summary>
			private RMS.EventBlock ReadEvent(XElement Element, XMLContext XMLContext)
			{
				string Name = XMLContext.GetAttributeValue(XMLContext.GetAttribute(Element, "Name"));
				RMS.EventBlock Event = new RMS.EventBlock(new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, Name)), new RMS.WeakReferenceInterface<RMS.EventMatrixBlock>(MusicScript, null));
				XAttribute StateAttribute = Element.Attribute("State");
				if (StateAttribute != null)
				{
					RMS.StateBlock State = States.Get(StateAttribute, XMLContext);
					foreach (XNode Node in Element.Nodes())
					{
						if (Node.NodeType != XmlNodeType.Element) continue;
						XElement ChildElement = (XElement)Node;
						switch (ChildElement.Name.LocalName)
						{
							case "StateValue":
								RMS.ArrayInterface<RMS.WeakReferenceInterface<RMS.ActionBlock>> Actions = new RMS.ArrayInterface<RMS.WeakReferenceInterface<RMS.ActionBlock>>(MusicScript);
								Event.Actions.Target.Add(new RMS.StrongReferenceInterface<RMS.ArrayInterface<RMS.WeakReferenceInterface<RMS.ActionBlock>>>(Actions));
								foreach (XNode ChildNode in ChildElement.Nodes())
								{
									if (ChildNode.NodeType != XmlNodeType.Element) continue;
									XElement ChildChildElement = (XElement)ChildNode;
									RMS.ActionBlock Action = ReadActionBlock(ChildChildElement, XMLContext);
									Actions.Add(new RMS.WeakReferenceInterface<RMS.ActionBlock>(MusicScript, Action));
								}
								break;
							default: XMLContext.ThrowUnexpectedElement(ChildElement); break;
						}
					}
					// The matrix the composition returns for this one state is stored on the
					// event. States must have been read already, which ReadCompositionElements
					// makes sure of.
					Event.EventMatrix.Target = Composition.GetEventMatrix(new RMS.StateBlock[] { State });
				}
				else
				{
					// This local list hides the States field, which is why the lookup below goes
					// through this.States.
					List<RMS.StateBlock> States = new List<RMS.StateBlock>();
					// A single State child is enough to choose the matrix form. After that, any
					// child other than Actions or State throws.
					if (Element.Element("State") != null)
					{
						foreach (XNode Node in Element.Nodes())
						{
							if (Node.NodeType != XmlNodeType.Element) continue;
							XElement ChildElement = (XElement)Node;
							switch (ChildElement.Name.LocalName)
							{
								case "Actions":
									RMS.ArrayInterface<RMS.WeakReferenceInterface<RMS.ActionBlock>> Actions = new RMS.ArrayInterface<RMS.WeakReferenceInterface<RMS.ActionBlock>>(MusicScript);
									Event.Actions.Target.Add(new RMS.StrongReferenceInterface<RMS.ArrayInterface<RMS.WeakReferenceInterface<RMS.ActionBlock>>>(Actions));
									foreach (XNode ChildNode in ChildElement.Nodes())
									{
										if (ChildNode.NodeType != XmlNodeType.Element) continue;
										XElement ChildChildElement = (XElement)ChildNode;
										RMS.ActionBlock Action = ReadActionBlock(ChildChildElement, XMLContext);
										Actions.Add(new RMS.WeakReferenceInterface<RMS.ActionBlock>(MusicScript, Action));
									}
									break;
								case "State":
									RMS.StateBlock NewState = this.States.Get(ChildElement, XMLContext);
									States.Add(NewState);
									break;
								default: XMLContext.ThrowUnexpectedElement(ChildElement); break;
							}
						}
						Event.EventMatrix.Target = Composition.GetEventMatrix(States);
					}
					else
					{
						RMS.ArrayInterface<RMS.WeakReferenceInterface<RMS.ActionBlock>> Actions = new RMS.ArrayInterface<RMS.WeakReferenceInterface<RMS.ActionBlock>>(MusicScript);
						Event.Actions.Target.Add(new RMS.StrongReferenceInterface<RMS.ArrayInterface<RMS.WeakReferenceInterface<RMS.ActionBlock>>>(Actions));
						foreach (XNode Node in Element.Nodes())
						{
							if (Node.NodeType != XmlNodeType.Element) continue;
							XElement ChildElement = (XElement)Node;
							RMS.ActionBlock Action = ReadActionBlock(ChildElement, XMLContext);
							Actions.Add(new RMS.WeakReferenceInterface<RMS.ActionBlock>(MusicScript, Action));
						}
					}
				}
				return Event;
			}

			/// <summary>
			/// Each Value child adds one string value to the state, in document order. Any other
			/// child throws.
			/// </summary>
			private RMS.StateBlock ReadState(XElement Element, XMLContext XMLContext)
			{
				string Name = XMLContext.GetAttributeValue(XMLContext.GetAttribute(Element, "Name"));
				RMS.StateBlock NewState = new RMS.StateBlock(new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, Name)));
				foreach (XNode Node in Element.Nodes())
				{
					if (Node.NodeType != XmlNodeType.Element) continue;
					XElement ChildElement = (XElement)Node;
					switch (ChildElement.Name.LocalName)
					{
						case "Value":
							string Value = XMLContext.GetElementValue(ChildElement);
							NewState.Values.Target.Add(new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, Value)));
							break;
						default: XMLContext.ThrowUnexpectedElement(ChildElement); break;
					}
				}
				return NewState;
			}

			/// <summary>
			/// Handles the children of a Group. Nested groups are built straight away. Streams,
			/// clips and regions are queued together with this group, so they can be built after
			/// the RSD files they need. An Include here adds the included root's children to this
			/// same group and resolves paths against the included file's directory. Only a Name
			/// attribute on that root is warned about.
			/// </summary>
			private void AddGroupElements(XElement Element, RMS.GroupBlock Group, XMLContext XMLContext)
			{
				foreach (XNode Node in Element.Nodes())
				{
					if (Node.NodeType != XmlNodeType.Element) continue;
					XElement ChildElement = (XElement)Node;
					switch (ChildElement.Name.LocalName)
					{
						case "Group":
							{
								RMS.GroupBlock NewGroup = ReadGroup(ChildElement, Group, XMLContext);
								if (Group != null) Group.Children.Target.Add(NewGroup);
								else Composition.RootGroups.Target.Add(NewGroup);
								break;
							}
						case "Stream":
							StreamElements.Add(new GroupElementContext(ChildElement, Group, XMLContext));
							break;
						case "Clip":
							ClipElements.Add(new GroupElementContext(ChildElement, Group, XMLContext));
							break;
						case "Region":
							RegionElements.Add(new GroupElementContext(ChildElement, Group, XMLContext));
							break;
						case "Include":
							{
								XAttribute PathAttribute = XMLContext.GetAttribute(ChildElement, "Path");
								string Path = XMLContext.GetAttributeValue(PathAttribute);
								string FullPath = XMLContext.GetPath(Path);
								XDocument Document;
								// Missing files and folders arrive as IOException subclasses and
								// are reported with the including file and line. XML syntax errors
								// keep their own message and gain the full path of the file that
								// failed.
								try { Document = XDocument.Load(FullPath, LoadOptions.SetLineInfo); }
								catch (IOException) { throw new Exception("Could not find XML file \"" + FullPath + "\" included on line " + ((IXmlLineInfo)PathAttribute).LineNumber + " of \"" + XMLContext.Path + "\"."); }
								catch (XmlException ex) { throw new Exception(ex.Message + " \"" + FullPath + "\"."); }
								XMLContext IncludeXMLContext = new XMLContext(FullPath, System.IO.Path.GetDirectoryName(FullPath), XMLContext.WarningCallback);
								XAttribute NameAttribute = Document.Root.Attribute("Name");
								if (NameAttribute != null) ShowIgnoredRootAttributeWarning(NameAttribute, IncludeXMLContext);
								AddGroupElements(Document.Root, Group, IncludeXMLContext);
								break;
							}
						default: XMLContext.ThrowUnexpectedElement(ChildElement); break;
					}
				}
			}

			/// <summary>
			/// Handles the top level of a Composition. Streams, clips and regions outside any Group
			/// go into the default group, which is created the first time one of them appears.
			/// Everything except groups is queued for the second pass. An included composition file
			/// is merged in as if its children were written here.
			/// </summary>
			private void AddCompositionElements(XElement Element, XMLContext XMLContext)
			{
				foreach (XNode Node in Element.Nodes())
				{
					if (Node.NodeType != XmlNodeType.Element) continue;
					XElement ChildElement = (XElement)Node;
					switch (ChildElement.Name.LocalName)
					{
						case "Group":
							{
								RMS.GroupBlock NewGroup = ReadGroup(ChildElement, null, XMLContext);
								Composition.RootGroups.Target.Add(NewGroup);
								break;
							}
						case "FadeTransition":
							FadeTransitionElements.Add(new ElementContext(ChildElement, XMLContext));
							break;
						case "StitchTransition":
							StitchTransitionElements.Add(new ElementContext(ChildElement, XMLContext));
							break;
						case "Event":
							EventElements.Add(new ElementContext(ChildElement, XMLContext));
							break;
						case "RSDFile":
							RSDFileElements.Add(new ElementContext(ChildElement, XMLContext));
							break;
						case "Stream":
							StreamElements.Add(new GroupElementContext(ChildElement, GetDefaultGroup(), XMLContext));
							break;
						case "Clip":
							ClipElements.Add(new GroupElementContext(ChildElement, GetDefaultGroup(), XMLContext));
							break;
						case "Region":
							RegionElements.Add(new GroupElementContext(ChildElement, GetDefaultGroup(), XMLContext));
							break;
						case "State":
							StateElements.Add(new ElementContext(ChildElement, XMLContext));
							break;
						case "Include":
							{
								XAttribute PathAttribute = XMLContext.GetAttribute(ChildElement, "Path");
								string Path = XMLContext.GetAttributeValue(PathAttribute);
								string FullPath = XMLContext.GetPath(Path);
								XDocument Document;
								try { Document = XDocument.Load(FullPath, LoadOptions.SetLineInfo); }
								catch (IOException) { throw new Exception("Could not find XML file \"" + FullPath + "\" included on line " + ((IXmlLineInfo)PathAttribute).LineNumber + " of \"" + XMLContext.Path + "\"."); }
								catch (XmlException ex) { throw new Exception(ex.Message + " \"" + FullPath + "\"."); }
								XMLContext IncludeXMLContext = new XMLContext(FullPath, System.IO.Path.GetDirectoryName(FullPath), XMLContext.WarningCallback);
								XAttribute NameAttribute = Document.Root.Attribute("Name");
								XAttribute SoundMemoryMaxAttribute = Document.Root.Attribute("SoundMemoryMax");
								XAttribute CacheMemoryMaxAttribute = Document.Root.Attribute("CacheMemoryMax");
								XAttribute StreamSizeMinAttribute = Document.Root.Attribute("StreamSizeMin");
								// Only the outer Composition's memory and name attributes are
								// read, so the same attributes on an included root only raise
								// warnings.
								if (NameAttribute != null) ShowIgnoredRootAttributeWarning(NameAttribute, IncludeXMLContext);
								if (SoundMemoryMaxAttribute != null) ShowIgnoredRootAttributeWarning(SoundMemoryMaxAttribute, IncludeXMLContext);
								if (CacheMemoryMaxAttribute != null) ShowIgnoredRootAttributeWarning(CacheMemoryMaxAttribute, IncludeXMLContext);
								if (StreamSizeMinAttribute != null) ShowIgnoredRootAttributeWarning(StreamSizeMinAttribute, IncludeXMLContext);
								AddCompositionElements(Document.Root, IncludeXMLContext);
								break;
							}
						default: XMLContext.ThrowUnexpectedElement(ChildElement); break;
					}
				}
			}

			/// <summary>
			/// TreeDepth is 0 for a root group and one more than the parent otherwise, so root,
			/// child and grandchild get 0, 1 and 2. The group exists before its children are read,
			/// so nested groups can point back to it as their parent.
			/// </summary>
			private RMS.GroupBlock ReadGroup(XElement Element, RMS.GroupBlock Group, XMLContext XMLContext)
			{
				string Name = XMLContext.GetAttributeValue(XMLContext.GetAttribute(Element, "Name"));
				RMS.GroupBlock NewGroup = new RMS.GroupBlock(new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, Name)), new RMS.WeakReferenceInterface<RMS.GroupBlock>(MusicScript, Group), new RMS.UInt32Interface(MusicScript, (Group != null) ? Group.TreeDepth.Value + 1 : 0));
				AddGroupElements(Element, NewGroup, XMLContext);
				return NewGroup;
			}

			/// <summary>
			/// Builds the queued elements in an order where every name lookup finds its target. RSD
			/// files come before streams and clips, which come before regions, whose layers refer
			/// to them. Regions come before exit regions, transitions and actions. States come
			/// before events. If this order changes, valid names start throwing not-found errors.
			/// </summary>
			private void ReadCompositionElements()
			{
				foreach (ElementContext RSDFileElementContext in RSDFileElements)
				{
					RMS.RSDFileBlock RSDFile = ReadRSDFile(RSDFileElementContext.Element, RSDFileElementContext.XMLContext);
					RSDFiles.Add(RSDFile, RSDFileElementContext.Element, RSDFileElementContext.XMLContext);
					Composition.RSDFiles.Target.Add(RSDFile);
				}
				RSDFileElements.Clear();
				foreach (GroupElementContext StreamElementContext in StreamElements)
				{
					RMS.StreamBlock Stream = ReadStream(StreamElementContext.Element, StreamElementContext.Group, StreamElementContext.XMLContext);
					Streams.Add(Stream, StreamElementContext.Element, StreamElementContext.XMLContext);
					Composition.Streams.Target.Add(Stream);
					// The queued group is never null here, because it is either the default group
					// or one built by ReadGroup.
					StreamElementContext.Group.Streams.Target.Add(new RMS.WeakReferenceInterface<RMS.StreamBlock>(MusicScript, Stream));
				}
				StreamElements.Clear();
				foreach (GroupElementContext ClipElementContext in ClipElements)
				{
					RMS.ClipBlock Clip = ReadClip(ClipElementContext.Element, ClipElementContext.Group, ClipElementContext.XMLContext);
					Clips.Add(Clip, ClipElementContext.Element, ClipElementContext.XMLContext);
					Composition.Clips.Target.Add(Clip);
					ClipElementContext.Group.Clips.Target.Add(new RMS.WeakReferenceInterface<RMS.ClipBlock>(MusicScript, Clip));
				}
				ClipElements.Clear();
				foreach (GroupElementContext RegionElementContext in RegionElements)
				{
					RMS.RegionBlock Region = ReadRegion(RegionElementContext.Element, RegionElementContext.Group, RegionElementContext.XMLContext);
					Regions.Add(Region, RegionElementContext.Element, RegionElementContext.XMLContext);
					Composition.Regions.Target.Add(Region);
					RegionElementContext.Group.Regions.Target.Add(new RMS.WeakReferenceInterface<RMS.RegionBlock>(MusicScript, Region));
				}
				RegionElements.Clear();
				foreach (ExitRegion ExitRegion in ExitRegions)
				{
					// Every region now exists, so an ExitRegion naming one that appears later in
					// the document still resolves. An unknown name throws at the attribute's own
					// file and line.
					ExitRegion.Region.ExitRegion.Target = Regions.Get(ExitRegion.Attribute, ExitRegion.XMLContext);
				}
				ExitRegions.Clear();
				foreach (ElementContext FadeTransition in FadeTransitionElements)
				{
					RMS.FadeTransitionBlock NewFadeTransition = ReadFadeTransition(FadeTransition.Element, FadeTransition.XMLContext);
					Composition.FadeTransitions.Target.Add(NewFadeTransition);
				}
				FadeTransitionElements.Clear();
				foreach (ElementContext StitchTransition in StitchTransitionElements)
				{
					RMS.StitchTransitionBlock NewStitchTransition = ReadStitchTransition(StitchTransition.Element, StitchTransition.XMLContext);
					Composition.StitchTransitions.Target.Add(NewStitchTransition);
				}
				StitchTransitionElements.Clear();
				foreach (ElementContext StateElement in StateElements)
				{
					RMS.StateBlock NewState = ReadState(StateElement.Element, StateElement.XMLContext);
					States.Add(NewState, StateElement.Element, StateElement.XMLContext);
					Composition.States.Target.Add(NewState);
				}
				StateElements.Clear();
				foreach (ElementContext Event in EventElements)
				{
					RMS.EventBlock NewEvent = ReadEvent(Event.Element, Event.XMLContext);
					Composition.Events.Target.Add(NewEvent);
				}
				EventElements.Clear();
			}

			/// <summary>
			/// Creates, only once, a root group with a fixed name, no parent and depth 0, and adds
			/// it to RootGroups. Its place among the root groups is where the first ungrouped
			/// stream, clip or region appears in the document.
			/// </summary>
			private RMS.GroupBlock GetDefaultGroup()
			{
				if (DefaultGroup == null)
				{
					DefaultGroup = new RMS.GroupBlock(new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, "simpsons2")), new RMS.WeakReferenceInterface<RMS.GroupBlock>(MusicScript, null), new RMS.UInt32Interface(MusicScript, 0));
					Composition.RootGroups.Target.Add(DefaultGroup);
				}
				return DefaultGroup;
			}

			/// <summary>
			/// Runs the collecting pass over the whole element, including its Includes, and then
			/// the building pass. A reference can therefore point to an item defined later, or in
			/// another file.
			/// </summary>
			public void ReadComposition(XElement Element, XMLContext XMLContext)
			{
				AddCompositionElements(Element, XMLContext);

				ReadCompositionElements();
			}
		}

		/// <summary>
		/// SoundMemoryMax, CacheMemoryMax and StreamSizeMin are required unsigned integers on the
		/// Composition element. The returned block is already filled in by its CompositionContext.
		/// </summary>
		private static RMS.CompositionBlock ReadComposition(Radical.MusicScript MusicScript, XElement Element, IList<string> RSDPaths, bool NoForceRedundantLogicAndEvents, XMLContext XMLContext)
		{
			uint SoundMemoryMax = XMLContext.AttributeToUInt32(XMLContext.GetAttribute(Element, "SoundMemoryMax"));
			uint CacheMemoryMax = XMLContext.AttributeToUInt32(XMLContext.GetAttribute(Element, "CacheMemoryMax"));
			uint StreamSizeMin = XMLContext.AttributeToUInt32(XMLContext.GetAttribute(Element, "StreamSizeMin"));

			RMS.CompositionBlock Composition = new RMS.CompositionBlock(
				new RMS.UInt32Interface(MusicScript, SoundMemoryMax),
				new RMS.UInt32Interface(MusicScript, CacheMemoryMax),
				new RMS.UInt32Interface(MusicScript, StreamSizeMin)
			);

			CompositionContext CompositionContext = new CompositionContext(RSDPaths, NoForceRedundantLogicAndEvents, Composition);
			CompositionContext.ReadComposition(Element, XMLContext);

			return Composition;
		}

		/// <summary>
		/// Reads the children of a project root. Each Composition needs a Name and is built as a
		/// separate composition. An Include brings in a file whose root children are read at this
		/// same project level.
		/// </summary>
		private static void ReadProjectElements(Radical.MusicScript MusicScript, XElement Element, IList<string> RSDPaths, bool NoForceRedundantLogicAndEvents, XMLContext XMLContext)
		{
			foreach (XNode Node in Element.Nodes())
			{
				if (Node.NodeType != XmlNodeType.Element) continue;
				XElement ChildElement = (XElement)Node;
				switch (ChildElement.Name.LocalName)
				{
					case "Composition":
						string Name = XMLContext.GetAttributeValue(XMLContext.GetAttribute(ChildElement, "Name"));
						RMS.CompositionBlock Composition = ReadComposition(MusicScript, ChildElement, RSDPaths, NoForceRedundantLogicAndEvents, XMLContext);
						// The composition is added to the project under its Name attribute.
						MusicScript.Project.AddInstance(Name, Composition);
						break;
					case "Include":
						{
							XAttribute PathAttribute = XMLContext.GetAttribute(ChildElement, "Path");
							string Path = XMLContext.GetAttributeValue(PathAttribute);
							string FullPath = XMLContext.GetPath(Path);
							XDocument Document;
							try { Document = XDocument.Load(FullPath, LoadOptions.SetLineInfo); }
							catch (IOException) { throw new Exception("Could not find XML file \"" + FullPath + "\" included on line " + ((IXmlLineInfo)PathAttribute).LineNumber + " of \"" + XMLContext.Path + "\"."); }
							catch (XmlException ex) { throw new Exception(ex.Message + " \"" + FullPath + "\"."); }
							XMLContext IncludeXMLContext = new XMLContext(FullPath, System.IO.Path.GetDirectoryName(FullPath), XMLContext.WarningCallback);
							XAttribute NameAttribute = Document.Root.Attribute("Name");
							if (NameAttribute != null) ShowIgnoredRootAttributeWarning(NameAttribute, IncludeXMLContext);
							ReadProjectElements(MusicScript, Document.Root, RSDPaths, NoForceRedundantLogicAndEvents, IncludeXMLContext);
							break;
						}
					default: XMLContext.ThrowUnexpectedElement(ChildElement); break;
				}
			}
		}

		/// <summary>
		/// A root named Composition is treated as a single composition, using the fixed project
		/// name "radmusic_comp" and instance name "my_comp". Any other root name is read as a
		/// project, whose Name attribute names the project block.
		/// </summary>
		private static void ReadProject(Radical.MusicScript MusicScript, XElement Element, IList<string> RSDPaths, bool NoForceRedundantLogicAndEvents, XMLContext XMLContext)
		{
			if (String.Equals(Element.Name.LocalName, "Composition", StringComparison.Ordinal))
			{
				MusicScript.Project = new RMS.ProjectBlock(new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, "radmusic_comp")));
				RMS.CompositionBlock Composition = ReadComposition(MusicScript, Element, RSDPaths, NoForceRedundantLogicAndEvents, XMLContext);
				MusicScript.Project.AddInstance("my_comp", Composition);
			}
			else
			{
				string ProjectName = XMLContext.GetAttributeValue(XMLContext.GetAttribute(Element, "Name"));
				MusicScript.Project = new RMS.ProjectBlock(new RMS.StrongReferenceInterface<RMS.StringInterface>(new RMS.StringInterface(MusicScript, ProjectName)));
				ReadProjectElements(MusicScript, Element, RSDPaths, NoForceRedundantLogicAndEvents, XMLContext);
			}
		}

		private static void ReadProject(Radical.MusicScript MusicScript, XDocument Document, IList<string> RSDPaths, bool NoForceRedundantLogicAndEvents, XMLContext XMLContext)
		{
			ReadProject(MusicScript, Document.Root, RSDPaths, NoForceRedundantLogicAndEvents, XMLContext);
		}

		/// <summary>
		/// Loads the main file with line information, so every later message can cite line numbers.
		/// Its directory becomes the base for Include paths. A missing or unreadable file, or badly
		/// formed XML, is reported as a FromXML.Exception.
		/// </summary>
		public static void ReadProject(Radical.MusicScript MusicScript, string Path, IList<string> RSDPaths, bool NoForceRedundantLogicAndEvents, Action<string> WarningCallback)
		{
			XDocument Document;
			try { Document = XDocument.Load(Path, LoadOptions.SetLineInfo); }
			catch (IOException) { throw new Exception("Could not find Input XML file \"" + Path + "\"."); }
			catch (XmlException ex) { throw new Exception(ex.Message + " \"" + Path + "\"."); }
			XMLContext XMLContext = new XMLContext(Path, System.IO.Path.GetDirectoryName(Path), WarningCallback);
			ReadProject(MusicScript, Document, RSDPaths, NoForceRedundantLogicAndEvents, XMLContext);
		}
	}
}
