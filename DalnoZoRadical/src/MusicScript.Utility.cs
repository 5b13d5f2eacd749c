/*
 * Shortcuts that build a weak reference to a target and an owned string reference for a piece of
 * text.
 */
using System;

namespace DalnoZo.Radical {
    public partial class MusicScript {
        public static class Utility {
            /// <summary>
            /// Takes the script explicitly, unlike the strong reference constructor, so Target may
            /// be null.
            /// </summary>
            public static WeakReferenceInterface<T> CreateReference<T>(MusicScript MusicScript, T Target) where T : Interface {
                return new WeakReferenceInterface<T>(MusicScript, Target);
            }

            public static StrongReferenceInterface<StringInterface> CreateString(MusicScript MusicScript, string String) {
                return new StrongReferenceInterface<StringInterface>(new StringInterface(MusicScript, String));
            }
        }
    }
}
