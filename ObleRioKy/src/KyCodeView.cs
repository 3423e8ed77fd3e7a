/*
 * Shows source code or XML in colour in a read-only text box by writing the RTF itself. ShowCode
 * writes a header with the font and colour tables, then Code or Xml splits the text into tokens
 * and passes each to Put with a colour index. Put escapes characters and writes a colour switch
 * only when the colour differs from the last one, which it tracks in _color. FindNext searches the
 * control's plain text and selects the next match, wrapping to the start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ObleRio
{
    /// <summary>1C kodunu və XML-i rəngli göstərən, yalnız oxunan mətn sahəsi.</summary>
    public class KyCodeView : RichTextBox
    {
        // Rəng cədvəli: 1 adi mətn, 2 şərh, 3 sətir, 4 açar söz, 5 direktiv, 6 XML teqi, 7 atribut
        private static readonly Color[] Colors =
        {
            Color.FromArgb(33, 37, 41), Color.FromArgb(0, 128, 0), Color.FromArgb(163, 21, 21),
            Color.FromArgb(0, 0, 200), Color.FromArgb(150, 100, 0), Color.FromArgb(128, 0, 64), Color.FromArgb(200, 60, 0),
        };

        /// <summary>
        /// Lookup ignores case, so ИНАЧЕ and ELSE are coloured as keywords too; Russian and English
        /// forms are both listed.
        /// </summary>
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Процедура", "КонецПроцедуры", "Функция", "КонецФункции", "Если", "Тогда", "ИначеЕсли", "Иначе",
            "КонецЕсли", "Для", "Каждого", "Из", "По", "Пока", "Цикл", "КонецЦикла", "Возврат", "Продолжить",
            "Прервать", "Новый", "Экспорт", "Перем", "Знач", "Попытка", "Исключение", "КонецПопытки",
            "ВызватьИсключение", "И", "Или", "Не", "Истина", "Ложь", "Неопределено", "NULL",
            "Procedure", "EndProcedure", "Function", "EndFunction", "If", "Then", "ElsIf", "Else", "EndIf",
            "For", "Each", "In", "To", "While", "Do", "EndDo", "Return", "Continue", "Break", "New", "Export",
            "Var", "Val", "Try", "Except", "EndTry", "Raise", "And", "Or", "Not", "True", "False", "Undefined",
        };

        private static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);
        /// <summary>
        /// The colour index last written to the RTF; ShowCode resets it and Put compares against
        /// it.
        /// </summary>
        private int _color;

        public KyCodeView()
        {
            ReadOnly = true; WordWrap = false; DetectUrls = false; HideSelection = false;
            BorderStyle = BorderStyle.None; BackColor = Color.White; Font = Ky.Mono;
        }

        /// <summary>Mətni rəngli göstərir: xml=false 1C kodu kimi, xml=true XML kimi.</summary>
        public void ShowCode(string text, bool xml)
        {
            var sb = new StringBuilder(text.Length * 2 + 512);
            sb.Append(@"{\rtf1\ansi\ansicpg1251\deff0{\fonttbl{\f0\fmodern\fcharset204 ").Append(Ky.Mono.Name).Append(@";}}{\colortbl ;");
            // The colour table opens with an empty entry, so Colors[0] becomes \cf1 and each later
            // index is one more: comments use 2, strings 3.
            foreach (var c in Colors) sb.Append(@"\red").Append(c.R).Append(@"\green").Append(c.G).Append(@"\blue").Append(c.B).Append(';');
            // RTF font sizes are in half points, so a 10 pt font gives \fs20; the body starts in
            // colour 1.
            sb.Append(@"}\f0\fs").Append((int)(Ky.Mono.SizeInPoints * 2)).Append(@"\cf1 ");
            // Matches the \cf1 just written, so Put adds no colour code for leading plain text.
            _color = 1;
            if (xml) Xml(sb, text); else Code(sb, text);
            sb.Append('}');
            Rtf = sb.ToString();
            // Puts the caret at the start, so FindNext first searches from the top.
            Select(0, 0);
        }

        /// <summary>Kursordan sonrakı ilk uyğunluğu (böyük-kiçik hərf fərqi olmadan) seçir, sona çatanda əvvəldən axtarır.</summary>
        public bool FindNext(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string all = Text;
            // Searching from the end of the current selection makes a repeated call move on: after
            // a match at 10 of length 3 the next search starts at 13. Min keeps the start inside
            // the text.
            int from = Math.Min(all.Length, SelectionStart + SelectionLength);
            int i = all.IndexOf(text, from, StringComparison.OrdinalIgnoreCase);
            // No match after the caret wraps around to search from the start.
            if (i < 0) i = all.IndexOf(text, 0, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            Select(i, text.Length);
            ScrollToCaret();
            return true;
        }

        private void Code(StringBuilder sb, string text)
        {
            // Lines are handled one at a time, so no token spans a line; strings split over lines
            // are caught by the '|' rule below.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n], t = line.TrimStart();
                // \par goes before every line but the first, so no empty paragraph is added at the
                // end.
                if (n > 0) sb.Append(@"\par" + "\n");
                // &НаСервере və #Если sətirləri bütövlükdə direktiv rəngindədir.
                if (t.StartsWith("&") || t.StartsWith("#")) { Put(sb, line, 5); continue; }
                int i = 0;
                // A line that starts with '|' continues a multi-line string.
                bool str = t.StartsWith("|");
                while (i < line.Length)
                {
                    char ch = line[i];
                    if (str || ch == '"')
                    {
                        // On a continuation line the string begins after the first '|' while i
                        // stays at 0, so leading spaces and the '|' share the string colour.
                        int j = str ? line.IndexOf('|') + 1 : i + 1;
                        // "" inside a string stands for one quote and does not end it.
                        while (j < line.Length && !(line[j] == '"' && (j + 1 >= line.Length || line[j + 1] != '"')))
                            j += line[j] == '"' ? 2 : 1;
                        // Adds the closing quote; an unterminated string is clamped to the end of
                        // the line. For "a""b" x, j steps over a, jumps the pair to 4, passes b
                        // and stops at the quote at 5, so "a""b" is one token.
                        j = Math.Min(line.Length, j + 1);
                        Put(sb, line.Substring(i, j - i), 3);
                        // Only the first string on a continuation line starts at the '|'; later
                        // strings on that line begin at their own quote.
                        i = j; str = false;
                    }
                    else if (ch == '/' && i + 1 < line.Length && line[i + 1] == '/')
                    {
                        Put(sb, line.Substring(i), 2);
                        i = line.Length;
                    }
                    else if (char.IsLetter(ch) || ch == '_')
                    {
                        int j = i;
                        while (j < line.Length && (char.IsLetterOrDigit(line[j]) || line[j] == '_')) j++;
                        string w = line.Substring(i, j - i);
                        // Bold is switched on just before a keyword and off right after it.
                        if (Keywords.Contains(w)) { sb.Append(@"\b "); Put(sb, w, 4); sb.Append(@"\b0 "); }
                        else Put(sb, w, 1);
                        i = j;
                    }
                    else
                    {
                        // Anything else, such as digits, spaces and operators, becomes one plain
                        // run up to the next letter, underscore, quote or slash; starting at i+1
                        // makes a lone '/' still advance.
                        int j = i + 1;
                        while (j < line.Length && !(char.IsLetter(line[j]) || line[j] == '_' || line[j] == '"' || line[j] == '/')) j++;
                        Put(sb, line.Substring(i, j - i), 1);
                        i = j;
                    }
                }
            }
        }

        private void Xml(StringBuilder sb, string text)
        {
            // XML is read as one stream, so comments and tags may span lines; Put turns the
            // newlines into \par.
            text = text.Replace("\r\n", "\n");
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] != '<')
                {
                    int j = text.IndexOf('<', i);
                    if (j < 0) j = text.Length;
                    Put(sb, text.Substring(i, j - i), 1);
                    i = j;
                    continue;
                }
                if (string.CompareOrdinal(text, i, "<!--", 0, 4) == 0)
                {
                    int j = text.IndexOf("-->", i, StringComparison.Ordinal);
                    // A comment without its closing --> runs to the end of the text.
                    j = j < 0 ? text.Length : j + 3;
                    Put(sb, text.Substring(i, j - i), 2);
                    i = j;
                    continue;
                }
                // Teq: ad, atributların adları və dəyərləri
                int k = i + 1;
                // One leading /, ? or ! stays in the tag-name part, so </a, <?xml and <!DOCTYPE
                // are coloured as names.
                if (k < text.Length && (text[k] == '/' || text[k] == '?' || text[k] == '!')) k++;
                while (k < text.Length && !char.IsWhiteSpace(text[k]) && text[k] != '>' && text[k] != '/') k++;
                Put(sb, text.Substring(i, k - i), 6);
                i = k;
                // Inside a tag, quoted values take the string colour and all other text, including
                // spaces, = and the / of />, takes the attribute colour, up to >.
                while (i < text.Length && text[i] != '>')
                {
                    char ch = text[i];
                    if (ch == '"' || ch == '\'')
                    {
                        int j = text.IndexOf(ch, i + 1);
                        j = j < 0 ? text.Length : j + 1;
                        Put(sb, text.Substring(i, j - i), 3);
                        i = j;
                    }
                    else
                    {
                        int j = i;
                        while (j < text.Length && text[j] != '"' && text[j] != '\'' && text[j] != '>') j++;
                        Put(sb, text.Substring(i, j - i), 7);
                        i = j;
                    }
                }
                // The closing > is coloured as a tag only when one was found.
                if (i < text.Length) { Put(sb, ">", 6); i++; }
            }
        }

        /// <summary>
        /// Mətni RTF-ə yazır: xüsusi simvollar qaçırılır, kiril hərfləri 1251 kodu ilə (\'xx), qalan ASCII
        /// olmayanlar \uN? kimi yazılır. Mono's RTF reader flushes the text before every \u and
        /// drops the colour of a one-character piece, so \u is kept for the letters 1251 lacks, and
        /// the colour is written only where it changes.
        /// </summary>
        private void Put(StringBuilder sb, string s, int color)
        {
            if (s.Length == 0) return;
            // The trailing space ends the control word so the next character is not read as part
            // of it.
            if (color != _color) { sb.Append(@"\cf").Append(color).Append(' '); _color = color; }
            foreach (char c in s)
            {
                if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append(@"\par" + "\n");
                else if (c == '\t') sb.Append(@"\tab ");
                else if (c == '\r') { }
                else if (c > 127)
                {
                    // A letter 1251 lacks comes back from its byte as another character.
                    byte[] b = Cp1251.GetBytes(new[] { c });
                    if (Cp1251.GetChars(b)[0] == c) sb.Append(@"\'").Append(b[0].ToString("x2"));
                    else sb.Append(@"\u").Append((int)(short)c).Append('?');
                }
                else sb.Append(c);
            }
        }
    }
}
