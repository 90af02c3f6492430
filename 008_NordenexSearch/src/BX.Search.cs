/*
 * Registers the search module with the host and implements Russian word stemming for search. The
 * module answers three broadcast events (options subscription, the options editor path and admin
 * menu building), and it reads and writes search settings through BXOptionManager under the
 * "Search" section. It also turns file masks separated by semicolons or commas into cached
 * case-insensitive regexes. A base class defines stemming and stop-word checks on upper-case
 * words. The Russian provider matches suffix regexes against the reversed ending of a word, then
 * trims a few final endings on the restored text. Its regexes and exception list are built in its
 * constructor, while stop words load from an embedded resource on first use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;
using System.Text.RegularExpressions;
using Nordenex.Components;
using Nordenex.Configuration;
using Nordenex.Security;

namespace Nordenex.Search
{
    /// <summary>
    /// Each attribute subscribes the module to one event under the "search" id; ReceiveMessage
    /// matches the same names in lower case.
    /// </summary>
    [BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", "search")]
    [BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsSubscribe", "search")]
    [BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsEdit", "search")]
    public class BXSearchModule
        : BXModule
    {

        #region Constants
		public const string DisplaySearchResultsParameter = "DisplaySearchResults";
        #endregion
        #region Module base overrides

        public override string ModuleId
        {
            get
            {
                return "search";
            }
        }

        public override string Name
        {
            get
            {
                return GetMessage("Module.Name");
            }
        }

        public override string Description
        {
            get
            {
                return GetMessage("Module.Description");
            }
        }


        public static string GetMessage(string key)
        {
            return GetMessage(key, false);
        }

        /// <summary>
        /// An empty or null key throws ArgumentNullException before any lookup; with encode set the
        /// localized text is HTML-encoded so it can be written into markup.
        /// </summary>
        public static string GetMessage(string key, bool encode)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentNullException("key");
            string result = BXLoc.GetModuleMessage("search", key);
            if (encode) result = HttpUtility.HtmlEncode(result);
            return result;
        }

        /// <summary>
        /// The action is compared in lower case using the invariant culture, and actions other than
        /// the three cases below add no result.
        /// </summary>
        public override void ReceiveMessage(BXCommand command)
        {
            string[] arOpenSections;
            switch (command.Action.ToLowerInvariant())
            {
                case "nordenex.main.onglobaloptionssubscribe":
                    command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, Name));
                    break;
                case "nordenex.main.onglobaloptionsedit":
                    // The options editor is answered with the virtual path of the module's options
                    // control.
                    command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, "~/nordenex/modules/search/Options.ascx"));
                    break;
                case "nordenex.modules.bxadminmenumanager.onbuildadminmenu":
                    // OpenSections must hold a string[], since the cast below throws for any other
                    // type; a caller that sends none gets an empty array.
                    if (command.Parameters.ContainsKey("OpenSections"))
                        arOpenSections = (string[])command.Parameters["OpenSections"];
                    else
                        arOpenSections = new string[0];

                    command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, GetAdminMenu(arOpenSections)));
                    break;
            }
        }

        /// <summary>
        /// Returns an empty collection when the current principal cannot perform
        /// ProductSettingsView. Otherwise the first item passes "global_menu_settings" where the
        /// reindex and tag items pass "search_settings", which is the first item's id. The tag item
        /// also carries the tag edit page in a string array.
        /// </summary>
        public BXAdminMenuItemCollection GetAdminMenu(string[] arOpenSections)
        {
            BXAdminMenuItemCollection collection = new BXAdminMenuItemCollection();

            if (BXPrincipal.Current.IsCanOperate("ProductSettingsView"))
            {
                BXAdminMenuItem search = new BXAdminMenuItem("search_settings", GetMessage("Menu.Search"), "/nordenex/admin/SearchSettingsIndex.aspx", "global_menu_settings", null, 70);
                search.Icon = "search_menu_icon";
                search.PageIcon = "search_page_icon";
                search.ModuleId = ModuleId;
                collection.Add(search);

                search = new BXAdminMenuItem("search_reindex", GetMessage("Menu.Search.Reindex"), "/nordenex/admin/SearchReindex.aspx", "search_settings", null, 40);
                search.ModuleId = ModuleId;
                collection.Add(search);

                search = new BXAdminMenuItem("search_tags", GetMessage("Menu.Search.Tags"), "/nordenex/admin/SearchContentTagList.aspx", "search_settings", new string[] { "/nordenex/admin/SearchContentTagEdit.aspx" }, 50);
                search.ModuleId = ModuleId;
                collection.Add(search);
            }

            return collection;
        }

        /// <summary>
        /// The group title is looked up from the module's messages on each call.
        /// </summary>
        public static BXComponentGroup GetComponentGroup()
        {
            return new BXComponentGroup("search", GetMessage("Module.Name"), 100, BXComponentGroup.Utility);
        }

        #endregion


        /// <summary>
        /// Every option lives in the "Search" section, and each getter calls GetOption with its
        /// default on every access.
        /// </summary>
        public static class Options
        {
            public class SiteTags
            {
                internal SiteTags() { }

                /// <summary>
                /// The key is "PageTagsKeyword" for a null or empty site and "PageTagsKeyword_"
                /// plus the site otherwise, so site "s1" uses "PageTagsKeyword_s1". The getter
                /// turns a null stored value into an empty string.
                /// </summary>
                public string this[string site]
                {
                    get
                    {
                        return BXOptionManager.GetOption<string>("Search", "PageTagsKeyword" + (string.IsNullOrEmpty(site) ? "" : "_" + site), "") ?? "";
                    }
                    set
                    {
                        BXOptionManager.SetOption<string>("Search", "PageTagsKeyword" + (string.IsNullOrEmpty(site) ? "" : "_" + site), value);
                    }
                }
            }

            #region Module options
            public static int MaxFileSizeKB
            {
                get
                {
					// Any exception raised while reading the option yields 500, the same value as
					// the default.
					try
					{ 
                    return BXOptionManager.GetOption<int>("Search", "MaxFileSizeKB", 500);
					}
					catch
					{ 
					return 500;
					}
                }
                set
                {
                    BXOptionManager.SetOption<int>("Search", "MaxFileSizeKB", value);
                }
            }

            /// <summary>
            /// The mask text is parsed by CreateMaskRegex: pieces are separated by semicolons or
            /// commas, and * and ? act as wildcards.
            /// </summary>
            public static string IncludeMask
            {
                get
                {
                    return BXOptionManager.GetOption<string>("Search", "IncludeMask", "*.aspx;*.html;*.htm");
                }
                set
                {
                    BXOptionManager.SetOption<string>("Search", "IncludeMask", value);
                }
            }

            public static string ExcludeMask
            {
                get
                {
                    return BXOptionManager.GetOption<string>("Search", "ExcludeMask", "~/nordenex/*;~/APP_Code/*;~/APP_Data/*;~/Bin/*;~/app_offline.htm");
                }
                set
                {
                    BXOptionManager.SetOption<string>("Search", "ExcludeMask", value);
                }
            }


            public static bool UseStemming
            {
                get
                {
                    return BXOptionManager.GetOption<bool>("Search", "UseStemming", true);
                }
                set
                {
                    BXOptionManager.SetOption<bool>("Search", "UseStemming", value);
                }
            }

            public static string StemmingWordChars
            {
                get
                {
                    return BXOptionManager.GetOption<string>("Search", "StemmingWordChars", "");
                }
                set
                {
                    BXOptionManager.SetOption<string>("Search", "StemmingWordChars", value);
                }
            }
            #endregion

            #region Included/Excluded Files
            /// <summary>
            /// These split a mask string into pieces.
            /// </summary>
            private static readonly char[] separators = new char[] { ';', ',' };
            /// <summary>
            /// Wildcards recognised inside one mask piece.
            /// </summary>
            private static readonly char[] chars = new char[] { '*', '?' };

            /// <summary>
            /// Last mask text with its built regex, shared by all callers. IncludeRegex rebuilds
            /// them only when the trimmed option text differs from the stored mask.
            /// </summary>
            private static string currentIncludeRegexMask = null;
            private static Regex currentIncludeRegex = null;

            private static string currentExcludeRegexMask = null;
            private static Regex currentExcludeRegex = null;

            /// <summary>
            /// Returns null for an empty or blank mask. A mask holding only separators also gives
            /// null from CreateMaskRegex, and that null is cached against the mask text.
            /// </summary>
            public static Regex IncludeRegex
            {
                get
                {
                    string mask = (IncludeMask ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(mask))
                        return null;

                    if (mask == currentIncludeRegexMask)
                        return currentIncludeRegex;

                    currentIncludeRegexMask = mask;
                    currentIncludeRegex = CreateMaskRegex(currentIncludeRegexMask);
                    return currentIncludeRegex;
                }
            }

            /// <summary>
            /// Uses the same caching as IncludeRegex, kept in its own pair of fields so the two
            /// masks never replace each other's cache.
            /// </summary>
            public static Regex ExcludeRegex
            {
                get
                {
                    string mask = (ExcludeMask ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(mask))
                        return null;

                    if (mask == currentExcludeRegexMask)
                        return currentExcludeRegex;

                    currentExcludeRegexMask = mask;
                    currentExcludeRegex = CreateMaskRegex(currentExcludeRegexMask);
                    return currentExcludeRegex;
                }
            }

            private static Regex CreateMaskRegex(string mask)
            {
                string[] masks = mask.Split(separators);

                StringBuilder sb = new StringBuilder();
                sb.Append("^(?:");
                bool anyWritten = false;
                foreach (string m in masks)
                {
                    string mm = m.Trim();
                    if (string.IsNullOrEmpty(mm))
                        continue;
                    if (anyWritten)
                        sb.Append("|");
                    anyWritten = true;
                    int i;
                    int pos = 0;
                    // Emits the literal text between pos and the next wildcard, then that
                    // wildcard's regex, and moves pos one past it, so "**" yields ".*.*" with
                    // nothing between.
                    while ((i = mm.IndexOfAny(chars, pos)) != -1)
                    {
                        if (pos < i)
                            sb.Append(BXStringUtility.RegexEncode(mm.Substring(pos, i - pos)));
                        switch (mm[i])
                        {
                            case '*':
                                sb.Append(".*");
                                break;
                            case '?':
                                sb.Append(".");
                                break;
                        }
                        pos = i + 1;
                    }
                    // Literal tail after the last wildcard, or the whole piece when it has no
                    // wildcard.
                    if (pos < mm.Length)
                        sb.Append(BXStringUtility.RegexEncode(mm.Substring(pos, mm.Length - pos)));
                }
                // Every piece was blank, as in ";;", so no regex is built.
                if (!anyWritten)
                {
                    sb.Length = 0;
                    return null;
                }
                sb.Append(")$");
                Regex re = new Regex(sb.ToString(), RegexOptions.IgnoreCase);
                sb.Length = 0;
                return re;
            }

            #endregion

            #region Tags keywords

            /// <summary>
            /// Created on first access and reused; SiteTags holds no state of its own, so each read
            /// or write goes straight to BXOptionManager.
            /// </summary>
            static SiteTags siteTags;
            public static SiteTags PageTagsKeyword
            {
                get
                {
                    if (siteTags == null)
                        siteTags = new SiteTags();
                    return siteTags;
                }
            }

            #endregion
        }

    }


    /// <summary>
    /// Both methods take a word already converted to upper case.
    /// </summary>
    public abstract class BXSearchLanguageProvider
    {
        public abstract string Language { get; }
        public abstract char[] UpperCaseAlphabet { get; }

        public abstract string StemWord(string upperCaseWord);
        public abstract bool IsStopWord(string upperCaseWord);

    }


    public class BXRussianLanguageProvider
        : BXSearchLanguageProvider
    {
        #region IBXSearchLanguage Members

        public override string Language
        {
            get { return "ru"; }
        }

        public override char[] UpperCaseAlphabet
        {
            // A new array is created on each call.
            get { return "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ".ToCharArray(); }
        }


        #region Stem word

        /// <summary>
        /// Stop words for this instance, loaded once by PrepareStopWords and kept sorted so
        /// IsStopWord can binary-search them.
        /// </summary>
        private bool stopWordsPrepared = false;
        List<string> stopWords;

        /// <summary>
        /// Shared, sorted list of words that StemWord returns unchanged once Ё is folded to Е.
        /// </summary>
        static List<string> stemExceptions;

        /// <summary>
        /// Each word is inserted at the complement of its BinarySearch result, which keeps the list
        /// sorted and skips duplicates; StemWord's lookup relies on that order.
        /// </summary>
        private static void LoadStemExceptions()
        {
            stemExceptions = new List<string>();
            string[] lst = new string[] { "БЕЗЕ", "БЫЛЬ", "МЕНЮ", "ГРАНАТ", "ГРАНИТ" };
            foreach (string word in lst)
            {
                int pos = stemExceptions.BinarySearch(word);
                if (pos < 0)
                    stemExceptions.Insert(~pos, word);
            }
        }

        /// <summary>
        /// Used to find the first vowel that starts the changeable part of a word, and in the
        /// ОСТ/ОСТЬ length check.
        /// </summary>
        string vowels;

        /// <summary>
        /// Suffix regexes are built from reversed alternatives anchored with ^, so they match at
        /// the start of the reversed ending, which is the end of the real word.
        /// </summary>
        Regex perfectiveGerund;
        List<string> reflexive;
        List<string> adjective;
        List<string> participleGr1;
        List<string> participleGr2;
        List<string> adjectivalGr1;
        List<string> adjectivalGr2;
        Regex adjectival1;
        Regex adjectival2;

        List<string> verbGr1a;
        List<string> verbGr1b;
        Regex verb1;
        List<string> verbGr2;
        Regex verb2;
        Regex noun;

        /// <summary>
        /// Folds Ё to Е and returns exceptions as they are. It then splits the word after its first
        /// vowel, leaves that prefix untouched and reverses the rest into rv. Only one ending class
        /// is cut from rv: a perfective gerund, or else, after a reflexive ending is dropped, the
        /// first match among adjectival, verb group 1, verb group 2 and noun. Finally a trailing И
        /// is removed, then ОСТЬ/ОСТ if long enough, then ЕЙШЕ/ЕЙШ, then either НН becomes Н or a
        /// final Ь goes.
        /// </summary>
        public override string StemWord(string upperCaseWord)
        {
            string worground = upperCaseWord;
            worground = worground.Replace('Ё', 'Е');

			if (stemExceptions.BinarySearch(worground) >= 0)
				return worground;

            // The lazy group stops at the first vowel and the second group needs at least one
            // character, so a word with no vowel, or with its only vowel last, comes back
            // unchanged.
            Match match = Regex.Match(worground, "^(.*?[" + vowels + "])(.+)$");
            string rv;
            if (match.Success)
            {
                rv = BXStringUtility.Reverse(match.Groups[2].Value);
                worground = match.Groups[1].Value;
            }
            else
                return worground;


            match = perfectiveGerund.Match(rv);
            if (match.Success)
            {
                // Alternatives that begin with А or Я end with that letter once reversed, and it
                // is kept by cutting one character less. Example: ЧИТАВ splits into ЧИ and ТАВ, rv
                // is ВАТ, the match ВА keeps А, rv becomes АТ and the result is ЧИТА.
                rv = rv.Substring(match.Value.EndsWith("А") || match.Value.EndsWith("Я") ? match.Length - 1 : match.Length);
            }
            else
            {
                // Reflexive СЯ and СЬ appear reversed as ЯС and ЬС; they are removed only on this
                // branch, never after a gerund.
                rv = Regex.Replace(rv, "^(ЯС|ЬС)", string.Empty);
                // In adjectival1 and verb1 the suffix is group 1, and the following [АЯ] is a
                // letter required before it in the real word, so only group 1 is cut and the
                // letter stays.
                if ((match = adjectival1.Match(rv)).Success)
                {
                    rv = rv.Substring(match.Groups[1].Length);
                }
                else if ((match = adjectival2.Match(rv)).Success)
                {
                    rv = rv.Substring(match.Length);
                }
                else if ((match = verb1.Match(rv)).Success)
                {
                    rv = rv.Substring(match.Groups[1].Length);
                }
                else if ((match = verb2.Match(rv)).Success)
                {
                    rv = rv.Substring(match.Length);
                }
                else
                {
                    rv = noun.Replace(rv, string.Empty);
                }
            }

            string word;
            // A final И of the real word is the first character of rv.
            if (rv.StartsWith("И"))
                word = BXStringUtility.Reverse(rv.Substring(1));
            else
                word = BXStringUtility.Reverse(rv);

            // (ОСТЬ|ОСТ)
            if ((match = Regex.Match(word, "(ОСТЬ|ОСТ)$")).Success)
            {
                // pos moves past any leading vowels and then one more character; pos2 then skips
                // consonants, then vowels, then one more character. The suffix is removed only
                // when it fits wholly after pos2. For РАДОСТЬ the noun step drops Ь and word is
                // ДОСТ, giving pos 1 and pos2 3, so ОСТ would need a length of 6; it stays and the
                // result is РАДОСТ.
                int pos = 0, len = word.Length;
                while (pos < len && vowels.IndexOf(word[pos]) != -1) pos++;
                if (pos < len) pos++;

                int pos2 = pos;
                while (pos2 < len && vowels.IndexOf(word[pos2]) == -1) pos2++;
                while (pos2 < len && vowels.IndexOf(word[pos2]) != -1) pos2++;
                if (pos2 < len) pos2++;

                if (word.EndsWith("ОСТЬ") && len >= pos2 + 4)
                    word = word.Substring(0, len - 4);
                else if (word.EndsWith("ОСТ") && len >= pos2 + 3)
                    word = word.Substring(0, len - 3);
            }

            // (ЕЙШЕ|ЕЙШ)
            word = Regex.Replace(word, "(ЕЙШЕ|ЕЙШ)$", string.Empty);


            // НН is reduced to Н, and only when that changed nothing is a trailing Ь dropped, so
            // the two never apply to the same word.
            string step2a = Regex.Replace(word, "НН$", "Н");
            if (step2a == word)
                word = Regex.Replace(word, "Ь$", string.Empty);
            else
                word = step2a;

            return worground + word;
        }

        /// <summary>
        /// The list loads on the first call for this instance. The argument is not upper-cased
        /// here, and the lookup uses the same default string comparison as the sorted inserts.
        /// </summary>
        public override bool IsStopWord(string upperCaseWord)
        {
            if (!stopWordsPrepared)
                PrepareStopWords();

            return stopWords.BinarySearch(upperCaseWord) >= 0;
        }

        private void PrepareStopWords()
        {
            stopWords = new List<string>();
            System.Reflection.Assembly assm = System.Reflection.Assembly.GetExecutingAssembly();
            // The embedded resource is read as UTF-16. Each line is trimmed and upper-cased with
            // the invariant culture, blank lines are skipped, and duplicates are dropped by the
            // sorted insert.
            using (System.IO.StreamReader sr = new System.IO.StreamReader(assm.GetManifestResourceStream("Nordenex.Search.ru_stopwords.txt"), Encoding.Unicode))
            {
                while (!sr.EndOfStream)
                {
                    string word = sr.ReadLine().Trim().ToUpperInvariant();
                    if (string.IsNullOrEmpty(word))
                        continue;
                    int pos = stopWords.BinarySearch(word);
                    if (pos < 0)
                        stopWords.Insert(~pos, word);
                }
            }
            // Set only after the whole resource has been read, so an exception while loading
            // leaves the flag false and the next call loads again.
            stopWordsPrepared = true;
        }

        #endregion

        #endregion

        public BXRussianLanguageProvider()
        {
            vowels = "АЕИОУЫЭЮЯ";
            // Reversing the whole alternation string reverses every alternative and also their
            // order, so the longer gerund forms listed last are tried first.
            perfectiveGerund = new Regex("^(" + BXStringUtility.Reverse("АВ|ЯВ|ИВ|ЫВ|АВШИ|ЯВШИ|ИВШИ|ЫВШИ|АВШИСЬ|ЯВШИСЬ|ИВШИСЬ|ЫВШИСЬ") + ")", RegexOptions.Compiled);
            reflexive = new List<string>(new string[] { "СЯ", "СЬ" });
            adjective = new List<string>(new string[] { "ЕЕ", "ИЕ", "ЫЕ", "ОЕ", "ИМИ", "ЫМИ", "ЕЙ", "ИЙ", "ЫЙ", "ОЙ", "ЕМ", "ИМ", "ЫМ", "ОМ", "ЕГО", "ОГО", "ЕМУ", "ОМУ", "ИХ", "ЫХ", "УЮ", "ЮЮ", "АЯ", "ЯЯ", "ОЮ", "ЕЮ" });
            participleGr1 = new List<string>(new string[] { "ЕМ", "НН", "ВШ", "ЮЩ", "Щ" });
            participleGr2 = new List<string>(new string[] { "ИВШ", "ЫВШ", "УЮЩ" });

            // Every group 1 participle is joined to every adjective for adjectivalGr1. Group 2
            // participles get the same joins, and the bare adjectives are added to that list
            // below.
            adjectivalGr1 = new List<string>();
            this.adjectivalGr2 = new List<string>();
            //Fill
            foreach (string a in this.adjective)
            {
                foreach (string pt in this.participleGr1)
                {
                    adjectivalGr1.Add(pt + a);
                }
                foreach (string pt in this.participleGr2)
                {
                    adjectivalGr2.Add(pt + a);
                }
            }
            // Ascending length order becomes longest-first once the joined string is reversed, so
            // a longer ending wins over a shorter one it ends with.
            adjectivalGr1.Sort(StrLenComparison);

            this.adjectival1 = new Regex("^(" + BXStringUtility.Reverse(string.Join("|", this.adjectivalGr1.ToArray()))
                + ")([АЯ])", RegexOptions.Compiled);

            this.adjectivalGr2.AddRange(this.adjective);
            this.adjectivalGr2.Sort(StrLenComparison);

            this.adjectival2 = new Regex("^(" + BXStringUtility.Reverse(string.Join("|", this.adjectivalGr2.ToArray()))
                + ")", RegexOptions.Compiled);

            this.verbGr1a = new List<string>(new string[] { "АЛА", "АНА", "АЕТЕ", "АЙТЕ", "АЛИ", "АЙ", "АЛ", "АЕМ", "АН", "АЛО", "АНО", "АЕТ", "АЮТ", "АНЫ", "АТЬ", "АЕШЬ", "АННО" });
            this.verbGr1b = new List<string>(new string[] { "ЯЛА", "ЯНА", "ЯЕТЕ", "ЯЙТЕ", "ЯЛИ", "ЯЙ", "ЯЛ", "ЯЕМ", "ЯН", "ЯЛО", "ЯНО", "ЯЕТ", "ЯЮТ", "ЯНЫ", "ЯТЬ", "ЯЕШЬ", "ЯННО" });
            this.verb1 = new Regex("^(" + BXStringUtility.Reverse("Н|Л|Й|ТЬ|НЫ|ЮТ|ЕТ|НО|ЛО|ЕМ|ЛИ|НА|ЛА|ЕШЬ|ЙТЕ|ЕТЕ|ННО") + ")([АЯ])", RegexOptions.Compiled);
            this.verbGr2 = new List<string>(new string[] { "ИЛА", "ЫЛА", "ЕНА", "ЕЙТЕ", "УЙТЕ", "ИТЕ", "ИЛИ", "ЫЛИ", "ЕЙ", "УЙ", "ИЛ", "ЫЛ", "ИМ", "ЫМ", "ЕН", "ИЛО", "ЫЛО", "ЕНО", "ЯТ", "УЕТ", "УЮТ", "ИТ", "ЫТ", "ЕНЫ", "ИТЬ", "ЫТЬ", "ИШЬ", "УЮ", "Ю" });
            verbGr2.Sort(StrLenComparison);
            this.verb2 = new Regex("^(" + BXStringUtility.Reverse(string.Join("|", verbGr2.ToArray()))
                + ")", RegexOptions.Compiled);

            noun = new Regex("^(" + BXStringUtility.Reverse("А|Я|Е|И|Й|О|У|Ы|Ь|Ю|ЕВ|ОВ|ИЕ|ЬЕ|ЕИ|ИИ|ИЕЙ|ЕЙ|ОЙ|ИЙ|ЯМ|ЕМ|АМ|ОМ|АХ|ЯХ|ИЮ|ЬЮ|ИЯ|ЬЯ|ЯМИ|АМИ|ИЯМ|ИЕМ|ИЯХ|ИЯМИ") + ")",
                RegexOptions.Compiled);

            // Rebuilds the shared exception list on each construction.
            LoadStemExceptions();
        }

		/// <summary>
		/// Orders by length, then by CompareTo; the constructor reverses this order into
		/// longest-first alternations.
		/// </summary>
		static int StrLenComparison(string a, string b)
		{
			int res = a.Length.CompareTo(b.Length);
			if (res != 0)
				return res;
			return a.CompareTo(b);
		}
	}
}
