/*
 * Serializes a music-script model, either one composition or a whole project, into XML. The public
 * static overloads form a chain: the path version opens a StreamWriter, the TextWriter version
 * wraps it in a tab-indented XmlTextWriter and writes the document start and end, and the
 * XmlWriter version builds a Context and writes only the root element. Context keeps five option
 * flags for the whole walk, because each public call creates a new instance. From there the walk
 * goes top-down: project to compositions, composition to groups, transitions, events, states, RSD
 * files, streams, clips and regions, then regions to layers and their recursive sequence event
 * trees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

using static DalnoZo.Radical.MusicScript;

namespace DalnoZo.RadMusicScriptBuilder {
	/// <summary>
	/// The entry points differ only in their output target, and each one passes all five flags down
	/// unchanged to the next overload.
	/// </summary>
	public static class ToXML {

		/// <summary>
		/// Holds the output options so the recursive write methods can read them as fields instead
		/// of passing them as parameters; one instance serves a single public call.
		/// </summary>
		private class Context {

			/// <summary>
			/// When set, an XML comment with the sequence's StackSize is written before each
			/// layer's sequence events.
			/// </summary>
			private bool IncludeStackSizes;
			/// <summary>
			/// When set, a LogicAnd event in a root position loses its wrapper element and its
			/// children are written straight into the parent.
			/// </summary>
			private bool InlineRootLogicAndEvents;
			/// <summary>
			/// Chooses between writing streams, clips and regions nested under the group tree or as
			/// flat lists at the end of the composition.
			/// </summary>
			private bool IncludeGroups;
			/// <summary>
			/// When set, each Group gets an XML comment with its TreeDepth.
			/// </summary>
			private bool IncludeTreeDepths;
			/// <summary>
			/// When set, events with a one-state matrix still use the full Actions/State form
			/// instead of the compact StateValue form.
			/// </summary>
			private bool EventMatrices;

			public Context (bool IncludeStackSizes, bool InlineRootLogicAndEvents, bool IncludeGroups, bool IncludeTreeDepths, bool EventMatrices) {
				this.IncludeStackSizes = IncludeStackSizes;
				this.InlineRootLogicAndEvents = InlineRootLogicAndEvents;
				this.IncludeGroups = IncludeGroups;
				this.IncludeTreeDepths = IncludeTreeDepths;
				this.EventMatrices = EventMatrices;
			}

			/// <summary>
			/// Writes an empty RSDFile element whose attributes carry only the file name, size and
			/// audio format; XmlConvert keeps the numbers independent of culture.
			/// </summary>
			private void WriteRSDFile (XmlWriter Writer, RSDFileBlock RSDFile) {
				Writer.WriteStartElement("RSDFile");
				Writer.WriteAttributeString("FileName", (string) RSDFile.FileName.Target);
				Writer.WriteAttributeString("Size", XmlConvert.ToString((uint) RSDFile.Size));
				Writer.WriteAttributeString("AudioFormatEncoding", RSDFile.AudioFormat.Encoding.ToString());
				Writer.WriteAttributeString("AudioFormatChannels", XmlConvert.ToString((uint) RSDFile.AudioFormat.Channels));
				Writer.WriteAttributeString("AudioFormatBitResolution", XmlConvert.ToString((uint) RSDFile.AudioFormat.BitResolution));
				Writer.WriteAttributeString("AudioFormatSamplingRate", XmlConvert.ToString((uint) RSDFile.AudioFormat.SamplingRate));
				Writer.WriteEndElement();
			}

			/// <summary>
			/// Writes one Beat element per stored beat directly into the element that is already
			/// open, with no wrapper. Each value is shifted by one, so a stored 0 appears as 1 and
			/// a stored 3.5 appears as 4.5.
			/// </summary>
			private void WriteBeatSet (XmlWriter Writer, BeatSetBlock BeatSet) {
				for (int Index = 0; Index < BeatSet.Beats.Target.Count; Index++) {
					Writer.WriteStartElement("Beat");
					Writer.WriteValue(((float) BeatSet.Beats.Target[Index]) + 1);
					Writer.WriteEndElement();
				}
			}

			private void WriteFadeTransition (XmlWriter Writer, FadeTransitionBlock FadeTransition) {
				Writer.WriteStartElement("FadeTransition");
				// A missing source or target region is written as the literal "anything" rather
				// than leaving the attribute out.
				Writer.WriteAttributeString("SourceRegion", (FadeTransition.SourceRegion.Target == null ? null : (string) FadeTransition.SourceRegion.Target.Name.Target) ?? "anything");
				Writer.WriteAttributeString("TargetRegion", (FadeTransition.TargetRegion.Target == null ? null : (string) FadeTransition.TargetRegion.Target.Name.Target) ?? "anything");
				Writer.WriteAttributeString("SourceTime", XmlConvert.ToString((float) FadeTransition.SourceTime));
				Writer.WriteAttributeString("SourceStart", XmlConvert.ToString((float) FadeTransition.SourceStart));
				Writer.WriteAttributeString("TargetTime", XmlConvert.ToString((float) FadeTransition.TargetTime));
				Writer.WriteAttributeString("TargetStart", XmlConvert.ToString((float) FadeTransition.TargetStart));
				// The beats are child elements, so this call must come after every attribute of
				// FadeTransition has been written.
				WriteBeatSet(Writer, FadeTransition.BeatSet);
				Writer.WriteEndElement();
			}

			private void WriteStitchTransition (XmlWriter Writer, StitchTransitionBlock StitchTransition) {
				Writer.WriteStartElement("StitchTransition");
				Writer.WriteAttributeString("SourceRegion", (StitchTransition.SourceRegion.Target == null ? null : (string) StitchTransition.SourceRegion.Target.Name.Target) ?? "anything");
				Writer.WriteAttributeString("TargetRegion", (StitchTransition.TargetRegion.Target == null ? null : (string) StitchTransition.TargetRegion.Target.Name.Target) ?? "anything");
				// TransitionRegion is optional; the attribute is left out when no region is
				// referenced.
				if (StitchTransition.TransitionRegion.Target != null) Writer.WriteAttributeString("TransitionRegion", (string) StitchTransition.TransitionRegion.Target.Name.Target);
				Writer.WriteEndElement();
			}

			/// <summary>
			/// Switches on the action's type tag and uses GetOtherInterface to view the same block
			/// as its specific action type. Any tag not listed here throws
			/// InvalidOperationException, and that stops the whole document.
			/// </summary>
			private void WriteEventAction (XmlWriter Writer, ActionBlock Action) {
				switch (Action.Type.Value) {
					case ActionBlock.Types.PushRegion: {
						PushRegionActionBlock PushRegionAction = Action.GetOtherInterface<PushRegionActionBlock>();
						Writer.WriteStartElement("PushRegionAction");
						Writer.WriteAttributeString("Region", (string) PushRegionAction.Region.Target.Name.Target);
						Writer.WriteAttributeString("TargetRegionResumeType", PushRegionAction.TargetRegionResumeType.ToString());
						Writer.WriteAttributeString("CurrentRegionResumeType", PushRegionAction.CurrentRegionResumeType.ToString());
						Writer.WriteEndElement();
						break;
					}
					case ActionBlock.Types.PopRegion: {
						PopRegionActionBlock PopRegionAction = Action.GetOtherInterface<PopRegionActionBlock>();
						Writer.WriteStartElement("PopRegionAction");
						// PopRegion is the only action here whose Region attribute is optional.
						if (PopRegionAction.Region.Target != null) Writer.WriteAttributeString("Region", (string) PopRegionAction.Region.Target.Name.Target);
						Writer.WriteEndElement();
						break;
					}
					case ActionBlock.Types.PlayRegion: {
						PlayRegionActionBlock PlayRegionAction = Action.GetOtherInterface<PlayRegionActionBlock>();
						Writer.WriteStartElement("PlayRegionAction");
						Writer.WriteAttributeString("Region", (string) PlayRegionAction.Region.Target.Name.Target);
						Writer.WriteAttributeString("RegionResumeType", PlayRegionAction.RegionResumeType.ToString());
						Writer.WriteEndElement();
						break;
					}
					case ActionBlock.Types.StartLayer: {
						StartLayerActionBlock StartLayerAction = Action.GetOtherInterface<StartLayerActionBlock>();
						Writer.WriteStartElement("StartLayerAction");
						Writer.WriteAttributeString("LayerName", StartLayerAction.LayerName.Target.String);
						Writer.WriteEndElement();
						break;
					}
					case ActionBlock.Types.StopLayer: {
						StopLayerActionBlock StopLayerAction = Action.GetOtherInterface<StopLayerActionBlock>();
						Writer.WriteStartElement("StopLayerAction");
						Writer.WriteAttributeString("LayerName", StopLayerAction.LayerName.Target.String);
						Writer.WriteEndElement();
						break;
					}
					default: throw new InvalidOperationException();
				}
			}

			/// <summary>
			/// Writes the actions in list order, each as its own element, with no wrapping element.
			/// </summary>
			private void WriteEventActions (XmlWriter Writer, IList<WeakReferenceInterface<ActionBlock>> Actions) {
				foreach (WeakReferenceInterface<ActionBlock> Action in Actions)
					WriteEventAction(Writer, Action.Target);
			}

			/// <summary>
			/// An event has one of three shapes. With no matrix, the actions of list 0 are written
			/// directly inside Event. With a matrix and either the EventMatrices flag set or a
			/// state count other than one, each action list is wrapped in Actions and then each
			/// matrix state is named in a State element. Otherwise the single state becomes an
			/// attribute and each action list becomes a StateValue.
			/// </summary>
			private void WriteEvent (XmlWriter Writer, EventBlock Event) {
				Writer.WriteStartElement("Event");
				Writer.WriteAttributeString("Name", (string) Event.Name.Target);
				if (Event.EventMatrix.Target != null) {
					if (EventMatrices || (Event.EventMatrix.Target.States.Target.Count != 1)) {
						foreach (StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<ActionBlock>>> Actions in Event.Actions.Target) {
							Writer.WriteStartElement("Actions");
							WriteEventActions(Writer, Actions.Target);
							Writer.WriteEndElement();
						}
						foreach (WeakReferenceInterface<StateBlock> State in Event.EventMatrix.Target.States.Target) {
							Writer.WriteStartElement("State");
							Writer.WriteValue((string) State.Target.Name.Target);
							Writer.WriteEndElement();
						}
					} else {
						// The State attribute has to be written before the StateValue children are
						// opened, because XmlWriter accepts attributes only while the start tag is
						// open.
						Writer.WriteAttributeString("State", (string)Event.EventMatrix.Target.States.Target[0].Target.Name.Target);
						// Action list i is paired with value i of the single state, and that value
						// is written as a comment. For example, two action lists produce two
						// StateValue elements, commented with value 0 and value 1.
						for (int StateIndex = 0; StateIndex < Event.Actions.Target.Count; StateIndex++) {
							StrongReferenceInterface<ArrayInterface<WeakReferenceInterface<ActionBlock>>> Actions = Event.Actions.Target[StateIndex];
							Writer.WriteStartElement("StateValue");
							Writer.WriteComment((string)Event.EventMatrix.Target.States.Target[0].Target.Values.Target[StateIndex].Target);
							WriteEventActions(Writer, Actions.Target);
							Writer.WriteEndElement();
						}
					}
				} else WriteEventActions(Writer, Event.Actions.Target[0].Target);
				Writer.WriteEndElement();
			}

			/// <summary>
			/// Used for the children of LogicAnd and LogicOr, so nested logic events recurse
			/// through WriteSequenceEvent.
			/// </summary>
			private void WriteSequenceEvents (XmlWriter Writer, IList<WeakReferenceInterface<SequenceEventBlock>> SequenceEvents) {
				foreach (WeakReferenceInterface<SequenceEventBlock> SequenceEvent in SequenceEvents)
					WriteSequenceEvent(Writer, SequenceEvent.Target);
			}

			/// <summary>
			/// Dispatches on the sequence event's type tag. Leaf events become empty elements with
			/// attributes, LogicAnd and LogicOr wrap their children, and LogicRepeat wraps a single
			/// body. An unknown tag throws InvalidOperationException.
			/// </summary>
			private void WriteSequenceEvent (XmlWriter Writer, SequenceEventBlock SequenceEvent) {
				switch (SequenceEvent.Type.Value) {
					case SequenceEventBlock.Types.Clip: {
						EventClipBlock EventClip = SequenceEvent.GetOtherInterface<EventClipBlock>();
						Writer.WriteStartElement("ClipEvent");
						Writer.WriteAttributeString("Name", (string) EventClip.Clip.Target.Name.Target);
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.Stream: {
						EventStreamBlock EventStream = SequenceEvent.GetOtherInterface<EventStreamBlock>();
						Writer.WriteStartElement("StreamEvent");
						Writer.WriteAttributeString("Name", (string) EventStream.Stream.Target.Name.Target);
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.Silence: {
						EventSilenceBlock EventSilence = SequenceEvent.GetOtherInterface<EventSilenceBlock>();
						Writer.WriteStartElement("SilenceEvent");
						// Equal bounds collapse into a single Time attribute. For example,
						// min=max=2 gives Time="2", while min 1 and max 3 gives both MinTime and
						// MaxTime.
						if (EventSilence.MinTime.Value == EventSilence.MaxTime.Value) Writer.WriteAttributeString("Time", XmlConvert.ToString((float) EventSilence.MinTime));
						else {
							Writer.WriteAttributeString("MinTime", XmlConvert.ToString((float) EventSilence.MinTime));
							Writer.WriteAttributeString("MaxTime", XmlConvert.ToString((float) EventSilence.MaxTime));
						}
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.VarVolume: {
						EventVarVolumeBlock EventVarVolume = SequenceEvent.GetOtherInterface<EventVarVolumeBlock>();
						Writer.WriteStartElement("VarVolumeEvent");
						Writer.WriteAttributeString("Volume", XmlConvert.ToString((float) EventVarVolume.Volume));
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.VarPitch: {
						EventVarPitchBlock EventVarPitch = SequenceEvent.GetOtherInterface<EventVarPitchBlock>();
						Writer.WriteStartElement("VarPitchEvent");
						Writer.WriteAttributeString("Pitch", XmlConvert.ToString((float) EventVarPitch.Pitch));
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.VarVolumeRandMin: {
						EventVarVolumeRandMinBlock EventVarVolumeRandMin = SequenceEvent.GetOtherInterface<EventVarVolumeRandMinBlock>();
						Writer.WriteStartElement("VarVolumeRandMinEvent");
						Writer.WriteAttributeString("VolumeRandMin", XmlConvert.ToString((float) EventVarVolumeRandMin.VolumeRandMin));
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.VarVolumeRandMax: {
						EventVarVolumeRandMaxBlock EventVarVolumeRandMax = SequenceEvent.GetOtherInterface<EventVarVolumeRandMaxBlock>();
						Writer.WriteStartElement("VarVolumeRandMaxEvent");
						Writer.WriteAttributeString("VolumeRandMax", XmlConvert.ToString((float) EventVarVolumeRandMax.VolumeRandMax));
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.VarPitchRandMin: {
						EventVarPitchRandMinBlock EventVarPitchRandMin = SequenceEvent.GetOtherInterface<EventVarPitchRandMinBlock>();
						Writer.WriteStartElement("VarPitchRandMinEvent");
						Writer.WriteAttributeString("PitchRandMin", XmlConvert.ToString((float) EventVarPitchRandMin.PitchRandMin));
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.VarPitchRandMax: {
						EventVarPitchRandMaxBlock EventVarPitchRandMax = SequenceEvent.GetOtherInterface<EventVarPitchRandMaxBlock>();
						Writer.WriteStartElement("VarPitchRandMaxEvent");
						Writer.WriteAttributeString("PitchRandMax", XmlConvert.ToString((float) EventVarPitchRandMax.PitchRandMax));
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.VarAuxGain: {
						EventVarAuxGainBlock EventVarAuxGain = SequenceEvent.GetOtherInterface<EventVarAuxGainBlock>();
						Writer.WriteStartElement("VarAuxGainEvent");
						// This is the only variable event that writes two attributes: the aux
						// index as an unsigned integer and its gain as a float.
						Writer.WriteAttributeString("AuxNumber", XmlConvert.ToString((uint) EventVarAuxGain.AuxNumber));
						Writer.WriteAttributeString("AuxGain", XmlConvert.ToString((float) EventVarAuxGain.AuxGain));
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.VarPositional: {
						EventVarPositionalBlock EventVarPositional = SequenceEvent.GetOtherInterface<EventVarPositionalBlock>();
						Writer.WriteStartElement("VarPositionalEvent");
						Writer.WriteAttributeString("Positional", XmlConvert.ToString((bool) EventVarPositional.Positional));
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.VarPosFallOff: {
						EventVarPosFallOffBlock EventVarPosFallOff = SequenceEvent.GetOtherInterface<EventVarPosFallOffBlock>();
						Writer.WriteStartElement("VarPosFallOffEvent");
						Writer.WriteAttributeString("PosFallOff", XmlConvert.ToString((float) EventVarPosFallOff.PosFallOff));
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.VarPosDistMin: {
						EventVarPosDistMinBlock EventVarPosDistMin = SequenceEvent.GetOtherInterface<EventVarPosDistMinBlock>();
						Writer.WriteStartElement("VarPosDistMinEvent");
						Writer.WriteAttributeString("PosDistMin", XmlConvert.ToString((float) EventVarPosDistMin.PosDistMin));
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.VarPosDistMax: {
						EventVarPosDistMaxBlock EventVarPosDistMax = SequenceEvent.GetOtherInterface<EventVarPosDistMaxBlock>();
						Writer.WriteStartElement("VarPosDistMaxEvent");
						Writer.WriteAttributeString("PosDistMax", XmlConvert.ToString((float) EventVarPosDistMax.PosDistMax));
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.Callback: {
						EventCallbackBlock EventCallback = SequenceEvent.GetOtherInterface<EventCallbackBlock>();
						Writer.WriteStartElement("CallbackEvent");
						Writer.WriteAttributeString("CallbackName", (string) EventCallback.CallbackName.Target);
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.LogicAnd: {
						EventLogicAndBlock EventLogicAnd = SequenceEvent.GetOtherInterface<EventLogicAndBlock>();
						Writer.WriteStartElement("LogicAndEvent");
						WriteSequenceEvents(Writer, EventLogicAnd.Events.Target);
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.LogicOr: {
						EventLogicOrBlock EventLogicOr = SequenceEvent.GetOtherInterface<EventLogicOrBlock>();
						Writer.WriteStartElement("LogicOrEvent");
						WriteSequenceEvents(Writer, EventLogicOr.Events.Target);
						Writer.WriteEndElement();
						break;
					}
					case SequenceEventBlock.Types.LogicRepeat: {
						EventLogicRepeatBlock EventLogicRepeat = SequenceEvent.GetOtherInterface<EventLogicRepeatBlock>();
						Writer.WriteStartElement("LogicRepeatEvent");
						// uint.MaxValue acts as a marker whose attribute is left out, and equal
						// bounds collapse into Times. For example, 4/4 gives Times="4", 2/MaxValue
						// gives only MinTimes="2", and MaxValue/MaxValue gives no count attribute.
						if (EventLogicRepeat.MinTimes.Value == EventLogicRepeat.MaxTimes.Value) {
							if (EventLogicRepeat.MinTimes != uint.MaxValue) Writer.WriteAttributeString("Times", XmlConvert.ToString((uint) EventLogicRepeat.MinTimes));
						} else {
							if (EventLogicRepeat.MinTimes != uint.MaxValue) Writer.WriteAttributeString("MinTimes", XmlConvert.ToString((uint) EventLogicRepeat.MinTimes));
							if (EventLogicRepeat.MaxTimes != uint.MaxValue) Writer.WriteAttributeString("MaxTimes", XmlConvert.ToString((uint) EventLogicRepeat.MaxTimes));
						}
						// The repeated body is treated as a root position, so
						// InlineRootLogicAndEvents can unwrap a LogicAnd body into
						// LogicRepeatEvent directly.
						WriteSequenceRootEvent(Writer, EventLogicRepeat.Event.Target);
						Writer.WriteEndElement();
						break;
					}
					default: throw new InvalidOperationException();
				}
			}

			/// <summary>
			/// Only a root event is affected: the layer's sequence root or a repeat body. A
			/// LogicAnd inside LogicAnd or LogicOr is always written with its own element.
			/// </summary>
			private void WriteSequenceRootEvent (XmlWriter Writer, SequenceEventBlock SequenceEvent) {
				if ((SequenceEvent.Type.Value == SequenceEventBlock.Types.LogicAnd) && InlineRootLogicAndEvents) {
					WriteSequenceEvents(Writer, SequenceEvent.GetOtherInterface<EventLogicAndBlock>().Events.Target);
				} else WriteSequenceEvent(Writer, SequenceEvent);
			}

			private void WriteSequence (XmlWriter Writer, SequenceBlock Sequence) {
				// The comment is placed inside the enclosing Layer element, after the beats and
				// before the events.
				if (IncludeStackSizes) Writer.WriteComment("StackSize: " + Sequence.StackSize.ToString());
				WriteSequenceRootEvent(Writer, Sequence.RootEvent.Target);
			}

			/// <summary>
			/// Child order is attributes, then Beat elements, then the sequence's events, all
			/// directly inside Layer.
			/// </summary>
			private void WriteLayer (XmlWriter Writer, LayerBlock Layer) {
				Writer.WriteStartElement("Layer");
				Writer.WriteAttributeString("Name", (string) Layer.Name.Target);
				Writer.WriteAttributeString("Constant", XmlConvert.ToString((bool) Layer.Constant));
				Writer.WriteAttributeString("Volume", XmlConvert.ToString((float) Layer.Volume));
				WriteBeatSet(Writer, Layer.BeatSet);
				WriteSequence(Writer, Layer.Sequence.Target);
				Writer.WriteEndElement();
			}

			private void WriteRegion (XmlWriter Writer, RegionBlock Region) {
				Writer.WriteStartElement("Region");
				Writer.WriteAttributeString("Name", (string) Region.Name.Target);
				// ExitRegion is optional and is written by name only when it is set.
				if (Region.ExitRegion.Target != null) Writer.WriteAttributeString("ExitRegion", (string) Region.ExitRegion.Target.Name.Target);
				Writer.WriteAttributeString("Volume", XmlConvert.ToString((float) Region.Volume));
				foreach (WeakReferenceInterface<LayerBlock> Layer in Region.Layers.Target)
					WriteLayer(Writer, Layer.Target);
				Writer.WriteEndElement();
			}

			/// <summary>
			/// Adds only attributes to the element that is already open, so callers must call it
			/// before writing any child of Stream or Clip. StartBeat is shifted by one, as in
			/// WriteBeatSet, so a stored 0 becomes 1.
			/// </summary>
			private void WriteTempoTrack (XmlWriter Writer, TempoTrackBlock TempoTrack) {
				// The tempo track formats itself with the invariant culture, which keeps the
				// decimal separator the same on every machine.
				Writer.WriteAttributeString("TempoTrack", TempoTrack.ToString(CultureInfo.InvariantCulture));
				Writer.WriteAttributeString("TempoTrackStartBeat", XmlConvert.ToString((float) TempoTrack.StartBeat + 1));
			}

			private void WriteStream (XmlWriter Writer, StreamBlock Stream) {
				Writer.WriteStartElement("Stream");
				Writer.WriteAttributeString("Name", (string) Stream.Name.Target);
				// A stream refers to its RSD file by file name, the same value written as FileName
				// on RSDFile elements.
				Writer.WriteAttributeString("RSDFile", (string) Stream.RSDFile.Target.FileName.Target);
				Writer.WriteAttributeString("Streamed", XmlConvert.ToString((bool) Stream.Streamed));
				WriteTempoTrack(Writer, Stream.TempoTrack);
				Writer.WriteEndElement();
			}

			private void WriteClip (XmlWriter Writer, ClipBlock Clip) {
				Writer.WriteStartElement("Clip");
				Writer.WriteAttributeString("Name", (string) Clip.Name.Target);
				// Clips link to their RSD file by file name, the same way as streams.
				Writer.WriteAttributeString("RSDFile", (string) Clip.RSDFile.Target.FileName.Target);
				WriteTempoTrack(Writer, Clip.TempoTrack);
				Writer.WriteEndElement();
			}

			/// <summary>
			/// Values are written in stored order, and that is the same index order used for the
			/// StateValue comments in WriteEvent.
			/// </summary>
			private void WriteState (XmlWriter Writer, StateBlock State) {
				Writer.WriteStartElement("State");
				Writer.WriteAttributeString("Name", (string) State.Name.Target);
				foreach (StrongReferenceInterface<StringInterface> Value in State.Values.Target) {
					Writer.WriteStartElement("Value");
					Writer.WriteValue((string) Value.Target);
					Writer.WriteEndElement();
				}
				Writer.WriteEndElement();
			}

			/// <summary>
			/// Recurses depth-first: child groups first, then the group's streams, clips and
			/// regions, all nested inside this Group element.
			/// </summary>
			private void WriteGroup (XmlWriter Writer, GroupBlock Group) {
				Writer.WriteStartElement("Group");
				Writer.WriteAttributeString("Name", (string) Group.Name.Target);
				if (IncludeTreeDepths) Writer.WriteComment("TreeDepth: " + Group.TreeDepth.ToString());
				foreach (GroupBlock Child in Group.Children.Target) WriteGroup(Writer, Child);
				foreach (WeakReferenceInterface<StreamBlock> Stream in Group.Streams.Target)
					WriteStream(Writer, Stream.Target);
				foreach (WeakReferenceInterface<ClipBlock> Clip in Group.Clips.Target)
					WriteClip(Writer, Clip.Target);
				foreach (WeakReferenceInterface<RegionBlock> Region in Group.Regions.Target)
					WriteRegion(Writer, Region.Target);
				Writer.WriteEndElement();
			}

			/// <summary>
			/// All attributes come before any child. Child sections then follow in a fixed order:
			/// groups if enabled, fade and stitch transitions, events, states, RSD files, and
			/// finally the flat streams, clips and regions if groups are off. The name is given
			/// only when the call comes from a project.
			/// </summary>
			public void WriteComposition (XmlWriter Writer, CompositionBlock Composition, string Name = null) {
				Writer.WriteStartElement("Composition");
				if (Name != null) Writer.WriteAttributeString("Name", Name);
				Writer.WriteAttributeString("SoundMemoryMax", XmlConvert.ToString((uint) Composition.SoundMemoryMax));
				Writer.WriteAttributeString("CacheMemoryMax", XmlConvert.ToString((uint) Composition.CacheMemoryMax));
				Writer.WriteAttributeString("StreamSizeMin", XmlConvert.ToString((uint) Composition.StreamSizeMin));
				// With IncludeGroups on, streams, clips and regions are reached only through the
				// group tree, so anything not in a group does not appear in the output.
				if (IncludeGroups) {
					foreach (GroupBlock Group in Composition.RootGroups.Target) {
						WriteGroup(Writer, Group);
					}
				}
				foreach (FadeTransitionBlock FadeTransition in Composition.FadeTransitions.Target) WriteFadeTransition(Writer, FadeTransition);
				foreach (StitchTransitionBlock StitchTransition in Composition.StitchTransitions.Target) WriteStitchTransition(Writer, StitchTransition);
				foreach (EventBlock Event in Composition.Events.Target) WriteEvent(Writer, Event);
				foreach (StateBlock State in Composition.States.Target) WriteState(Writer, State);
				foreach (RSDFileBlock RSDFile in Composition.RSDFiles.Target) WriteRSDFile(Writer, RSDFile);
				// With IncludeGroups off, the flat lists replace the group tree and are written
				// last.
				if (!IncludeGroups) {
					foreach (StreamBlock Stream in Composition.Streams.Target) {
						WriteStream(Writer, Stream);
					}
					foreach (ClipBlock Clip in Composition.Clips.Target) {
						WriteClip(Writer, Clip);
					}
					foreach (RegionBlock Region in Composition.Regions.Target) {
						WriteRegion(Writer, Region);
					}
				}
				Writer.WriteEndElement();
			}

			/// <summary>
			/// Writes one Project element and places each composition instance inside it as a
			/// Composition child.
			/// </summary>
			public void WriteProject (XmlWriter Writer, ProjectBlock Project) {
				Writer.WriteStartElement("Project");
				Writer.WriteAttributeString("Name", Project.Name.Target.String);
				foreach (InstanceBlock Instance in Project.Instances.Target) {
					// Only instances whose type is the "comp" class are written and all others are
					// skipped. The instance's name becomes the Composition's Name attribute.
					if (Instance.Type.Target.IsClass("comp")) WriteComposition(Writer, Instance.Instance.Target.GetOtherInterface<CompositionBlock>(), Instance.Name.Target.String);
				}
				Writer.WriteEndElement();
			}
		}

		/// <summary>
		/// The caller owns the writer and the document framing; this call writes only the
		/// Composition element with no XML declaration.
		/// </summary>
		public static void WriteComposition (XmlWriter Writer, CompositionBlock Composition, bool IncludeStackSizes, bool InlineRootLogicAndEvents, bool IncludeGroups, bool IncludeTreeDepths, bool EventMatrices) {
			new Context(IncludeStackSizes, InlineRootLogicAndEvents, IncludeGroups, IncludeTreeDepths, EventMatrices).WriteComposition(Writer, Composition);
		}

		/// <summary>
		/// Works like the composition overload but writes a Project element; the caller still
		/// provides the document start and end.
		/// </summary>
		public static void WriteProject (XmlWriter Writer, ProjectBlock Project, bool IncludeStackSizes, bool InlineRootLogicAndEvents, bool IncludeGroups, bool IncludeTreeDepths, bool EventMatrices) {
			new Context(IncludeStackSizes, InlineRootLogicAndEvents, IncludeGroups, IncludeTreeDepths, EventMatrices).WriteProject(Writer, Project);
		}

		/// <summary>
		/// Sets up indented output, one tab per nesting level. The XML declaration and
		/// WriteEndDocument frame the composition, and WriteEndDocument closes any elements still
		/// open.
		/// </summary>
		public static void WriteComposition (TextWriter TextWriter, CompositionBlock Composition, bool IncludeStackSizes, bool InlineRootLogicAndEvents, bool IncludeGroups, bool IncludeTreeDepths, bool EventMatrices) {
			using (XmlTextWriter Writer = new XmlTextWriter(TextWriter)) {
				Writer.Formatting = Formatting.Indented;
				Writer.Indentation = 1;
				Writer.IndentChar = '\t';
				Writer.WriteStartDocument();
				WriteComposition(Writer, Composition, IncludeStackSizes, InlineRootLogicAndEvents, IncludeGroups, IncludeTreeDepths, EventMatrices);
				Writer.WriteEndDocument();
			}
		}

		/// <summary>
		/// Uses the same indentation and document framing as the TextWriter composition overload,
		/// but around a Project element.
		/// </summary>
		public static void WriteProject (TextWriter TextWriter, ProjectBlock Project, bool IncludeStackSizes, bool InlineRootLogicAndEvents, bool IncludeGroups, bool IncludeTreeDepths, bool EventMatrices) {
			using (XmlTextWriter Writer = new XmlTextWriter(TextWriter)) {
				Writer.Formatting = Formatting.Indented;
				Writer.Indentation = 1;
				Writer.IndentChar = '\t';
				Writer.WriteStartDocument();
				WriteProject(Writer, Project, IncludeStackSizes, InlineRootLogicAndEvents, IncludeGroups, IncludeTreeDepths, EventMatrices);
				Writer.WriteEndDocument();
			}
		}

		/// <summary>
		/// StreamWriter creates the file at Path, or overwrites it if it exists, and the file is
		/// disposed once the XML has been written.
		/// </summary>
		public static void WriteComposition (string Path, CompositionBlock Composition, bool IncludeStackSizes, bool InlineRootLogicAndEvents, bool IncludeGroups, bool IncludeTreeDepths, bool EventMatrices) {
			using (StreamWriter Writer = new StreamWriter(Path)) WriteComposition(Writer, Composition, IncludeStackSizes, InlineRootLogicAndEvents, IncludeGroups, IncludeTreeDepths, EventMatrices);
		}

		/// <summary>
		/// Opens the file the same way as the path composition overload and hands it to the
		/// TextWriter project overload.
		/// </summary>
		public static void WriteProject (string Path, ProjectBlock Project, bool IncludeStackSizes, bool InlineRootLogicAndEvents, bool IncludeGroups, bool IncludeTreeDepths, bool EventMatrices) {
			using (StreamWriter Writer = new StreamWriter(Path)) WriteProject(Writer, Project, IncludeStackSizes, InlineRootLogicAndEvents, IncludeGroups, IncludeTreeDepths, EventMatrices);
		}

	}

}
