/*
 * Maps language codes to search language providers and offers language-aware text helpers: word
 * scanning, stemming, stop-word checks and the word-character alphabet. The provider table is
 * built once through reflection. Each helper looks up the code in that table and falls back to
 * plain behavior when no provider exists. ScanWords and BXSearchExpression both tokenize with the
 * sorted alphabet from BuildAlphabet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Nordenex.DataTypes;
using Nordenex.Services.Text;
using Nordenex.Modules;

namespace Nordenex.Search
{
	public static class BXSearchLanguages
	{
		/// <summary>
		/// Creates each BXSearchLanguageProvider subclass found by reflection through its
		/// parameterless constructor; providers with a null Language are skipped, and the first
		/// provider found for a code wins.
		/// </summary>
		private static BXParamsBag<BXSearchLanguageProvider> InitLanguages()
		{
			BXParamsBag<BXSearchLanguageProvider> languages =
				new BXParamsBag<BXSearchLanguageProvider>();
			List<BXSearchLanguageProvider> providers =
				BXReflector.FindChildTypes(typeof(BXSearchLanguageProvider)).ConvertAll(
					delegate(Type type) { return (BXSearchLanguageProvider)Activator.CreateInstance(type); });
			foreach (BXSearchLanguageProvider provider in providers)
				if (provider.Language != null && !languages.ContainsKey(provider.Language))
					languages.Add(provider.Language, provider); return languages;
		}
		/// <summary>
		/// Разбивает контент на слова.
		/// </summary>
		/// <param name="lang">Код языка</param>
		/// <param name="upperCaseContent">Строка контента в верхнем регистре</param>
		/// <returns>Возвращает коллекцию, состоящую из пар слово-позиции.</returns>
		public static Dictionary<string, List<int>> ScanWords(string lang, string upperCaseContent)
		{
			Dictionary<string, List<int>> words = new Dictionary<string, List<int>>();
			if (string.IsNullOrEmpty(upperCaseContent)) return words;
			List<char> abet = BuildAlphabet(lang);
			char[] abet_array = abet.ToArray();
			StringBuilder wordbuf = new StringBuilder();
			int p;
			char c;
			string w;
			List<int> pairs;
			for (p = 0; p < upperCaseContent.Length; )
			{
				c = upperCaseContent[p];
				if (abet.BinarySearch(c) >= 0) { wordbuf.Append(c); p++; }
				else
				{ // конец слова
					if (wordbuf.Length > 0)
					{ // есть что обработать
						w = wordbuf.ToString();
						if (!words.ContainsKey(w)) words.Add(w, new List<int>());
						pairs = words[w];
						// это индекс начала слова
						pairs.Add(p - wordbuf.Length);
						wordbuf.Length = 0;
					}
					// After a word ends, the scan jumps straight to the next alphabet character;
					// -1 means none remain, and the buffer has already been flushed.
					p = upperCaseContent.IndexOfAny(abet_array, p);
					if (p == -1) break;
				}
			}
			if (wordbuf.Length > 0)
			{
				w = wordbuf.ToString();
				if (!words.ContainsKey(w)) words.Add(w, new List<int>());
				pairs = words[w];
				// это индекс начала слова
				pairs.Add(p - wordbuf.Length);
				wordbuf.Length = 0;
			}
			return words;
		}

		/// <summary>
		/// Запускает заданное слово через стеминг и отдаёт результат.
		/// </summary>
		/// <param name="lang">Код языка</param>
		/// <param name="upperCaseWord">Слово для стеминга</param>
		/// <returns>Возвращает строку с результатом стеммирования.</returns>
		public static string StemWord(string lang, string upperCaseWord)
		{
			// Returns the word unchanged when stemming is turned off in the module options or when
			// no provider serves the language.
			if (!BXSearchModule.Options.UseStemming) return upperCaseWord;
			if (languages.ContainsKey(lang)) return languages[lang].StemWord(upperCaseWord);
			return upperCaseWord;
		}

		public static bool IsStopWord(string lang, string upperCaseWord)
		{
			if (languages.ContainsKey(lang)) return languages[lang].IsStopWord(upperCaseWord);
			return false;
		}

		/// <summary>
		/// Возвращает алфавит используемый для парсинга строки
		/// </summary>
		/// <param name="lang">Код языка</param>
		/// <returns>Список из букв верхнего регистра алфавита</returns>
		public static List<char> BuildAlphabet(string lang)
		{
			List<char> alphabet = new List<char>();
			for (char k = 'A'; k <= 'Z'; k++)
			{
				int p = alphabet.BinarySearch(k);
				if (p < 0) alphabet.Insert(~p, k);
			}
			for (char k = '0'; k <= '9'; k++)
			{
				int p = alphabet.BinarySearch(k);
				if (p < 0) alphabet.Insert(~p, k);
			}
			char ch;
			int n;
			foreach (char c in (languages.ContainsKey(lang) ? languages[lang].UpperCaseAlphabet : new char[0]))
			{
				ch = c;
				n = alphabet.BinarySearch(ch);
				if (n < 0) alphabet.Insert(~n, ch);
			}
			string ws = BXSearchModule.Options.StemmingWordChars;
			if (!string.IsNullOrEmpty(ws))
				for (int i = 0; i < ws.Length; i++)
				{
					if (char.IsWhiteSpace(ws[i])) continue;
					n = alphabet.BinarySearch(ws[i]);
					if (n < 0) alphabet.Insert(~n, ws[i]);
				}
			return alphabet;
		}

		/// <summary>
		/// Filled once by the static initializer; a language code that is not in it makes StemWord,
		/// IsStopWord and BuildAlphabet fall back to their plain behavior.
		/// </summary>
		static BXParamsBag<BXSearchLanguageProvider> languages = InitLanguages();
	}
}
