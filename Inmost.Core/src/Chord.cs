namespace Inmost.Core
{
    /// <summary>
    /// A keyboard chord: the modifiers held with one key. It is a record
    /// struct, so two chords compare by value.
    /// </summary>
    public readonly record struct Chord(ChordModifiers Modifiers, uint VirtualKey)
    {
        private const uint VkBack = 8;
        private const uint VkTab = 9;
        private const uint VkReturn = 13;
        private const uint VkEscape = 27;
        private const uint VkSpace = 32;
        private const uint VkOem1 = 186;
        private const uint VkOemPlus = 187;
        private const uint VkOemComma = 188;
        private const uint VkOemMinus = 189;
        private const uint VkOemPeriod = 190;
        private const uint VkOem2 = 191;

        /// <summary>
        /// The chord the recording hotkey starts out holding, and what an empty
        /// or wrong stored value falls back to: ctrl+alt+space.
        /// </summary>
        public static Chord Default => new Chord(ChordModifiers.Control | ChordModifiers.Alt, VkSpace);

        /// <summary>
        /// The chord that opens feedback from anywhere: ctrl+alt+F.
        /// </summary>
        public static Chord FeedbackDefault => new Chord(ChordModifiers.Control | ChordModifiers.Alt, 'F');

        /// <summary>
        /// The chord that pastes the last thing entered, from anywhere:
        /// alt+win+V.
        /// </summary>
        public static Chord PasteLastDefault => new Chord(ChordModifiers.Alt | ChordModifiers.Win, 'V');

        /// <summary>
        /// The cancel chord: Escape alone.
        /// </summary>
        public static Chord CancelDefault => new Chord(ChordModifiers.None, VkEscape);

        /// <summary>
        /// Whether the chord names a key at all — a cancel chord with no key
        /// fires on nothing.
        /// </summary>
        public bool IsCancelKey => VirtualKey != 0;

        /// <summary>
        /// Whether the chord can drive the hotkey: it needs a modifier, or a
        /// bare letter would swallow a working window's typing on every
        /// keystroke. (A cancel chord may be a bare key — escape is — which is
        /// why this is separate.)
        /// </summary>
        public bool IsUsable => Modifiers != ChordModifiers.None && VirtualKey != 0;

        /// <summary>
        /// The chord the way the preferences field writes it back out.
        /// </summary>
        public string Display
        {
            get
            {
                var parts = new List<string>(capacity: 4);
                // Modifiers always come out as Win, Ctrl, Alt, Shift, whatever order they were
                // read in. So "alt+ctrl+space" displays as "Ctrl+Alt+Space" and parses back to the
                // same chord.
                if (Modifiers.HasFlag(ChordModifiers.Win))
                {
                    parts.Add("Win");
                }
                if (Modifiers.HasFlag(ChordModifiers.Control))
                {
                    parts.Add("Ctrl");
                }
                if (Modifiers.HasFlag(ChordModifiers.Alt))
                {
                    parts.Add("Alt");
                }
                if (Modifiers.HasFlag(ChordModifiers.Shift))
                {
                    parts.Add("Shift");
                }
                parts.Add(KeyName(VirtualKey));
                return string.Join('+', parts);
            }
        }

        /// <summary>
        /// A chord as the settings file writes it: zero or more modifier names
        /// and one key name, joined by plus, in any order and any case.
        /// </summary>
        public static bool TryParse(string? text, out Chord chord)
        {
            // Every early refusal leaves the default in chord. Only the last check can refuse with
            // the parsed chord in it.
            chord = Default;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var modifiers = ChordModifiers.None;
            uint keyCode = 0;
            // Plus is the separator, so the plus key must be written by name. Empty pieces from
            // doubled or trailing pluses are skipped.
            foreach (var part in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                switch (part.ToLowerInvariant())
                {
                    case "ctrl" or "control":
                        modifiers |= ChordModifiers.Control;
                        continue;
                    case "alt":
                        modifiers |= ChordModifiers.Alt;
                        continue;
                    case "shift":
                        modifiers |= ChordModifiers.Shift;
                        continue;
                    case "win" or "windows":
                        modifiers |= ChordModifiers.Win;
                        continue;
                }

                // A later key name replaces an earlier one, so "ctrl+a+b" keeps B. A repeated
                // modifier changes nothing.
                if (TryKeyCode(part, out var code))
                {
                    keyCode = code;
                    continue;
                }

                return false;
            }

            chord = new Chord(modifiers, keyCode);
            // A modifier with no key, or a key with no modifier, parses but is refused here.
            return chord.IsUsable;
        }

        /// <summary>
        /// A cancel chord as the settings file writes it: like the recording
        /// chord, but the bare key is accepted — escape is. A name the key table
        /// does not know is refused.
        /// </summary>
        public static bool TryParseCancel(string? text, out Chord chord)
        {
            // A bare key has no modifier, so it fails here and is handled below. A modifier-only
            // chord fails both ways.
            if (TryParse(text, out chord))
            {
                return true;
            }

            if (text is null)
            {
                return false;
            }

            var name = text.Trim();
            // Only a single key name is tried here, so "shift" or "ctrl" alone is refused.
            if (name.Length > 0 && TryKeyCode(name, out var code))
            {
                chord = new Chord(ChordModifiers.None, code);
                // Every code TryKeyCode accepts is nonzero, so this is true whenever it is
                // reached.
                return chord.IsCancelKey;
            }
            // On refusal, chord keeps whatever TryParse left in it: the default or the refused
            // parsed chord.
            return false;
        }

        /// <summary>
        /// A key's name: a letter, a digit, F1..F24, or one of the named
        /// punctuation and editing keys, read as its virtual-key code.
        /// </summary>
        private static bool TryKeyCode(string name, out uint code)
        {
            code = 0;
            if (name.Length == 1)
            {
                // Letter and digit keys share the code of their upper-case character, so "a" is
                // stored as 65, the code of 'A'.
                var character = char.ToUpperInvariant(name[0]);
                if (character >= 'A' && character <= 'Z')
                {
                    code = character;
                    return true;
                }
                if (character >= '0' && character <= '9')
                {
                    code = character;
                    return true;
                }
            }

            if (name.Equals("space", StringComparison.OrdinalIgnoreCase))
            {
                code = VkSpace;
                return true;
            }
            if (name.Equals("tab", StringComparison.OrdinalIgnoreCase))
            {
                code = VkTab;
                return true;
            }
            if (name.Equals("enter", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("return", StringComparison.OrdinalIgnoreCase))
            {
                code = VkReturn;
                return true;
            }
            if (name.Equals("escape", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("esc", StringComparison.OrdinalIgnoreCase))
            {
                code = VkEscape;
                return true;
            }
            if (name.Equals("backspace", StringComparison.OrdinalIgnoreCase))
            {
                code = VkBack;
                return true;
            }
            if (name.Equals("comma", StringComparison.OrdinalIgnoreCase))
            {
                code = VkOemComma;
                return true;
            }
            if (name.Equals("period", StringComparison.OrdinalIgnoreCase))
            {
                code = VkOemPeriod;
                return true;
            }
            if (name.Equals("slash", StringComparison.OrdinalIgnoreCase))
            {
                code = VkOem2;
                return true;
            }
            if (name.Equals("semicolon", StringComparison.OrdinalIgnoreCase))
            {
                code = VkOem1;
                return true;
            }
            if (name.Equals("minus", StringComparison.OrdinalIgnoreCase))
            {
                code = VkOemMinus;
                return true;
            }
            if (name.Equals("plus", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("equal", StringComparison.OrdinalIgnoreCase))
            {
                code = VkOemPlus;
                return true;
            }

            // The F test ignores case and the rest goes through int.TryParse. So "f05" reads as F5
            // and is written back as "F5".
            if (name.StartsWith("F", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(name[1..], out var function) &&
                function is >= 1 and <= 24)
            {
                // F1 through F24 are codes 112 through 135, so F1 gives 111 + 1 = 112 and F24
                // gives 135. KeyName subtracts the same 111 to write them back.
                code = (uint)(111 + function);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Aliases collapse to one name: "return" shows as Enter, "esc" as Escape, "equal" as Plus.
        /// A code outside this table shows as VK and hex, which TryKeyCode does not read back.
        /// </summary>
        private static string KeyName(uint code) => code switch
        {
            >= 'A' and <= 'Z' => ((char)code).ToString(),
            >= '0' and <= '9' => ((char)code).ToString(),
            VkSpace => "Space",
            VkTab => "Tab",
            VkReturn => "Enter",
            VkEscape => "Escape",
            VkBack => "Backspace",
            VkOemComma => "Comma",
            VkOemPeriod => "Period",
            VkOem2 => "Slash",
            VkOem1 => "Semicolon",
            VkOemMinus => "Minus",
            VkOemPlus => "Plus",
            >= 112 and <= 135 => $"F{code - 111}",
            _ => $"VK{code:X2}",
        };
    }
}
