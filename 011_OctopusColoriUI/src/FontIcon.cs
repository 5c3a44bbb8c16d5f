/*
 * Shows one Material Symbols glyph as the string content of a Label. The content can be set from a
 * hex codepoint (Code), from a glyph name (Glyph), or from an enum value (Icon). Names are turned
 * into enum values by GlyphFromString, and enum values into characters by ContentForGlyph. Filled
 * picks between two font families, which are looked up by name in the application's resources, so
 * those resources must be loaded for the icon to render in the right font.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Octopus.Colori.UI
{
    /// <summary>A text label showing an icon with Material Symbols</summary>
    public class FontIcon : Label
    {
        /// <summary>Sets the icon based on a codepoint</summary>
        public string? Code
        {
            // Returns the stored character string, or null when Content is not a string.
            get => Content as string;
            // The value is parsed as base 16. For example, "E145" becomes 0xE145 = 57669 and then
            // a one-char string; a codepoint above FFFF becomes a surrogate pair. Invalid hex
            // throws FormatException. A codepoint outside the Unicode range, or in the surrogate
            // range, throws ArgumentOutOfRangeException.
            set => Content = char.ConvertFromUtf32(Convert.ToInt32(value, 16));
        }

        /// <summary>Sets the icon based on a glyph name</summary>
        public string Glyph
        {
            // Returns the stored character itself, not a glyph name, and "" when Content is not a
            // string.
            get => (Content is string) ? (string)Content : "";
            // An unrecognised name maps to None, which sets the content to an empty string.
            set => Content = ContentForGlyph(GlyphFromString(value));
        }

        public FontIconGlyph Icon
        {
            // GlyphFromString compares against member names, so the result depends on whether the
            // stored content equals one of those names.
            get => GlyphFromString((Content is string) ? (string)Content : "");
            set => Content = ContentForGlyph(value);
        }

        /// <summary>
        /// Starts false so that setting Filled to true in the constructor counts as a change.
        /// </summary>
        private bool filled = false;
        public bool Filled
        {
            get => filled;
            set
            {
                // The font family is reloaded only on an actual change. Setting the same value
                // again does nothing.
                if (filled != value)
                {
                    filled = value;
                    // The result is null when there is no current Application or the resource is
                    // not a FontFamily.
                    FontFamily = Application.Current?.Resources[FontFamilyName] as FontFamily;
                }
            }
        }

        private string FontFamilyName
        {
            // These resource keys must exist in Application.Current.Resources for the family
            // lookup to succeed.
            get => filled ? "Material Symbols Rounded Filled" : "Material Symbols Rounded";
        }

        /// <summary>
        /// Filled = true changes the field from false, so the setter already loads the filled
        /// family. The next line loads it again.
        /// </summary>
        public FontIcon()
        {
            Filled = true;
            FontFamily = Application.Current?.Resources[FontFamilyName] as FontFamily;

        }

        /// <summary>
        /// With filled = false the setter sees no change and loads nothing, so the explicit lookup
        /// below is what sets the outlined family.
        /// </summary>
        public FontIcon(bool filled)
        {
            Filled = filled;
            FontFamily = Application.Current?.Resources[FontFamilyName] as FontFamily;
        }

        /// <summary>
        /// this() first loads the filled family. Icon then sets the character, and Filled = false
        /// switches to the outlined family only if it was requested.
        /// </summary>
        public FontIcon(FontIconGlyph icon, bool filled = true) : this()
        {
            Icon = icon;
            Filled = filled;
        }

        /// <summary>
        /// Chains to this() like the enum constructor, so the filled family is loaded before the
        /// codepoint is parsed.
        /// </summary>
        public FontIcon(string code, bool filled = true) : this()
        {
            // The hex text is passed to Code as is, and Code converts it to the glyph.
            Code = code;
            Filled = filled;
        }

        /// <summary>
        /// Returns the enum member name, which GlyphFromString accepts back for every member it
        /// lists.
        /// </summary>
        public static string GlyphString(FontIconGlyph glyph)
        {
            return glyph.ToString();
        }

        public static FontIconGlyph GlyphFromString(string glyph)
        {
            // The match is exact and case sensitive on member names. Null, empty, or any other
            // text gives None. Enable, Disable, Toggle_Switch_On and Toggle_Switch_Off have no arm
            // here, so their names also give None.
            return glyph switch
            {
                nameof(FontIconGlyph.Drop) => FontIconGlyph.Drop,
                nameof(FontIconGlyph.Media) => FontIconGlyph.Media,
                nameof(FontIconGlyph.Color) => FontIconGlyph.Color,
                nameof(FontIconGlyph.Edit) => FontIconGlyph.Edit,
                nameof(FontIconGlyph.Play) => FontIconGlyph.Play,
                nameof(FontIconGlyph.Pause) => FontIconGlyph.Pause,
                nameof(FontIconGlyph.Audio) => FontIconGlyph.Audio,
                nameof(FontIconGlyph.AudioMuted) => FontIconGlyph.AudioMuted,
                nameof(FontIconGlyph.Search) => FontIconGlyph.Search,
                nameof(FontIconGlyph.Close) => FontIconGlyph.Close,
                nameof(FontIconGlyph.Delete) => FontIconGlyph.Delete,
                nameof(FontIconGlyph.Lut) => FontIconGlyph.Lut,
                nameof(FontIconGlyph.VideoFile) => FontIconGlyph.VideoFile,
                nameof(FontIconGlyph.ImageFile) => FontIconGlyph.ImageFile,
                nameof(FontIconGlyph.Add) => FontIconGlyph.Add,
                nameof(FontIconGlyph.Tone) => FontIconGlyph.Tone,
                nameof(FontIconGlyph.Temperature) => FontIconGlyph.Temperature,
                nameof(FontIconGlyph.Wand) => FontIconGlyph.Wand,
                nameof(FontIconGlyph.Prompt) => FontIconGlyph.Prompt,
                nameof(FontIconGlyph.Send) => FontIconGlyph.Send,
                nameof(FontIconGlyph.Bolt) => FontIconGlyph.Bolt,
                nameof(FontIconGlyph.Diamond) => FontIconGlyph.Diamond,
                nameof(FontIconGlyph.Launch) => FontIconGlyph.Launch,
                nameof(FontIconGlyph.Launch2) => FontIconGlyph.Launch2,
                nameof(FontIconGlyph.EditText) => FontIconGlyph.EditText,
                nameof(FontIconGlyph.Amend) => FontIconGlyph.Amend,
                nameof(FontIconGlyph.Draft) => FontIconGlyph.Draft,
                nameof(FontIconGlyph.Spinner) => FontIconGlyph.Spinner,
                nameof(FontIconGlyph.SwitchOff) => FontIconGlyph.SwitchOff,
                nameof(FontIconGlyph.SwitchOn) => FontIconGlyph.SwitchOn,
                nameof(FontIconGlyph.ResetSettings) => FontIconGlyph.ResetSettings,
                nameof(FontIconGlyph.DropDown) => FontIconGlyph.DropDown,
                nameof(FontIconGlyph.Dropper) => FontIconGlyph.Dropper,
                nameof(FontIconGlyph.Circle) => FontIconGlyph.Circle,
                nameof(FontIconGlyph.Stop) => FontIconGlyph.Stop,
                nameof(FontIconGlyph.Down) => FontIconGlyph.Down,
                nameof(FontIconGlyph.Code) => FontIconGlyph.Code,
                nameof(FontIconGlyph.Share) => FontIconGlyph.Share,
                nameof(FontIconGlyph.Scopes) => FontIconGlyph.Scopes,
                nameof(FontIconGlyph.ScopesOff) => FontIconGlyph.ScopesOff,
                nameof(FontIconGlyph.Publish) => FontIconGlyph.Publish,
                nameof(FontIconGlyph.Settings) => FontIconGlyph.Settings,
                nameof(FontIconGlyph.File) => FontIconGlyph.File,
                nameof(FontIconGlyph.Quality) => FontIconGlyph.Quality,
                nameof(FontIconGlyph.Resize) => FontIconGlyph.Resize,
                nameof(FontIconGlyph.Error) => FontIconGlyph.Error,
                nameof(FontIconGlyph.Info) => FontIconGlyph.Info,
                nameof(FontIconGlyph.Next) => FontIconGlyph.Next,
                nameof(FontIconGlyph.Previous) => FontIconGlyph.Previous,
                nameof(FontIconGlyph.Cut) => FontIconGlyph.Cut,
                nameof(FontIconGlyph.Copy) => FontIconGlyph.Copy,
                nameof(FontIconGlyph.Paste) => FontIconGlyph.Paste,
                nameof(FontIconGlyph.Explorer) => FontIconGlyph.Explorer,
                nameof(FontIconGlyph.Curve) => FontIconGlyph.Curve,
                nameof(FontIconGlyph.Replace) => FontIconGlyph.Replace,
                nameof(FontIconGlyph.Logout) => FontIconGlyph.Logout,
                nameof(FontIconGlyph.Upgrade) => FontIconGlyph.Upgrade,
                nameof(FontIconGlyph.Account) => FontIconGlyph.Account,
                nameof(FontIconGlyph.Login) => FontIconGlyph.Login,
                nameof(FontIconGlyph.SlowMotion) => FontIconGlyph.SlowMotion,
                nameof(FontIconGlyph.Custom) => FontIconGlyph.Custom,
                nameof(FontIconGlyph.Power) => FontIconGlyph.Power,
                nameof(FontIconGlyph.DuplicateEffect) => FontIconGlyph.DuplicateEffect,
                nameof(FontIconGlyph.Star) => FontIconGlyph.Star,
                nameof(FontIconGlyph.Heart) => FontIconGlyph.Heart,
                nameof(FontIconGlyph.Community) => FontIconGlyph.Community,
                nameof(FontIconGlyph.Volume) => FontIconGlyph.Volume,
                nameof(FontIconGlyph.VolumeMuted) => FontIconGlyph.VolumeMuted,
                _ => FontIconGlyph.None,
            };
        }

        /// <summary>
        /// Turns an enum value into the one-char string that the Material Symbols font draws as
        /// that icon.
        /// </summary>
        private string ContentForGlyph(FontIconGlyph glyph)
        {
            // None gives an empty string. Several members share one character, such as Audio and
            // Volume, EditText and Draft, Send and Upgrade, and SwitchOn, Enable and
            // Toggle_Switch_On. Any member without an arm, such as Custom, reaches the throwing
            // arm. So Glyph = "Custom" or Icon = Custom throws ArgumentOutOfRangeException.
            return glyph switch
            {
                FontIconGlyph.None => "",
                FontIconGlyph.Drop => "\uF1F0",
                FontIconGlyph.Media => "\uE3B3",
                FontIconGlyph.Color => "\uE40A",
                FontIconGlyph.Edit => "\uEB85",
                FontIconGlyph.Play => "\uE037",
                FontIconGlyph.Pause => "\uE034",
                FontIconGlyph.Audio => "\uE050",
                FontIconGlyph.AudioMuted => "\uE710",
                FontIconGlyph.Search => "\uE8B6",
                FontIconGlyph.Close => "\uE5CD",
                FontIconGlyph.Delete => "\uE872",
                FontIconGlyph.Lut => "\uE3EC",
                FontIconGlyph.VideoFile => "\uE02C",
                FontIconGlyph.ImageFile => "\uE3F4",
                FontIconGlyph.Add => "\uE145",
                FontIconGlyph.Tone => "\uE427",
                FontIconGlyph.Temperature => "\uE1FF",
                FontIconGlyph.Wand => "\uF31E",
                FontIconGlyph.Prompt => "\uE9F1",
                FontIconGlyph.Send => "\uF182",
                FontIconGlyph.Bolt => "\uEA0B",
                FontIconGlyph.Diamond => "\uEAD5",
                FontIconGlyph.Launch2 => "\uEBA5",
                FontIconGlyph.Launch => "\uEB9B",
                FontIconGlyph.EditText => "\uE7B3",
                FontIconGlyph.Amend => "\uF802",
                FontIconGlyph.Draft => "\uE7B3",
                FontIconGlyph.Spinner => "\uE9D0",
                FontIconGlyph.SwitchOff => "\uE9F5",
                FontIconGlyph.SwitchOn => "\uE9F6",
                FontIconGlyph.ResetSettings => "\uF47F",
                FontIconGlyph.DropDown => "\uE946",
                FontIconGlyph.Dropper => "\uE3B8",
                FontIconGlyph.Circle => "\uEF4A",
                FontIconGlyph.Stop => "\uEF71",
                FontIconGlyph.Down => "\uE5C5",
                FontIconGlyph.Code => "\uE86F",
                FontIconGlyph.Share => "\uE6B8",
                FontIconGlyph.Scopes => "\uE26B",
                FontIconGlyph.ScopesOff => "\uF411",
                FontIconGlyph.Publish => "\uE255",
                FontIconGlyph.Settings => "\uE8B8",
                FontIconGlyph.File => "\uE24D",
                FontIconGlyph.Quality => "\uF2B2",
                FontIconGlyph.Resize => "\uF707",
                FontIconGlyph.Error => "\uE000",
                FontIconGlyph.Info => "\uE88E",
                FontIconGlyph.Next => "\uE044",
                FontIconGlyph.Previous => "\uE045",
                FontIconGlyph.Cut => "\uE14E",
                FontIconGlyph.Copy => "\uE14D",
                FontIconGlyph.Paste => "\uE14F",
                FontIconGlyph.Explorer => "\uE2C8",
                FontIconGlyph.Curve => "\uF757",
                FontIconGlyph.Replace => "\uE2E7",
                FontIconGlyph.Logout => "\uE9BA",
                FontIconGlyph.Upgrade => "\uF182",
                FontIconGlyph.Account => "\uE7FD",
                FontIconGlyph.Login => "\uE853",
                FontIconGlyph.SlowMotion => "\uE068",
                FontIconGlyph.Power => "\uE8AC",
                FontIconGlyph.DuplicateEffect => "\uE3BB",
                FontIconGlyph.Star => "\uE838",
                FontIconGlyph.Heart => "\uE87D",
                FontIconGlyph.Community => "\uE80B",
                FontIconGlyph.Enable => "\uE9F6",
                FontIconGlyph.Disable => "\uE9F5",
                FontIconGlyph.Volume => "\uE050",
                FontIconGlyph.VolumeMuted => "\uE710",
                FontIconGlyph.Toggle_Switch_On => "\uE9F6",
                FontIconGlyph.Toggle_Switch_Off => "\uE9F5",
                _ => throw new ArgumentOutOfRangeException(nameof(glyph), "Unknown glyph"),
            };
        }
    }
}
