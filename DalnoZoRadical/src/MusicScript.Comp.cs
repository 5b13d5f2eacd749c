/*
 * Defines the composition block, a 1248-bit record that holds three 32-bit limits followed by 36
 * strong pointers to arrays that own every kind of music block. The write constructor starts all
 * arrays empty. Callers then add blocks to them, and layout places each array as its own block
 * when its strong pointer is laid out. Weak pointers in events, actions, streams and matrices only
 * resolve to an address if their target sits in one of these arrays or under another strong owner.
 * GetEventMatrix is the one helper, and it avoids adding a second matrix for a state list that is
 * already stored.
 */
using System;
using System.Collections.Generic;

namespace DalnoZo.Radical {
    public partial class MusicScript {
        /// <summary>
        /// The layout is 39 fields of 32 bits each: three integers, then strong arrays that own
        /// every block of each kind. Weak pointers elsewhere may only target blocks owned here, or
        /// the write throws.
        /// </summary>
        [InterfaceSize(39 * 32)]
        [Name("comp")]
        public class CompositionBlock : Block {
            /// <summary>
            /// These are plain 32-bit numbers at bits 0, 32 and 64. Nothing in this class reads or
            /// checks them.
            /// </summary>
            [BlockOffset(0 * 32)]
            [Name("sound_memory_max")]
            public UInt32Interface SoundMemoryMax;

            [BlockOffset(1 * 32)]
            [Name("cache_memory_max")]
            public UInt32Interface CacheMemoryMax;

            [BlockOffset(2 * 32)]
            [Name("stream_size_min")]
            public UInt32Interface StreamSizeMin;

            /// <summary>
            /// From here on each field is a 32-bit pointer at 32 * n bits, so the block stays
            /// 32-bit aligned. For example Regions, at index 12, sits at bit 384 of the block.
            /// </summary>
            [BlockOffset(3 * 32)]
            [Name("root_groups")]
            public StrongReferenceInterface<ArrayInterface<GroupBlock>> RootGroups;

            [BlockOffset(4 * 32)]
            [Name("fade_transitions")]
            public StrongReferenceInterface<ArrayInterface<FadeTransitionBlock>> FadeTransitions;

            [BlockOffset(5 * 32)]
            [Name("stitch_transitions")]
            public StrongReferenceInterface<ArrayInterface<StitchTransitionBlock>> StitchTransitions;

            [BlockOffset(6 * 32)]
            [Name("events")]
            public StrongReferenceInterface<ArrayInterface<EventBlock>> Events;

            /// <summary>
            /// GetEventMatrix searches and grows this array.
            /// </summary>
            [BlockOffset(7 * 32)]
            [Name("event_matricies")]
            public StrongReferenceInterface<ArrayInterface<EventMatrixBlock>> EventMatrices;

            /// <summary>
            /// The states that event matrices and rand-state actions name are weak pointers, so
            /// they need their targets owned here or by another strong pointer.
            /// </summary>
            [BlockOffset(8 * 32)]
            [Name("states")]
            public StrongReferenceInterface<ArrayInterface<StateBlock>> States;

            [BlockOffset(9 * 32)]
            [Name("rsd_files")]
            public StrongReferenceInterface<ArrayInterface<RSDFileBlock>> RSDFiles;

            [BlockOffset(10 * 32)]
            [Name("streams")]
            public StrongReferenceInterface<ArrayInterface<StreamBlock>> Streams;

            [BlockOffset(11 * 32)]
            [Name("clips")]
            public StrongReferenceInterface<ArrayInterface<ClipBlock>> Clips;

            /// <summary>
            /// The region pointers in region actions are weak, so they need their targets owned
            /// here or by another strong pointer.
            /// </summary>
            [BlockOffset(12 * 32)]
            [Name("regions")]
            public StrongReferenceInterface<ArrayInterface<RegionBlock>> Regions;

            [BlockOffset(13 * 32)]
            [Name("sequences")]
            public StrongReferenceInterface<ArrayInterface<SequenceBlock>> Sequences;

            [BlockOffset(14 * 32)]
            [Name("layers")]
            public StrongReferenceInterface<ArrayInterface<LayerBlock>> Layers;

            /// <summary>
            /// Each event array from here to offset 32 is typed to one SequenceEventBlock subclass,
            /// so its item stride is that subclass's own size: 64 bits for clips, 96 bits for
            /// silences.
            /// </summary>
            [BlockOffset(15 * 32)]
            [Name("event_clip_array")]
            public StrongReferenceInterface<ArrayInterface<EventClipBlock>> EventClips;

            [BlockOffset(16 * 32)]
            [Name("event_stream_array")]
            public StrongReferenceInterface<ArrayInterface<EventStreamBlock>> EventStreams;

            [BlockOffset(17 * 32)]
            [Name("event_silence_array")]
            public StrongReferenceInterface<ArrayInterface<EventSilenceBlock>> EventSilences;

            [BlockOffset(18 * 32)]
            [Name("event_var_volume_array")]
            public StrongReferenceInterface<ArrayInterface<EventVarVolumeBlock>> EventVarVolumes;

            [BlockOffset(19 * 32)]
            [Name("event_var_pitch_array")]
            public StrongReferenceInterface<ArrayInterface<EventVarPitchBlock>> EventVarPitches;

            [BlockOffset(20 * 32)]
            [Name("event_var_volume_rand_min_array")]
            public StrongReferenceInterface<ArrayInterface<EventVarVolumeRandMinBlock>> EventVarVolumeRandMins;

            [BlockOffset(21 * 32)]
            [Name("event_var_volume_rand_max_array")]
            public StrongReferenceInterface<ArrayInterface<EventVarVolumeRandMaxBlock>> EventVarVolumeRandMaxs;

            [BlockOffset(22 * 32)]
            [Name("event_var_pitch_rand_min_array")]
            public StrongReferenceInterface<ArrayInterface<EventVarPitchRandMinBlock>> EventVarPitchRandMins;

            [BlockOffset(23 * 32)]
            [Name("event_var_pitch_rand_max_array")]
            public StrongReferenceInterface<ArrayInterface<EventVarPitchRandMaxBlock>> EventVarPitchRandMaxs;

            [BlockOffset(24 * 32)]
            [Name("event_var_aux_gain_array")]
            public StrongReferenceInterface<ArrayInterface<EventVarAuxGainBlock>> EventVarAuxGains;

            /// <summary>
            /// Items here are 40 bits each, so item i sits at 64 + 40 * i bits into the array. That
            /// is always a whole byte, as Seek requires.
            /// </summary>
            [BlockOffset(25 * 32)]
            [Name("event_var_positional_array")]
            public StrongReferenceInterface<ArrayInterface<EventVarPositionalBlock>> EventVarPositionals;

            [BlockOffset(26 * 32)]
            [Name("event_var_pos_fall_off_array")]
            public StrongReferenceInterface<ArrayInterface<EventVarPosFallOffBlock>> EventVarPosFallOffs;

            [BlockOffset(27 * 32)]
            [Name("event_var_pos_dist_min_array")]
            public StrongReferenceInterface<ArrayInterface<EventVarPosDistMinBlock>> EventVarPosDistMins;

            [BlockOffset(28 * 32)]
            [Name("event_var_pos_dist_max_array")]
            public StrongReferenceInterface<ArrayInterface<EventVarPosDistMaxBlock>> EventVarPosDistMaxs;

            [BlockOffset(29 * 32)]
            [Name("event_callback_array")]
            public StrongReferenceInterface<ArrayInterface<EventCallbackBlock>> EventCallbacks;

            [BlockOffset(30 * 32)]
            [Name("event_logic_and_array")]
            public StrongReferenceInterface<ArrayInterface<EventLogicAndBlock>> EventLogicAnds;

            [BlockOffset(31 * 32)]
            [Name("event_logic_or_array")]
            public StrongReferenceInterface<ArrayInterface<EventLogicOrBlock>> EventLogicOrs;

            [BlockOffset(32 * 32)]
            [Name("event_logic_repeat_array")]
            public StrongReferenceInterface<ArrayInterface<EventLogicRepeatBlock>> EventLogicRepeats;

            /// <summary>
            /// The action arrays also use each subclass's size as the stride: 96 bits for play, 128
            /// for push, and 64 for pop, start, stop and rand-state actions.
            /// </summary>
            [BlockOffset(33 * 32)]
            [Name("play_region_action_array")]
            public StrongReferenceInterface<ArrayInterface<PlayRegionActionBlock>> PlayRegionActions;

            [BlockOffset(34 * 32)]
            [Name("push_region_action_array")]
            public StrongReferenceInterface<ArrayInterface<PushRegionActionBlock>> PushRegionActions;

            [BlockOffset(35 * 32)]
            [Name("pop_region_action_array")]
            public StrongReferenceInterface<ArrayInterface<PopRegionActionBlock>> PopRegionActions;

            [BlockOffset(36 * 32)]
            [Name("start_layer_action_array")]
            public StrongReferenceInterface<ArrayInterface<StartLayerActionBlock>> StartLayerActions;

            [BlockOffset(37 * 32)]
            [Name("stop_layer_action_array")]
            public StrongReferenceInterface<ArrayInterface<StopLayerActionBlock>> StopLayerActions;

            /// <summary>
            /// Items here are read directly as RandStateActionBlock because the array's element
            /// type picks the view, whereas the ActionBlock tag switch has no case that yields this
            /// type.
            /// </summary>
            [BlockOffset(38 * 32)]
            [Name("rand_state_action_array")]
            public StrongReferenceInterface<ArrayInterface<RandStateActionBlock>> RandStateActions;

            /// <summary>
            /// Reuses a matrix whose state list matches exactly, in order and by reference.
            /// Otherwise it appends a new matrix, so that equal state lists are stored only once.
            /// </summary>
            public EventMatrixBlock GetEventMatrix(IList<StateBlock> States) {
                // A linear scan, so the cost grows with the number of stored matrices. It needs
                // EventMatrices to have a target, which the write constructor provides, and which
                // Load provides whenever the stored pointer is not null.
                foreach (EventMatrixBlock EventMatrix in EventMatrices.Target) {
                    // EventMatrixBlock.Equals decides the match. The first match wins, so if two
                    // equal matrices already exist, the earlier one is returned.
                    if (EventMatrix.Equals(States)) {
                        return EventMatrix;
                    }
                }

                // The new matrix is appended before its states are filled. The array holds the
                // object itself, so the later additions show up through it.
                EventMatrixBlock NewEventMatrix = new EventMatrixBlock(MusicScript);
                EventMatrices.Target.Add(NewEventMatrix);
                // Each state gets a new weak pointer, in list order, and each StateBlock must have
                // a strong owner such as States, or writing the matrix throws. An empty list
                // yields a matrix with no states.
                foreach (StateBlock State in States) {
                    NewEventMatrix.States.Target.Add(new WeakReferenceInterface<StateBlock>(MusicScript, State));
                }
                // Later callers with the same state list get this same matrix back.
                return NewEventMatrix;
            }

            /// <summary>
            /// Loading constructor. Block.Load reads all 39 fields from the shared Value.
            /// </summary>
            public CompositionBlock(MusicScript MusicScript, Value Value, Interface DeclaringInterface) : base(MusicScript, Value, DeclaringInterface) {}
            /// <summary>
            /// Starts every array empty, so that each strong pointer has a target once laid out.
            /// </summary>
            public CompositionBlock(UInt32Interface SoundMemoryMax, UInt32Interface CacheMemoryMax, UInt32Interface StreamSizeMin) : base(SoundMemoryMax.MusicScript) {
                // The script is taken from SoundMemoryMax alone, so that argument must be
                // non-null.
                this.SoundMemoryMax = SoundMemoryMax;
                this.CacheMemoryMax = CacheMemoryMax;
                this.StreamSizeMin = StreamSizeMin;
                // Each array takes its element size from the element type's InterfaceSize when it
                // is created, for example 128 bits for push-region actions, and Write puts that
                // size in the array header.
                RootGroups = new StrongReferenceInterface<ArrayInterface<GroupBlock>>(new ArrayInterface<GroupBlock>(MusicScript));
                FadeTransitions = new StrongReferenceInterface<ArrayInterface<FadeTransitionBlock>>(new ArrayInterface<FadeTransitionBlock>(MusicScript));
                StitchTransitions = new StrongReferenceInterface<ArrayInterface<StitchTransitionBlock>>(new ArrayInterface<StitchTransitionBlock>(MusicScript));
                Events = new StrongReferenceInterface<ArrayInterface<EventBlock>>(new ArrayInterface<EventBlock>(MusicScript));
                EventMatrices = new StrongReferenceInterface<ArrayInterface<EventMatrixBlock>>(new ArrayInterface<EventMatrixBlock>(MusicScript));
                States = new StrongReferenceInterface<ArrayInterface<StateBlock>>(new ArrayInterface<StateBlock>(MusicScript));
                RSDFiles = new StrongReferenceInterface<ArrayInterface<RSDFileBlock>>(new ArrayInterface<RSDFileBlock>(MusicScript));
                Streams = new StrongReferenceInterface<ArrayInterface<StreamBlock>>(new ArrayInterface<StreamBlock>(MusicScript));
                Clips = new StrongReferenceInterface<ArrayInterface<ClipBlock>>(new ArrayInterface<ClipBlock>(MusicScript));
                Regions = new StrongReferenceInterface<ArrayInterface<RegionBlock>>(new ArrayInterface<RegionBlock>(MusicScript));
                Sequences = new StrongReferenceInterface<ArrayInterface<SequenceBlock>>(new ArrayInterface<SequenceBlock>(MusicScript));
                Layers = new StrongReferenceInterface<ArrayInterface<LayerBlock>>(new ArrayInterface<LayerBlock>(MusicScript));
                EventClips = new StrongReferenceInterface<ArrayInterface<EventClipBlock>>(new ArrayInterface<EventClipBlock>(MusicScript));
                EventStreams = new StrongReferenceInterface<ArrayInterface<EventStreamBlock>>(new ArrayInterface<EventStreamBlock>(MusicScript));
                EventSilences = new StrongReferenceInterface<ArrayInterface<EventSilenceBlock>>(new ArrayInterface<EventSilenceBlock>(MusicScript));
                EventVarVolumes = new StrongReferenceInterface<ArrayInterface<EventVarVolumeBlock>>(new ArrayInterface<EventVarVolumeBlock>(MusicScript));
                EventVarPitches = new StrongReferenceInterface<ArrayInterface<EventVarPitchBlock>>(new ArrayInterface<EventVarPitchBlock>(MusicScript));
                EventVarVolumeRandMins = new StrongReferenceInterface<ArrayInterface<EventVarVolumeRandMinBlock>>(new ArrayInterface<EventVarVolumeRandMinBlock>(MusicScript));
                EventVarVolumeRandMaxs = new StrongReferenceInterface<ArrayInterface<EventVarVolumeRandMaxBlock>>(new ArrayInterface<EventVarVolumeRandMaxBlock>(MusicScript));
                EventVarPitchRandMins = new StrongReferenceInterface<ArrayInterface<EventVarPitchRandMinBlock>>(new ArrayInterface<EventVarPitchRandMinBlock>(MusicScript));
                EventVarPitchRandMaxs = new StrongReferenceInterface<ArrayInterface<EventVarPitchRandMaxBlock>>(new ArrayInterface<EventVarPitchRandMaxBlock>(MusicScript));
                EventVarAuxGains = new StrongReferenceInterface<ArrayInterface<EventVarAuxGainBlock>>(new ArrayInterface<EventVarAuxGainBlock>(MusicScript));
                EventVarPositionals = new StrongReferenceInterface<ArrayInterface<EventVarPositionalBlock>>(new ArrayInterface<EventVarPositionalBlock>(MusicScript));
                EventVarPosFallOffs = new StrongReferenceInterface<ArrayInterface<EventVarPosFallOffBlock>>(new ArrayInterface<EventVarPosFallOffBlock>(MusicScript));
                EventVarPosDistMins = new StrongReferenceInterface<ArrayInterface<EventVarPosDistMinBlock>>(new ArrayInterface<EventVarPosDistMinBlock>(MusicScript));
                EventVarPosDistMaxs = new StrongReferenceInterface<ArrayInterface<EventVarPosDistMaxBlock>>(new ArrayInterface<EventVarPosDistMaxBlock>(MusicScript));
                EventCallbacks = new StrongReferenceInterface<ArrayInterface<EventCallbackBlock>>(new ArrayInterface<EventCallbackBlock>(MusicScript));
                EventLogicAnds = new StrongReferenceInterface<ArrayInterface<EventLogicAndBlock>>(new ArrayInterface<EventLogicAndBlock>(MusicScript));
                EventLogicOrs = new StrongReferenceInterface<ArrayInterface<EventLogicOrBlock>>(new ArrayInterface<EventLogicOrBlock>(MusicScript));
                EventLogicRepeats = new StrongReferenceInterface<ArrayInterface<EventLogicRepeatBlock>>(new ArrayInterface<EventLogicRepeatBlock>(MusicScript));
                // The action arrays below hold the concrete subclasses, so their items need no tag
                // narrowing on load.
                PlayRegionActions = new StrongReferenceInterface<ArrayInterface<PlayRegionActionBlock>>(new ArrayInterface<PlayRegionActionBlock>(MusicScript));
                PushRegionActions = new StrongReferenceInterface<ArrayInterface<PushRegionActionBlock>>(new ArrayInterface<PushRegionActionBlock>(MusicScript));
                PopRegionActions = new StrongReferenceInterface<ArrayInterface<PopRegionActionBlock>>(new ArrayInterface<PopRegionActionBlock>(MusicScript));
                StartLayerActions = new StrongReferenceInterface<ArrayInterface<StartLayerActionBlock>>(new ArrayInterface<StartLayerActionBlock>(MusicScript));
                StopLayerActions = new StrongReferenceInterface<ArrayInterface<StopLayerActionBlock>>(new ArrayInterface<StopLayerActionBlock>(MusicScript));
                RandStateActions = new StrongReferenceInterface<ArrayInterface<RandStateActionBlock>>(new ArrayInterface<RandStateActionBlock>(MusicScript));
            }
        }
    }
}
