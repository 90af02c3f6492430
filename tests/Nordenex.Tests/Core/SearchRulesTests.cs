/*
 * Checks, with no running site, how the English provider turns words into stems and spots stop
 * words, and what SQL condition a search expression becomes. The expression type is reached
 * through reflection. Where builds it for "en" and calls its BuildWhere. The result is compared
 * with the Stem and Phrase templates, filled in with the parameter names BuildWhere created. The
 * params overload also checks that the parameters come out named @w0, @w1, … in term order and
 * hold the expected upper-case stems or LIKE patterns.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using Nordenex.DataTypes;
using Nordenex.Search;
using Xunit;

namespace Nordenex.Tests.Core
{
	/// <summary>
	/// Rules of the search module that need no site: English stems, the stop-word lists the module
	/// embeds, and the WHERE condition a query expression turns into.
	/// </summary>
	public class SearchRulesTests
	{
		// A property, not a field: the hosted site loads this assembly without the search module,
		// and a field of a module type would fail the loading of this class there.
		private static BXEnglishLanguageProvider English
		{
			get { return new BXEnglishLanguageProvider(); }
		}

		[Fact]
		public void EnglishStemsDropPluralsAndVerbEndingsAndRestoreAnEOrUndoubleAConsonant()
		{
			// The words go in upper case, and the expected stems show each rule. CONNECTIONS loses
			// -IONS, RUNNING loses -ING and one of its doubled Ns, and HOPING gets back its E.
			Assert.Equal("CONNECT", English.StemWord("CONNECTIONS"));
			Assert.Equal("CONNECT", English.StemWord("CONNECTED"));
			Assert.Equal("RUN", English.StemWord("RUNNING"));
			Assert.Equal("HOPE", English.StemWord("HOPING"));
			Assert.Equal("CRI", English.StemWord("CRIES"));
			Assert.Equal("TIE", English.StemWord("TIES"));
			Assert.Equal("GAP", English.StemWord("GAPS"));
			Assert.Equal("GAS", English.StemWord("GAS"));
			Assert.Equal("SING", English.StemWord("SING"));
		}

		[Fact]
		public void EnglishStemsStripDerivationalSuffixesInsideTheirRegionAndKeepTheExceptions()
		{
			// GENERALIZATIONS loses several suffixes in turn but stops at GENERAL. RELATIONAL,
			// BEAUTIFUL and ADOPTION lose only what lies inside the region the suffix rules may
			// touch.
			Assert.Equal("GENERAL", English.StemWord("GENERALIZATIONS"));
			Assert.Equal("RELAT", English.StemWord("RELATIONAL"));
			Assert.Equal("BEAUTI", English.StemWord("BEAUTIFUL"));
			Assert.Equal("ADOPT", English.StemWord("ADOPTION"));
			Assert.Equal("HAPPILI", English.StemWord("HAPPILY"));
			Assert.Equal("ORANG", English.StemWord("ORANGE"));
			// SKIES, NEWS, ONLY and INNINGS each give the fixed form expected here. HAPPILY
			// reaches HAPPILI by turning its last Y into I.
			Assert.Equal("SKY", English.StemWord("SKIES"));
			Assert.Equal("NEWS", English.StemWord("NEWS"));
			Assert.Equal("ONLI", English.StemWord("ONLY"));
			Assert.Equal("INNING", English.StemWord("INNINGS"));
		}

		[Fact]
		public void StopWordsComeFromTheEmbeddedListsAndAreMatchedInUpperCase()
		{
			// The lookup is case-sensitive: "THE" is found and "the" is not, so callers must
			// upper-case words before asking.
			Assert.True(English.IsStopWord("THE"));
			Assert.True(English.IsStopWord("ABOUT"));
			Assert.False(English.IsStopWord("the"));
			Assert.False(English.IsStopWord("CAT"));

			// The Russian provider reads its own embedded list and is checked with one listed word
			// and one unlisted word.
			BXRussianLanguageProvider russian = new BXRussianLanguageProvider();
			Assert.True(russian.IsStopWord("ЭТО"));
			Assert.False(russian.IsStopWord("КНИГА"));
		}

		/// <summary>
		/// SQL for one stemmed word: {0} takes the parameter name, and a row matches when the stem
		/// index holds that stem for the language and the content id.
		/// </summary>
		private const string Stem = "EXISTS (SELECT * FROM b_Search_ContentStemIndex WHERE languageId = @languageId AND stem = {0} AND contentId = content.id)";
		/// <summary>
		/// SQL for a quoted phrase: LIKE against the searchable text, with backslash as the escape
		/// character so that an escaped % or _ inside the phrase matches literally.
		/// </summary>
		private const string Phrase = "(content.searchableContent LIKE {0} ESCAPE '\\')";

		private static string Where(string expression, SqlParameterCollection parameters, Dictionary<string, BXPair<string, bool>> words)
		{
			// Passing true makes GetType throw if the type is missing from the search assembly,
			// instead of returning null and failing later on a null reference.
			Type type = typeof(BXSearchLanguages).Assembly.GetType("Nordenex.Search.BXSearchExpression", true);
			object parsed = Activator.CreateInstance(type, "en", expression);
			// The arguments are the text column, the id column, 0, the collection BuildWhere fills
			// with parameters, and the optional map of words for highlighting.
			object[] args = { "content.searchableContent", "content.id", 0, parameters, words };
			return (string)type.GetMethod("BuildWhere", BindingFlags.Instance | BindingFlags.Public).Invoke(parsed, args);
		}

		private static string Where(string expression, params string[] values)
		{
			// A new SqlCommand supplies an empty collection for BuildWhere to fill. Passing null
			// for words asks for no highlighting map.
			SqlParameterCollection parameters = new SqlCommand().Parameters;
			string where = Where(expression, parameters, null);
			// The counts must match exactly, so a stop word dropped from the query shows up as a
			// missing parameter.
			Assert.Equal(values.Length, parameters.Count);
			for (int i = 0; i < values.Length; i++)
			{
				Assert.Equal("@w" + i, parameters[i].ParameterName);
				Assert.Equal(values[i], parameters[i].Value);
			}
			return where;
		}

		private static string S(int i)
		{
			// For example, S(1) is the Stem template with "@w1" in place of {0}.
			return string.Format(Stem, "@w" + i);
		}

		[Fact]
		public void QueryWordsAreJoinedWithAndUnlessOrSplitsThemAndNotNegatesTheNextTerm()
		{
			// Two bare words are joined with AND inside parentheses; CATS gives CAT and DOGS gives
			// DOG.
			Assert.Equal("(" + S(0) + " AND " + S(1) + ")", Where("cats dogs", "CAT", "DOG"));
			// The phrase's double space shrinks to one and the phrase is wrapped in % for LIKE.
			// The OR group keeps its own parentheses, NOT covers only the term after it, and the
			// parameters run from @w0 to @w3 in the order the terms appear.
			Assert.Equal(
				"(" + S(0) + " AND (" + S(1) + " OR " + string.Format(Phrase, "@w2") + ") AND NOT " + S(3) + ")",
				Where("cats AND (dogs OR \"big  bird\") NOT fish", "CAT", "DOG", "%BIG BIRD%", "FISH"));
			// "!" and "|" act as NOT and OR. Inside the phrase, % and _ get a backslash so LIKE
			// takes them literally.
			Assert.Equal(
				"(NOT " + S(0) + " OR " + string.Format(Phrase, "@w1") + ")",
				Where("!running | \"50%_off\"", "RUN", "%50\\%\\_OFF%"));
		}

		[Fact]
		public void StopWordsAreDroppedFromQueriesAndAnOperatorIsNotReadInsideAWord()
		{
			// "the" yields no parameter at all, and a single remaining term gets no parentheses.
			Assert.Equal(S(0), Where("the cats", "CAT"));
			Assert.Equal("NOT " + S(0), Where("not the fish", "FISH"));
			// "orange" begins with OR but is read as one word and stemmed to ORANG.
			Assert.Equal(S(0), Where("orange", "ORANG"));
			// A negated group of stop words only is dropped with its NOT.
			Assert.Equal("(" + S(0) + ")", Where("cats NOT (the)", "CAT"));
			// An empty expression gives an empty condition and adds no parameters.
			Assert.Equal("", Where(""));
		}

		[Fact]
		public void QueryWordsAreReportedByParameterAsStemOrPhraseForHighlighting()
		{
			Dictionary<string, BXPair<string, bool>> words = new Dictionary<string, BXPair<string, bool>>();
			// words maps each parameter name to a pair. A holds the upper-case stem, or the phrase
			// without its % wrapping and with single spaces. B is true only for a phrase.
			Where("running \"Big   Bird\"", new SqlCommand().Parameters, words);
			Assert.Equal(2, words.Count);
			Assert.Equal("RUN", words["@w0"].A);
			Assert.False(words["@w0"].B);
			Assert.Equal("BIG BIRD", words["@w1"].A);
			Assert.True(words["@w1"].B);
		}
	}
}
