/*
 * Produces short before-and-after snippets of a text edit. Both strings are split into word,
 * number, CJK-character and punctuation tokens, a longest-common-subsequence table is built over
 * the token texts, and a backtrack over it yields hunks of changed tokens. Nearby hunks are
 * merged, and the formatter renders up to four of them with surrounding context, fitted to a
 * length limit. Token offsets point back into the source string, so spans are cut from the
 * original text rather than rebuilt from tokens.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PdfTools
{
    internal static class DiffHelper
    {
        /// <summary>
        /// Cap on tokens per side. Tokenize stops one token past it, so callers can detect overflow
        /// with Count &gt; MaxTokens.
        /// </summary>
        internal const int MaxTokens = 2000;

        /// <summary>
        /// Number of unchanged old-text tokens shown on each side of a hunk in a snippet.
        /// </summary>
        internal const int ContextTokens = 6;

        /// <summary>
        /// Most hunks rendered in full before the rest are summarized by a count.
        /// </summary>
        internal const int MaxHunks = 4;

        /// <summary>
        /// Start and Len are character offsets into the string that was tokenized; JoinTokens
        /// relies on them to recover the original spacing.
        /// </summary>
        internal struct Token
        {
            public int Start;
            public int Len;
            public string Text;
        }

        /// <summary>
        /// StartA/LenA index tokens of the old text and StartB/LenB tokens of the new text. A pure
        /// insertion has LenA 0 and a pure deletion has LenB 0.
        /// </summary>
        internal struct Hunk
        {
            public int StartA;
            public int LenA;
            public int StartB;
            public int LenB;
        }

        /// <summary>
        /// Every character at or above U+2E80 counts here, and each one becomes a token of its own.
        /// </summary>
        internal static bool IsCjkChar(char c) => c >= '\u2e80';

        internal static List<Token> Tokenize(string text)
        {
            List<Token> tokens = new List<Token>();
            if (string.IsNullOrEmpty(text))
            {
                return tokens;
            }
            int pos = 0;
            int length = text.Length;
            // Using <= lets one extra token be added, which is what signals overflow to callers.
            while (pos < length && tokens.Count <= MaxTokens)
            {
                char c = text[pos];
                // Whitespace only separates tokens, so no token ever contains it.
                if (char.IsWhiteSpace(c) || c == '\u00a0' || c == '\u3000')
                {
                    pos++;
                    continue;
                }
                int start = pos;
                if (IsCjkChar(c))
                {
                    pos++;
                }
                else if (char.IsDigit(c))
                {
                    // Takes digits plus any comma or period that sits directly before another
                    // digit. For example, "1,234.5" is one token, while in "12," the trailing
                    // comma becomes its own token.
                    while (pos < length && (char.IsDigit(text[pos]) || (pos + 1 < length && (text[pos] == ',' || text[pos] == '.') && char.IsDigit(text[pos + 1]))))
                    {
                        pos++;
                    }
                }
                else if (char.IsLetterOrDigit(c))
                {
                    // Runs of letters and digits, such as "abc123", stay together but stop at a
                    // CJK character.
                    while (pos < length && char.IsLetterOrDigit(text[pos]) && !IsCjkChar(text[pos]))
                    {
                        pos++;
                    }
                }
                else
                {
                    // Any other character, such as punctuation, is a single-character token.
                    pos++;
                }
                tokens.Add(new Token
                {
                    Start = start,
                    Len = pos - start,
                    Text = text.Substring(start, pos - start)
                });
            }
            return tokens;
        }

        internal static bool TryComputeDiff(string oldText, string newText, out List<Hunk> hunks)
        {
            hunks = null;
            if (oldText == null)
            {
                oldText = "";
            }
            if (newText == null)
            {
                newText = "";
            }
            // Equal texts return true and leave hunks null, not an empty list.
            if (oldText == newText)
            {
                return true;
            }
            List<Token> oldTokens = Tokenize(oldText);
            List<Token> newTokens = Tokenize(newText);
            // Returns false so callers can tell "too big to diff" apart from "no change".
            if (oldTokens.Count > MaxTokens || newTokens.Count > MaxTokens)
            {
                return false;
            }
            return ComputeDiff(oldTokens, newTokens, out hunks);
        }

        /// <summary>
        /// Fills the LCS table, walks it back from the bottom-right corner, and turns each run of
        /// unmatched steps into a hunk. It returns true on every path.
        /// </summary>
        private static bool ComputeDiff(List<Token> oldTokens, List<Token> newTokens, out List<Hunk> hunks)
        {
            int oldCount = oldTokens.Count;
            int newCount = newTokens.Count;
            int stride = newCount + 1;
            // The grid is flattened with row i (old) and column j (new) at i * stride + j. Row 0
            // and column 0 stay zero as the empty-prefix base. At 2000 tokens per side this is
            // 4,004,001 cells.
            int[] lengths = new int[(oldCount + 1) * stride];
            byte[] directions = new byte[(oldCount + 1) * stride];
            for (int i = 1; i <= oldCount; i++)
            {
                for (int j = 1; j <= newCount; j++)
                {
                    int cell = i * stride + j;
                    // Direction 0 means the tokens match (diagonal), 1 means an old token is
                    // dropped (up), and 2 means a new token is dropped (left).
                    if (oldTokens[i - 1].Text == newTokens[j - 1].Text)
                    {
                        lengths[cell] = lengths[cell - stride - 1] + 1;
                        directions[cell] = 0;
                        continue;
                    }
                    int up = lengths[cell - stride];
                    int left = lengths[cell - 1];
                    // On a tie, the table prefers dropping the old token.
                    if (up >= left)
                    {
                        lengths[cell] = up;
                        directions[cell] = 1;
                    }
                    else
                    {
                        lengths[cell] = left;
                        directions[cell] = 2;
                    }
                }
            }
            hunks = new List<Hunk>();
            int oldPos = oldCount;
            int newPos = newCount;
            // Walks backwards. Once one side is exhausted, the direction is forced to consume the
            // other side.
            while (oldPos > 0 || newPos > 0)
            {
                byte direction = ((oldPos != 0) ? ((newPos != 0) ? directions[oldPos * stride + newPos] : ((byte)1)) : ((byte)2));
                switch (direction)
                {
                    case 0:
                        oldPos--;
                        newPos--;
                        continue;
                    default:
                        {
                            int oldEnd = oldPos;
                            int newEnd = newPos;
                            // Extends the hunk backwards until the next diagonal match or the
                            // start. oldEnd/newEnd mark the exclusive end of the hunk.
                            while (oldPos > 0 || newPos > 0)
                            {
                                direction = ((oldPos != 0) ? ((newPos != 0) ? directions[oldPos * stride + newPos] : ((byte)1)) : ((byte)2));
                                if (direction != 0)
                                {
                                    if (direction != 1)
                                    {
                                        newPos--;
                                        continue;
                                    }
                                    oldPos--;
                                    continue;
                                }
                                break;
                            }
                            hunks.Add(new Hunk
                            {
                                StartA = oldPos,
                                LenA = oldEnd - oldPos,
                                StartB = newPos,
                                LenB = newEnd - newPos
                            });
                            continue;
                        }
                }
            }
            // Hunks were collected end to start, so they are reversed into text order before
            // merging.
            hunks.Reverse();
            MergeCloseHunks(oldTokens, newTokens, hunks);
            return true;
        }

        /// <summary>
        /// Joins adjacent hunks separated by a small gap of unchanged tokens into one hunk.
        /// </summary>
        private static void MergeCloseHunks(List<Token> oldTokens, List<Token> newTokens, List<Hunk> hunks)
        {
            // Goes from the back so that a merged hunk at index can be compared again with the
            // hunk at index-1 on the next pass.
            for (int index = hunks.Count - 2; index >= 0; index--)
            {
                Hunk current = hunks[index];
                Hunk next = hunks[index + 1];
                int gapOld = next.StartA - (current.StartA + current.LenA);
                int gapNew = next.StartB - (current.StartB + current.LenB);
                // A gap up to 1 token is allowed on each side, or 2 if that side's gap holds a CJK
                // token. For example, hunks at old tokens 2..3 and 4..5 (gap 1) become one hunk
                // covering 2..5.
                if (gapOld >= 0 && gapNew >= 0 && gapOld <= MaxMergeGap(oldTokens, current.StartA + current.LenA, next.StartA) && gapNew <= MaxMergeGap(newTokens, current.StartB + current.LenB, next.StartB))
                {
                    hunks[index] = new Hunk
                    {
                        StartA = current.StartA,
                        LenA = next.StartA + next.LenA - current.StartA,
                        StartB = current.StartB,
                        LenB = next.StartB + next.LenB - current.StartB
                    };
                    hunks.RemoveAt(index + 1);
                }
            }
        }

        private static int MaxMergeGap(List<Token> tokens, int from, int to)
        {
            for (int i = from; i < to; i++)
            {
                if (tokens[i].Text.Length > 0 && IsCjkChar(tokens[i].Text[0]))
                {
                    return 2;
                }
            }
            return 1;
        }

        /// <summary>
        /// Returns null when there is nothing to show: both texts empty, equal, over the token cap,
        /// or no hunks.
        /// </summary>
        internal static string FormatDiffSnippet(string oldText, string newText, int maxLength = 120)
        {
            if (string.IsNullOrEmpty(oldText) && string.IsNullOrEmpty(newText))
            {
                return null;
            }
            if (oldText == null)
            {
                oldText = "";
            }
            if (newText == null)
            {
                newText = "";
            }
            if (oldText == newText)
            {
                return null;
            }
            List<Token> oldTokens = Tokenize(oldText);
            List<Token> newTokens = Tokenize(newText);
            if (oldTokens.Count > MaxTokens || newTokens.Count > MaxTokens)
            {
                return null;
            }
            if (!ComputeDiff(oldTokens, newTokens, out var hunks))
            {
                return null;
            }
            if (hunks == null || hunks.Count == 0)
            {
                return null;
            }
            // Keeps the limit at 12 or more so the single-hunk fallback still has room for
            // content.
            if (maxLength < 12)
            {
                maxLength = 12;
            }
            StringBuilder stringBuilder = new StringBuilder();
            int shown = 0;
            int lastEnd = 0;
            int index = 0;
            while (index < hunks.Count && shown < MaxHunks)
            {
                Hunk hunk = hunks[index];
                int contextStart = Math.Max(0, hunk.StartA - ContextTokens);
                // Later hunks start their context at the previous piece's end, so text is never
                // repeated. An ellipsis marks any skipped gap.
                bool leadingEllipsis = shown == 0 ? contextStart > 0 : contextStart > lastEnd;
                int from = ((shown == 0) ? contextStart : Math.Max(contextStart, lastEnd));
                // Trailing context stops at the next hunk's start, so it never overlaps that hunk.
                int end = Math.Min(oldTokens.Count, hunk.StartA + hunk.LenA + ContextTokens);
                if (index + 1 < hunks.Count)
                {
                    end = Math.Min(end, hunks[index + 1].StartA);
                }
                string open = (TelraNia.Localizer.IsEnglish ? "[" : "【");
                string close = (TelraNia.Localizer.IsEnglish ? "]" : "】");
                // Separately joined spans lose the whitespace at their edges. For example, "the
                // cat sat" → "the dog sat" renders as "the[cat]→[dog]sat" with English brackets.
                string piece = (leadingEllipsis ? "…" : "") + JoinTokens(oldText, oldTokens, from, hunk.StartA) + open + JoinTokens(oldText, oldTokens, hunk.StartA, hunk.StartA + hunk.LenA) + close + "→" + open + JoinTokens(newText, newTokens, hunk.StartB, hunk.StartB + hunk.LenB) + close + JoinTokens(oldText, oldTokens, hunk.StartA + hunk.LenA, end);
                int remaining = hunks.Count - (shown + 1);
                // The length check reserves room for what would follow: a count of the remaining
                // changes, or an ellipsis if old text continues.
                string tail = ((remaining > 0) ? FormatMoreChanges(remaining) : ((end < oldTokens.Count) ? "…" : ""));
                if (stringBuilder.Length + piece.Length + tail.Length > maxLength)
                {
                    // If even the first hunk does not fit, only its changed spans are shown,
                    // truncated.
                    if (shown == 0)
                    {
                        return FormatSingleHunk(oldText, oldTokens, newText, newTokens, hunk, maxLength);
                    }
                    AppendClipped(stringBuilder, FormatMoreChanges(hunks.Count - shown), maxLength);
                    return stringBuilder.ToString();
                }
                stringBuilder.Append(piece);
                lastEnd = end;
                index++;
                shown++;
            }
            // Reached when MaxHunks stopped the loop with hunks left, or when every hunk fitted.
            if (shown < hunks.Count)
            {
                AppendClipped(stringBuilder, FormatMoreChanges(hunks.Count - shown), maxLength);
            }
            else if (lastEnd < oldTokens.Count)
            {
                AppendClipped(stringBuilder, "…", maxLength);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Answers only whether either side would exceed the token cap.
        /// </summary>
        internal static bool IsDiffTooLarge(string oldText, string newText)
        {
            if (oldText == newText)
            {
                return false;
            }
            // Every token has at least one character, so texts no longer than MaxTokens characters
            // can never exceed MaxTokens tokens.
            if ((oldText?.Length ?? 0) <= MaxTokens && (newText?.Length ?? 0) <= MaxTokens)
            {
                return false;
            }
            List<Token> oldTokens = Tokenize(oldText);
            List<Token> newTokens = Tokenize(newText);
            if (oldTokens.Count <= MaxTokens)
            {
                return newTokens.Count > MaxTokens;
            }
            return true;
        }

        /// <summary>
        /// Passes the count to TelraNia.Localizer.Tf with a format string and prefixes an ellipsis.
        /// </summary>
        private static string FormatMoreChanges(int count)
        {
            return "…" + TelraNia.Localizer.Tf("（另有 {0} 处变化）", count);
        }

        /// <summary>
        /// Appends the text if it fits in what is left of maxLength, or a single ellipsis if only
        /// part would fit. It adds nothing if the builder is already full.
        /// </summary>
        private static void AppendClipped(StringBuilder builder, string text, int maxLength)
        {
            if (!string.IsNullOrEmpty(text))
            {
                int room = maxLength - builder.Length;
                if (room > 0)
                {
                    if (text.Length <= room)
                    {
                        builder.Append(text);
                    }
                    else
                    {
                        builder.Append('…');
                    }
                }
            }
        }

        private static string FormatSingleHunk(string oldText, List<Token> oldTokens, string newText, List<Token> newTokens, Hunk hunk, int maxLength)
        {
            // Reserves 8 characters for the ellipses, arrow and brackets. With maxLength 120, the
            // old span gets 56 and the new span gets 56, and with odd budgets the extra character
            // goes to the new span.
            int budget = Math.Max(0, maxLength - 8);
            int oldBudget = budget / 2;
            string oldPart = Truncate(JoinTokens(oldText, oldTokens, hunk.StartA, hunk.StartA + hunk.LenA), oldBudget);
            string newPart = Truncate(JoinTokens(newText, newTokens, hunk.StartB, hunk.StartB + hunk.LenB), budget - oldBudget);
            string open = (TelraNia.Localizer.IsEnglish ? "[" : "【");
            string close = (TelraNia.Localizer.IsEnglish ? "]" : "】");
            return "…" + open + oldPart + close + "→" + open + newPart + close + "…";
        }

        private static string Truncate(string text, int maxLength)
        {
            if (maxLength <= 0)
            {
                return "";
            }
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            {
                return text ?? "";
            }
            if (maxLength == 1)
            {
                return "…";
            }
            // The result is at most maxLength characters. For example, "abcdef" with limit 4
            // becomes "abc…".
            return text.Substring(0, maxLength - 1) + "…";
        }

        private static string JoinTokens(string text, List<Token> tokens, int from, int to)
        {
            // Empty or out-of-range ranges yield "" rather than throwing.
            if (from >= to || from < 0 || to > tokens.Count)
            {
                return "";
            }
            int start = tokens[from].Start;
            Token last = tokens[to - 1];
            // Cuts from the first token's start to the last token's end, keeping the original
            // spacing inside the range.
            return text.Substring(start, last.Start + last.Len - start);
        }
    }
}
