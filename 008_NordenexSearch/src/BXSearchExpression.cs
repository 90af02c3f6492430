/*
 * Turns a user search string into a tree of OR and AND nodes over words and quoted phrases, then
 * renders the tree as a parameterized SQL WHERE fragment. The constructor builds the alphabet and
 * operator table, uppercases the expression, and has Parse pull tokens from GetToken one at a
 * time. Parse groups adjacent terms under AND and splits these groups at OR into children of the
 * root. BuildWhere later walks the tree and adds one SQL parameter per word or phrase, advancing
 * the caller's counter so parameter names stay unique across expressions.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Nordenex.DataTypes;

namespace Nordenex.Search
{
	internal class BXSearchExpression
	{
		private class Token
		{
			public TokenType Type;
			public string Value;
		}

		private class Operation
		{
			public string Token;
			public TokenType TokenType;
			/// <summary>
			/// When true, the operator matches only if the next character is outside the alphabet
			/// or the string ends, so ORANGE stays one word rather than OR followed by ANGE.
			/// </summary>
			public bool EndsWithAlpha;

			public Operation(string token, TokenType tokenType, bool endsWithAlpha)
			{
				this.Token = token; this.TokenType = tokenType; EndsWithAlpha = endsWithAlpha;
			}
		}

		/// <summary>
		/// Operator table, sorted longest token first so that ИЛИ is tried before И.
		/// </summary>
		private List<Operation> ops;
		private List<char> abet;
		/// <summary>
		/// Sorted first characters of every operator plus both parentheses and the quote; GetToken
		/// looks characters up here with BinarySearch, so the list must stay ascending.
		/// </summary>
		private List<char> tokenstart;

		private Node root;
		private string lang;

		private enum TokenType
		{
			End,
			Word,
			Phrase,
			And,
			Or,
			Not,
			LeftParenthesis,
			RightParenthesis
		}

		private class Node
		{
			public enum Type
			{
				Or, And, Line
			}

			public class Value
			{
				public string Data;
				public bool IsPhrase;
			}

			public Type NodeType;
			public List<Node> Nodes;
			public Value Line;
			public bool IsNot;

			public Node(Type type) : this(type, true)
			{
			}

			public Node(Type type, bool init)
			{
				NodeType = type;
				if (init)
					if (type == Type.Line)
						Line = new Value();
					else
						Nodes = new List<Node>();
			}

			public string ToSqlWhereString(string lang, string contentParam, string contentIdParam,
				ref int wordParamCounter, SqlParameterCollection paramCollection, Dictionary<string, BXPair<string, bool>> words)
			{
				string o;
				if (NodeType == Type.Line)
				{
					string w;
					w = "@w" + wordParamCounter++;
					if (Line.IsPhrase) // для точной фразы используем LIKE
					{
						o = string.Format("({0} LIKE {1} ESCAPE '\\')", contentParam, w);
						string p = Nordenex.Services.Text.BXStringUtility.CompactWhitespace(Line.Data);
						p = p.Trim();
						// Whitespace runs are compacted and the text is trimmed before it is
						// wrapped in % so that it can match at any position.
						paramCollection.Add(w, SqlDbType.NVarChar).Value = '%' + Services.Text.BXStringUtility.WildcardEncode(p) + '%';
						if (words != null) words[w] = new BXPair<string, bool>(p, true);
					}
					else
					{
						o = string.Format("EXISTS (SELECT * FROM b_Search_ContentStemIndex WHERE languageId = @languageId AND stem = {0} AND contentId = {1})", w, contentIdParam);
						string p = BXSearchLanguages.StemWord(lang, Line.Data);
						paramCollection.Add(w, SqlDbType.NVarChar).Value = p;
						if (words != null) words[w] = new BXPair<string, bool>(p, false);
					}
				}
				else
				{
					List<string> pp = new List<string>();
					string l;
					foreach (Node n in Nodes)
					{
						l = n.ToSqlWhereString(lang, contentParam, contentIdParam, ref wordParamCounter, paramCollection, words);
						if (!string.IsNullOrEmpty(l)) pp.Add(l);
					}
					o = string.Join(NodeType == Type.And ? " AND " : " OR ", pp.ToArray());
					if (Nodes.Count > 1) o = '(' + o + ')';
				}
				// NOT is never put before an empty string, so an empty group vanishes instead of
				// leaving a bare NOT.
				return (IsNot && o.Length > 0 ? "NOT " : string.Empty) + o;
			}
		}

		private class SqlParamNameGenerator
		{
			public string Next()
			{
				return "";
			}
		}

		/// <summary>
		/// abet must exist before BuildOps runs, because BuildOps reads it to set EndsWithAlpha;
		/// the expression is uppercased because the alphabet and the operator tokens are uppercase.
		/// </summary>
		public BXSearchExpression(string lang, string expression)
		{
			this.lang = lang;
			abet = BXSearchLanguages.BuildAlphabet(lang);
			BuildOps();
			tokenstart = new List<char>();
			int p;
			foreach (Operation op in ops)
				if (!string.IsNullOrEmpty(op.Token) && (p = tokenstart.BinarySearch(op.Token[0])) < 0)
					tokenstart.Insert(~p, op.Token[0]);

			foreach (char c in "()\"".ToCharArray())
				if ((p = tokenstart.BinarySearch(c)) < 0)
					tokenstart.Insert(~p, c);

			root = new Node(Node.Type.Or);
			int pos = 0;
			Parse(root, expression.ToUpperInvariant(), ref pos, new StringBuilder(), true);
		}

		/// <summary>
		/// Skips characters that start nothing, then returns one token. A word continues while
		/// characters are in the alphabet and stops before the first character that is not, pushing
		/// that character back. A phrase runs to the next quote, which is consumed, or to the end
		/// of the line. When no operator matches at a token-start character, that character can
		/// still begin a word.
		/// </summary>
		private Token GetToken(string line, ref int pos, StringBuilder collector)
		{
			TokenType token = TokenType.End;
			collector.Length = 0;
			char c;
			while (pos < line.Length)
			{
				c = line[pos];
				pos++;
				if (token == TokenType.Word)
				{
					if (abet.BinarySearch(c) >= 0) collector.Append(c);
					else { pos--; break; };
					continue;
				}
				if (token == TokenType.Phrase)
				{
					if (c == '\"') break;
					collector.Append(c);
					continue;
				}
				if (token == TokenType.End && tokenstart.BinarySearch(c) >= 0)
				{
					if (c == '(')
					{
						token = TokenType.LeftParenthesis;
						break;
					}
					if (c == ')')
					{
						token = TokenType.RightParenthesis;
						break;
					}
					if (c == '\"')
					{
						token = TokenType.Phrase;
						continue;
					}
					int p = pos - 1;
					bool found = false;
					int n;
					foreach (Operation o in ops)
					{
						n = p + o.Token.Length;
						// Only the first match counts, which is why ops is sorted longest first.
						if (line.Substring(p).StartsWith(o.Token) && (!o.EndsWithAlpha || n >= line.Length || abet.BinarySearch(line[n]) < 0))
						{
							token = o.TokenType; pos = n;
							found = true; break;
						}
					}
					if (found) break;
				}
				if (token == TokenType.End && abet.BinarySearch(c) >= 0)
				{
					token = TokenType.Word;
					collector.Append(c);
				}
			}
			Token res = new Token();
			res.Type = token;
			if (token == TokenType.Phrase || token == TokenType.Word) res.Value = collector.ToString();
			return res;
		}

		/// <summary>
		/// With one node, the node itself joins the OR and the list is cleared for reuse. With
		/// several, the list itself becomes the new AND node's children, so nothing more may be
		/// added to it: renew replaces the list, and callers that pass false return right away.
		/// </summary>
		private void AppendAndToOr(Node or, ref List<Node> and, bool renew)
		{
			if (and.Count == 0) return;
			if (and.Count == 1) { or.Nodes.Add(and[0]); and.Clear(); return; }
			Node node = new Node(Node.Type.And, false);
			node.Nodes = and;
			or.Nodes.Add(node);
			if (renew) and = new List<Node>();
		}

		/// <summary>
		/// Returns false when a closing parenthesis ended this level and true when the input ran
		/// out, so an unclosed group makes every enclosing call flush and return. For A B | C the
		/// root gets two children, AND(A, B) and C, because the OR flag set by | makes C flush A
		/// and B first.
		/// </summary>
		private bool Parse(Node root, string s, ref int pos, StringBuilder collector, bool zeroLevel)
		{
			List<Node> and = new List<Node>();
			Token token;
			bool fnot = false, for_ = false;
			while ((token = GetToken(s, ref pos, collector)).Type != TokenType.End)
			{
				switch (token.Type)
				{
					case TokenType.RightParenthesis:
						if (zeroLevel) continue;
						AppendAndToOr(root, ref and, false);
						return false;
					case TokenType.LeftParenthesis:
						if (for_) AppendAndToOr(root, ref and, true);
						Node nor = new Node(Node.Type.Or);
						nor.IsNot = fnot;
						and.Add(nor);
						for_ = false;
						fnot = false;
						if (Parse(nor, s, ref pos, collector, false))
						{ // если уровень 0
							AppendAndToOr(root, ref and, false);
							return true;
						}
						break;
					case TokenType.Word:
					case TokenType.Phrase:
						if (token.Type == TokenType.Word)
						{
							// Stop words add no node, and any pending NOT or OR carries over to
							// the next term.
							if (BXSearchLanguages.IsStopWord(lang, token.Value)) { break; }
						}
						if (for_) AppendAndToOr(root, ref and, true);
						Node nline = new Node(Node.Type.Line);
						nline.IsNot = fnot;
						nline.Line.Data = token.Value;
						nline.Line.IsPhrase = token.Type == TokenType.Phrase;
						and.Add(nline);
						for_ = false;
						fnot = false;
						break;
					case TokenType.Not:
						fnot = true;
						break;
					case TokenType.And:
						// AND adds nothing because adjacent terms already join by AND; it only
						// clears a pending NOT.
						fnot = false;
						break;
					case TokenType.Or:
						for_ = true;
						fnot = false;
						break;
				}
			}
			AppendAndToOr(root, ref and, false);
			return true;
		}

		private void BuildOps()
		{
			ops = new List<Operation>(new Operation[]{
				new Operation("~", TokenType.Not, false),
				new Operation("!", TokenType.Not, false),
				new Operation("NOT", TokenType.Not, false),
				new Operation("НЕ", TokenType.Not, false),
				new Operation("|", TokenType.Or, false),
				new Operation("OR", TokenType.Or, false),
				new Operation("ИЛИ", TokenType.Or, false),
				new Operation("&", TokenType.And, false),
				new Operation("+", TokenType.And, false),
				new Operation("AND", TokenType.And, false),
				new Operation("И", TokenType.And, false)
			});
			ops.Sort(delegate(Operation a, Operation b) { return b.Token.Length.CompareTo(a.Token.Length); });
			foreach (Operation op in ops)
				if (!string.IsNullOrEmpty(op.Token) && abet.BinarySearch(op.Token[op.Token.Length - 1]) >= 0)
					op.EndsWithAlpha = true;
		}

		/// <summary>
		/// Parameters are added to paramCollection, and words, when not null, maps each parameter
		/// name to its text and whether it is a phrase.
		/// </summary>
		public string BuildWhere(string contentParam, string contentIdParam, ref int wordParamCounter,
			SqlParameterCollection paramCollection, Dictionary<string, BXPair<string, bool>> words)
		{
			return root.ToSqlWhereString(lang, contentParam, contentIdParam, ref wordParamCounter, paramCollection, words);
		}
	}
}
