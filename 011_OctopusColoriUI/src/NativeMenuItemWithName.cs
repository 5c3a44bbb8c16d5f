namespace Octopus.Colori.UI;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

    /// <summary>
    /// So that we can bind easier with names instead of header
    /// </summary>
    public class NativeMenuItemWithName : NativeMenuItem
    {
        public string Name { get; set; }

        /// <summary>
        /// Changes the input so that we can see the same functionality, always between windows and OSX
        /// </summary>
        public static KeyGesture? MapKeyGestures(KeyGesture? gesture)
        {
            if (gesture == null)
                return null;

            // On macOS Control is replaced by Command (Meta) with the other modifiers kept, so
            // Ctrl+Shift+S becomes Cmd+Shift+S.
            if (OperatingSystem.IsMacOS() && gesture.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                KeyModifiers replacedMofifiers = (gesture.KeyModifiers & (~KeyModifiers.Control)) | KeyModifiers.Meta;
                return new KeyGesture(gesture.Key, replacedMofifiers);
            }

            return gesture;
        }
    }
