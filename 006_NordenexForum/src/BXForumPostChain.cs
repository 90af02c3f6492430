/*
 * Builds and drives a text pipeline for forum messages. A BB-code processor is linked through Next
 * references to URL, word-breaking, HTML-encoding and line-breaking processors, so text handed to
 * the first stage passes through all five in that order. The constructor registers custom quote
 * and code tag handlers on a standard BB-code set before wiring the chain. Settings such as
 * BB-code on/off, image denial and maximum word length are forwarded to the underlying stages and
 * affect later Process calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

using Nordenex.CommunicationUtility;

namespace Nordenex.Forum
{
    /// <summary>
    /// Представляет цепь обработки сообщений форуму.
    /// Производит преобразование текста по ВВ кодам, расставляет переносы, заменяет длинные слова,
    /// экранирует опасные HTML-теги и т.д.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class BXForumPostChain
    {
        BXStandardBBCodeSet bbCodeSet;

        BXBBCodeProcessor bbCode;
        BXTextUrlProcessor textUrl;
        BXWordBreakingProcessor wordBreaking;
        BXHtmlEncodingProcessor htmlEncoding;
        BXLineBreakingProcessor lineBreaking;
        Regex codeStripper;

        IBXBBCodeTagFilter imgFilter;
        bool enableImages = true;

        [SuppressMessage("Microsoft.Performance", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public BXForumPostChain()
        {
            bbCodeSet = new BXStandardBBCodeSet();
            // The quote header text is fetched from module resources once, at construction, and
            // built into the opening markup.
            bbCodeSet.AddProcessor("quote", new BXBBCodeSimpleTagProcessor("quote", true, "<table class=\"forum-quote\"><tr><th>" + BXForumModule.GetMessage("BBCode", "Header.Quote", true) + "</th></tr><tr><td>", "</td></tr></table>", false, false));
            BXBBCodeSimpleTagProcessor codeProcessor = new BXBBCodeSimpleTagProcessor("code", true, "<div class=\"forum-code-box\"><pre{0}>", "</pre></div>", true, true);
            // The handler supplies the value for the {0} slot in the opening <pre{0}> markup,
            // taken from the tag's option.
            codeProcessor.ProcessOption += codeProcessor_ProcessOption;
            bbCodeSet.AddProcessor("code", codeProcessor);
            bbCode = new BXBBCodeProcessor(bbCodeSet);
            textUrl = new BXTextUrlProcessor();
            wordBreaking = new BXWordBreakingProcessor(20);
            htmlEncoding = new BXHtmlEncodingProcessor();
            lineBreaking = new BXLineBreakingProcessor();

            // Each stage hands its output to Next, so reordering these assignments changes which
            // transformations see which form of the text.
            bbCode.Next = textUrl;
            textUrl.Next = wordBreaking;
            wordBreaking.Next = htmlEncoding;
            htmlEncoding.Next = lineBreaking;
        }

        private void codeProcessor_ProcessOption(object sender, BXBBCodeTagProcessOptionEventArgs e)
        {
            // When the option resolves as a language alias, the slot becomes a class attribute
            // with the resolved name HTML-encoded. An unresolved option yields a single null
            // parameter in place of that attribute.
            string syntax = BXBBCodeCodeBlockTagProcessor.ResolveLanguageAlias(e.Option);
            if (syntax != null)
                e.FormatParameters = new[] { " class=\"" + HttpUtility.HtmlEncode(syntax) + "\"" };
            else
                e.FormatParameters = new[] { (string)null };
        }

        public BXForumPostChain(BXForum settings)
            : this()
        {
            EnableBBCode = settings.AllowBBCode;
            EnableEmoticons = settings.AllowSmiles;
        }

        public void Process(string input, TextWriter writer)
        {
            bbCode.Process(input, writer);
        }

        public string Process(string input)
        {
            using (StringWriter writer = new StringWriter())
            {
                bbCode.Process(input, writer);
                return writer.ToString();
            }
        }

        public string CorrectBBCode(string input)
        {
            // With BB-code disabled, the text is returned untouched rather than corrected.
            if (!EnableBBCode)
                return input;

            return bbCode.Correct(input);
        }

        public string StripBBCode(string input)
        {
            if (String.IsNullOrEmpty(input))
                return input;

            // The pattern is built on the first non-empty call and then cached, so it reflects the
            // tag names registered at that moment.
            if (codeStripper == null)
            {
                StringBuilder regexSource = new StringBuilder();
                regexSource.Append(@"\[(/)?(?:");
                bool anyWritten = false;

                foreach (string tagName in bbCode.BBCodeSet.GetTagNames())
                {
                    if (anyWritten)
                        regexSource.Append('|');
                    else anyWritten = true;

                    regexSource.Append(Regex.Escape(tagName));
                }

                // The conditional (?(1)|...) allows an =value only on opening tags, so
                // [url=x]link[/url] strips to link, while a closing tag must end right after its
                // name. Matching ignores case.
                regexSource.Append(@")(?(1)|(?:=[^\]]+)?)\]");
                codeStripper = new Regex(regexSource.ToString(), RegexOptions.IgnoreCase);
            }

            return codeStripper.Replace(input, String.Empty);
        }

        public bool EnableBBCode
        {
            get { return bbCode.Enabled; }
            set { bbCode.Enabled = value; }
        }

        public bool EnableImages
        {
            get { return enableImages; }
            set
            {
                // Returning early on an unchanged value avoids adding the deny filter twice or
                // removing one that was never added.
                if (enableImages == value)
                    return;

                if (value)
                    bbCodeSet.Filters.Remove(imgFilter);
                else bbCodeSet.Filters.Add(imgFilter ?? (imgFilter = new BXBBCodeTagDenyFilter(new string[] { "img" })));

                enableImages = value;
            }
        }

        public bool EnableEmoticons
        {
            get { return false; }
            set { }
        }

        public int MaxWordLength
        {
            get { return wordBreaking.MaxLength; }
            set { wordBreaking.MaxLength = value; }
        }
    }
}
