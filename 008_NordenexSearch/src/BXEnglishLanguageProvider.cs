/*
 * Reduces uppercase English words to stems by stripping suffixes, and checks words against a
 * stop-word list stored as a resource in the assembly. The constructor builds the suffix tables
 * and end-anchored regex patterns once. StemWord then runs each word through exception lookups,
 * computes two regions, and applies suffix steps in a fixed order, each step working on the
 * previous step's output. Stop words are loaded on the first IsStopWord call and kept sorted so
 * lookups can use binary search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Text;

using Nordenex.Services.Text;

namespace Nordenex.Search
{
    /// <summary>
    /// Предоставляет поддержку английского языка для поиска.
    /// </summary>
    public class BXEnglishLanguageProvider : BXSearchLanguageProvider
    {
        /// <summary>
        /// Set only after PrepareStopWords finishes filling stopWords, so the resource is read once
        /// per instance.
        /// </summary>
        private bool stopWordsPrepared;
        private List<string> stopWords;

        /// <summary>
        /// Uppercase Y counts as a vowel here. A Y that acts as a consonant is lowered to 'y' in
        /// StemWord, so it no longer matches this set.
        /// </summary>
        private string vowels;
        /// <summary>
        /// Maps each step 2 suffix to its replacement. Its keys also make up the alternatives of
        /// the step2 pattern, so a regex match can be looked up directly.
        /// </summary>
        private SortedDictionary<string, string> step2a;
        private string step2;
        private SortedDictionary<string, string> step3a;
        private string step3;
        private List<string> step4a;
        private string step4;
        private Dictionary<string, string> ex1;
        private List<string> ex2;
        private static List<string> stemExceptions;

        /// <summary>
        /// Получает двухбуквенное обозначение языка, поддерживаемое механизмом.
        /// </summary>
        public override string Language { get { return "en"; } }

        /// <summary>
        /// Возвращает алфавит в верхнем регистре.
        /// </summary>
        public override char[] UpperCaseAlphabet
        {
            get { return "ABCDEFGHIJKLMNOPQRSTUVWXYZ'`".ToCharArray(); }
        }

        /// <summary>
        /// Orders strings from longest to shortest, and equal lengths in reverse string order; used
        /// to sort the suffix tables.
        /// </summary>
        private class StrInvLenComparer : IComparer<string>
        {
            static StrInvLenComparer instance;
            public static StrInvLenComparer Instance
            {
                get
                {
                    if (instance == null)
                        instance = new StrInvLenComparer();
                    return instance;
                }
            }
            public int Compare(string x, string y)
            {
                var c = x.Length.CompareTo(y.Length);
                if (c != 0) return -c;
                return -x.CompareTo(y);
            }
        }

        private static void LoadStemExceptions()
        {
            stemExceptions = new List<string>();
            string[] source = new string[] { };

            int idx;
            foreach (string word in source)
            {
                // Inserting at the complement of a failed BinarySearch keeps the list sorted and
                // skips duplicates.
                idx = stemExceptions.BinarySearch(word);
                if (idx < 0)
                    stemExceptions.Insert(~idx, word);
            }
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса BXEnglishLanguageProvider.
        /// </summary>
        public BXEnglishLanguageProvider()
        {
            vowels = "AEIOUY";

            step2a = new SortedDictionary<string, string>(StrInvLenComparer.Instance);
            step2a.Add("TIONAL", "TION");
            step2a.Add("ENCI", "ENCE");
            step2a.Add("ANCI", "ANCE");
            step2a.Add("ABLI", "ABLE");
            step2a.Add("ENTLI", "ENT");
            step2a.Add("IZER", "IZE");
            step2a.Add("IZATION", "IZE");
            step2a.Add("ATIONAL", "ATE");
            step2a.Add("ATION", "ATE");
            step2a.Add("ATOR", "ATE");
            step2a.Add("ALISM", "AL");
            step2a.Add("ALITI", "AL");
            step2a.Add("ALLI", "AL");
            step2a.Add("FULNESS", "FUL");
            step2a.Add("OUSLI", "OUS");
            step2a.Add("OUSNESS", "OUS");
            step2a.Add("IVENESS", "IVE");
            step2a.Add("IVITI", "IVE");
            step2a.Add("BILITI", "BLE");
            step2a.Add("BLI", "BLE");
            step2a.Add("FULLI", "FUL");
            step2a.Add("LESSLI", "LESS");
            // Because the pattern is anchored with $, the leftmost match is the longest listed
            // suffix, so for example ATIONAL wins over TIONAL.
            step2 = "(" + BXStringUtility.Join("|", step2a.Keys) + "|OGI|LI)$";

            step3a = new SortedDictionary<string, string>(StrInvLenComparer.Instance);
            step3a.Add("TIONAL", "TION");
            step3a.Add("ATIONAL", "ATE");
            step3a.Add("ALIZE", "AL");
            step3a.Add("ICATE", "IC");
            step3a.Add("ICITI", "IC");
            step3a.Add("ICAL", "IC");
            step3a.Add("FUL", "");
            step3a.Add("NESS", string.Empty);
            // ATIVE is kept out of step3a because it is removed only inside r2 rather than
            // replaced.
            step3 = "(" + BXStringUtility.Join("|", step3a.Keys) + "|ATIVE)$";

            step4a = new List<string>(new string[] {
                "AL", "ANCE", "ENCE", "ER", "IC", "ABLE", "IBLE", "ANT", "EMENT", "MENT", "ENT", "ISM",
                "ATE", "ITI", "OUS", "IVE", "IZE"
            });
            step4a.Sort(StrInvLenComparer.Instance);
            // ION is handled apart from step4a because it is removed only after S or T.
            step4 = "(" + BXStringUtility.Join("|", step4a) + "|ION)$";

            // Whole-word exceptions, checked before any other processing, that map straight to
            // their final stem.
            ex1 = new Dictionary<string, string>();
            ex1.Add("SKIS", "SKI");
            ex1.Add("SKIES", "SKY");
            ex1.Add("DYING", "DIE");
            ex1.Add("LYING", "LIE");
            ex1.Add("TYING", "TIE");
            ex1.Add("IDLY", "IDL");
            ex1.Add("GENTLY", "GENTL");
            ex1.Add("UGLY", "UGLI");
            ex1.Add("EARLY", "EARLI");
            ex1.Add("ONLY", "ONLI");
            ex1.Add("SINGLY", "SINGL");
            ex1.Add("SKY", "SKY");
            ex1.Add("NEWS", "NEWS");
            ex1.Add("HOWE", "HOWE");
            ex1.Add("ATLAS", "ATLAS");
            ex1.Add("COSMOS", "COSMOS");
            ex1.Add("BIAS", "BIAS");
            ex1.Add("ANDES", "ANDES");

            // Words returned as they are once step 1a has run, so step 1b does not strip their ING
            // or EED.
            ex2 = new List<string>(new string[] {
                "INNING", "OUTING", "CANNING", "HERRING", "EARRING", "PROCEED", "EXCEED", "SUCCEED"
            });

            LoadStemExceptions();
        }

        /// <summary>
        /// Выделяет основу слова. Входное слово должно быть в верхнем регистре.
        /// </summary>
        /// <param name="upperCaseWord">Слово в верхнем регистре.</param>
        /// <returns>Основа слова.</returns>
        public override string StemWord(string upperCaseWord)
        {
            string s = upperCaseWord;
            // Backticks are treated as apostrophes, so both forms stem the same way.
            s = s.Replace('`', '\'');

            if (s.Length <= 2)
                return s;

            // Looked up before the leading apostrophe is removed, so a word that starts with an
            // apostrophe skips these exceptions.
            if (ex1.ContainsKey(s))
                return ex1[s];

            if (s.StartsWith("'"))
                s = s.Substring(1);

            // A Y at the start or after a vowel acts as a consonant and is lowered to 'y', which
            // keeps it out of the vowel set.
            s = Regex.Replace(s, "^(Y)", "y");
            s = Regex.Replace(s, "([" + vowels + "])Y", "$1y");

            // r1 is the index just after the first non-vowel that follows a vowel. For BEAUTIFUL,
            // the loops stop at T (index 4), so r1 = 5. The listed prefixes fix r1 directly.
            int r1 = 0;
            if (s.StartsWith("COMMUN")) r1 = 6;
            else if (s.StartsWith("GENER") || s.StartsWith("ARSEN")) r1 = 5;
            else
            {
                while (r1 < s.Length && vowels.IndexOf(s[r1]) == -1) r1++;
                while (r1 < s.Length && vowels.IndexOf(s[r1]) != -1) r1++;
                if (r1 < s.Length) r1++;
            }

            int r2 = r1;
            while (r2 < s.Length && vowels.IndexOf(s[r2]) == -1) r2++;
            while (r2 < s.Length && vowels.IndexOf(s[r2]) != -1) r2++;
            if (r2 < s.Length) r2++;

            // Removes the possessive endings 's', 's and a final apostrophe.
            s = Regex.Replace(s, "('S'|'S|')$", string.Empty);

            Match m;
            // US and SS are matched so that those endings are left unchanged; no case handles
            // them.
            if ((m = Regex.Match(s, "(SSES|IED|IES|US|SS|S)$")).Success)
            {
                switch (m.Value)
                {
                    case "SSES": s = s.Substring(0, s.Length - 4) + "SS"; break;
                    case "IED":
                    case "IES":
                        // TIES has IES at index 1 and becomes TIE. CRIES has it at index 2 and
                        // becomes CRI.
                        if (m.Index > 1)
                            s = s.Substring(0, m.Index) + "I";
                        else
                            s = s.Substring(0, m.Index) + "IE";
                        break;
                    case "S":
                        // A final S is dropped only if a vowel comes at least two letters before
                        // it: GAPS becomes GAP, but GAS stays.
                        if (Regex.IsMatch(s, "([" + vowels + "].+)S$"))
                            s = s.Substring(0, s.Length - 1);
                        break;
                }
            }

            if (ex2.Contains(s)) return s;

            // ED and ING forms are stripped only when a vowel comes before the suffix. EED and
            // EEDLY become EE only when the suffix starts inside r1.
            if ((m = Regex.Match(s, "(EEDLY|INGLY|EDLY|ING|EED|ED)$")).Success)
            {
                switch (m.Value)
                {
                    case "EEDLY":
                    case "EED":
                        if (m.Index >= r1)
                            s = s.Substring(0, m.Index) + "EE";
                        break;
                    default:
                        if (s.IndexOfAny(vowels.ToCharArray(), 0, m.Index) != -1)
                        {
                            s = s.Substring(0, m.Index);
                            // After stripping, the stem is repaired. HOPPING becomes HOPP and then
                            // HOP. HOPING becomes HOP, which matches the short-syllable pattern
                            // and so becomes HOPE.
                            if (Regex.IsMatch(s, "(AT|BL|IZ)$"))
                                s += "E";
                            else if (Regex.IsMatch(s, "(BB|DD|FF|GG|MM|NN|PP|RR|TT)$"))
                                s = s.Substring(0, s.Length - 1);
                            else if (Regex.IsMatch(s, string.Format("^(([^{0}]+[{0}][^WXy{0}])|([{0}][^{0}]))$", vowels)))
                                s += "E";
                        }
                        break;
                }
            }

            if (s.Length > 2 && "yY".IndexOf(s[s.Length - 1]) != -1 && vowels.IndexOf(s[s.Length - 2]) == -1)
                s = s.Substring(0, s.Length - 1) + "I";

            // Step 2 acts only on suffixes that start inside r1. OGI needs a preceding L, and LI
            // needs one of the listed consonants before it.
            if ((m = Regex.Match(s, step2)).Success && m.Index >= r1)
            {
                switch (m.Value)
                {
                    case "OGI":
                        if (m.Index > 0 && s[m.Index - 1] == 'L')
                            s = s.Substring(0, m.Index) + "OG";
                        break;
                    case "LI":
                        if (m.Index > 0 && "CDEGHKMNRT".IndexOf(s[m.Index - 1]) != -1)
                            s = s.Substring(0, m.Index);
                        break;
                    default:
                        s = s.Substring(0, m.Index) + step2a[m.Value];
                        break;
                }
            }

            if ((m = Regex.Match(s, step3)).Success && m.Index >= r1)
            {
                switch (m.Value)
                {
                    case "ATIVE":
                        // The other step 3 suffixes only need r1, but ATIVE also has to lie in r2.
                        if (m.Index >= r2)
                            s = s.Substring(0, m.Index);
                        break;
                    default:
                        s = s.Substring(0, m.Index) + step3a[m.Value];
                        break;
                }
            }

            // Step 4 deletes the suffix when it starts in r2. r2 was computed on the unstemmed
            // word, so it is compared against the current length.
            if ((m = Regex.Match(s, step4)).Success && m.Index >= r2)
            {
                switch (m.Value)
                {
                    case "ION":
                        if (m.Index > 0 && "ST".IndexOf(s[m.Index - 1]) != -1)
                            s = s.Substring(0, m.Index);
                        break;
                    default:
                        s = s.Substring(0, m.Index);
                        break;
                }
            }

            // A final E is dropped when it lies in r2, or when it lies in r1 and does not follow a
            // short syllable. A final LL loses one L when the last letter lies in r2.
            if (s.EndsWith("E") && ((r2 < s.Length) ||
                (r1 < s.Length && !Regex.IsMatch(s, string.Format("(([^{0}][{0}][^WXy{0}])|(^[{0}][^{0}])).$", vowels)))
            ))
                s = s.Substring(0, s.Length - 1);
            else if (s.EndsWith("LL") && r2 < s.Length)
                s = s.Substring(0, s.Length - 1);

            // The marker 'y' is turned back to Y so the stem is entirely uppercase.
            return s.Replace('y', 'Y');
        }

        /// <summary>
        /// Определяет, является ли слово стоп-словом.
        /// </summary>
        /// <param name="upperCaseWord">Слово в верхнем регистре.</param>
        /// <returns>true, если слово является стоп-словом; в противном случае - false.</returns>
        public override bool IsStopWord(string upperCaseWord)
        {
            // The list is filled on first use, so the first call pays for reading the resource.
            if (!stopWordsPrepared)
                PrepareStopWords();
            return stopWords.BinarySearch(upperCaseWord) >= 0;
        }

        private void PrepareStopWords()
        {
            stopWords = new List<string>();

            Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The resource is read as UTF-16. Each line is trimmed and uppercased, blank lines are
            // skipped, and sorted insertion drops duplicates, which keeps the list ready for
            // BinarySearch.
            using (StreamReader sr = new StreamReader(assembly.GetManifestResourceStream("Nordenex.Search.en_stopwords.txt"), Encoding.Unicode))
            {
                while (!sr.EndOfStream)
                {
                    string s = sr.ReadLine().Trim().ToUpperInvariant();
                    if (String.IsNullOrEmpty(s)) continue;
                    int idx = stopWords.BinarySearch(s);
                    if (idx < 0) stopWords.Insert(~idx, s);
                }
            }

            stopWordsPrepared = true;
        }
    }
}
