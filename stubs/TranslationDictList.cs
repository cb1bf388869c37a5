// Stand-in for the vendor's Zennorio.Translation3 library (not in this repository):
// only the members that Zennorio.Updater2 calls. A CSV file has the header
// "category,key,<language>,<language>...", then a row a text; the first language is the fallback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zennorio.Translation3
{
    public class TranslationDictList
    {
        private readonly List<string> languages;
        private readonly Dictionary<string, string[]> texts;

        private TranslationDictList(List<string> languages, Dictionary<string, string[]> texts)
        {
            this.languages = languages;
            this.texts = texts;
        }

        public static TranslationDictList LoadFromCSV(Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                var header = SplitLine(reader.ReadLine());
                var languages = header.GetRange(2, header.Count - 2);
                var texts = new Dictionary<string, string[]>();

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0)
                        continue;

                    var fields = SplitLine(line);
                    var row = new string[languages.Count];
                    for (var i = 0; i < row.Length && i + 2 < fields.Count; i++)
                    {
                        row[i] = fields[i + 2];
                    }

                    texts[fields[0] + "\n" + fields[1]] = row;
                }

                return new TranslationDictList(languages, texts);
            }
        }

        public TranslationDict GetDict(string language, bool fallback)
        {
            var column = this.languages.FindIndex(l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase));
            if (column < 0)
            {
                if (!fallback)
                    throw new KeyNotFoundException($"No translations for language: {language}");

                column = 0;
            }

            return new TranslationDict(this.texts, column);
        }

        private static List<string> SplitLine(string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            var quoted = false;

            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }

            fields.Add(field.ToString());
            return fields;
        }
    }

    public class TranslationDict
    {
        private readonly Dictionary<string, string[]> texts;
        private readonly int column;

        internal TranslationDict(Dictionary<string, string[]> texts, int column)
        {
            this.texts = texts;
            this.column = column;
        }

        public string this[string category, string key, bool fallback]
        {
            get
            {
                if (!this.texts.TryGetValue(category + "\n" + key, out var row))
                    return key;

                var text = row[this.column];
                if (fallback && string.IsNullOrEmpty(text))
                    text = row[0];

                return string.IsNullOrEmpty(text) ? key : text;
            }
        }
    }
}
