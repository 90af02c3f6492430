/*
 * BBCode tag set backed by two maps from lowercase tag name to processor factory: built-in entries
 * filled by the constructor and custom ones added later. GetProcessor prefers a custom entry, so
 * registering a built-in name replaces it; CheckTag accepts a name in either map, and GetTagNames
 * lists both without repeats.
 */
using System;
using Nordenex.CommunicationUtility;
using Nordenex.Components;
using System.Collections.Generic;

namespace Nordenex.CommunicationUtility
{
	public class BXStandardBBCodeSet : BXBBCodeSet
	{
		private Dictionary<string, IBXBBCodeTagProcessorFactory> standardFactory = new Dictionary<string, IBXBBCodeTagProcessorFactory>();
		/// <summary>
		/// Created on the first custom registration; null means only built-in tags exist.
		/// </summary>
		private Dictionary<string, IBXBBCodeTagProcessorFactory> customFactory;

		public BXStandardBBCodeSet()
		{
			// One text-attribute processor instance is registered under every name in its
			// AllowedTags, so those keys share it.
			BXBBCodeTextAttributeTagsProcessor att = new BXBBCodeTextAttributeTagsProcessor();
			foreach (string tag in BXBBCodeTextAttributeTagsProcessor.AllowedTags)
				this.standardFactory.Add(tag, att);
			// The header text comes from BXCommunicationUtilityModule.GetMessage and is read once,
			// when the set is constructed.
			this.standardFactory.Add
			(
				"quote",
				new BXBBCodeSimpleTagProcessor
				(
					"quote",
					true,
					"<table class=\"message-quote\"><tr><th>" +
					BXCommunicationUtilityModule.GetMessage
					(
						"BBCode",
						"Header.Quote",
						true
					) +
					"</th></tr><tr><td>",
					"</td></tr></table>",
					false,
					false
				)
			);
			this.standardFactory.Add
			(
				"code",
				new BXBBCodeCodeBlockTagProcessor
				(
					"code",
					"<table class=\"message-code\"><tr><th>" +
					BXCommunicationUtilityModule.GetMessage
					(
						"BBCode",
						"Header.Code",
						true
					) +
					"</th></tr><tr><td>",
					"</td></tr></table>"
				)
			);
			this.standardFactory.Add
			(
				"list",
				new BXBBCodeListTagProcessor
				(
					"list"
				)
			);
			this.standardFactory.Add
			(
				"img",
				new BXBBCodeImageTagProcessor
				(
					"img"
				)
			);
			// The url processor receives an allow filter naming b, i, u, s, color, size and img.
			this.standardFactory.Add
			(
				"url",
				new BXBBCodeUrlTagProcessor
				(
					"url",
					new BXBBCodeTagAllowFilter
					(
						"b", "i", "u", "s", "color", "size", "img"
					)
				)
			);
			this.standardFactory.Add
			(
				"left",
				new BXBBCodeSimpleTagProcessor
				(
					"left",
					true,
					"<div align=\"left\">",
					"</div>",
					false,
					false
				)
			);
			this.standardFactory.Add
			(
				"right",
				new BXBBCodeSimpleTagProcessor
				(
					"right",
					true,
					"<div align=\"right\">",
					"</div>",
					false,
					false
				)
			);
			this.standardFactory.Add
			(
				"center",
				new BXBBCodeSimpleTagProcessor
				(
					"center",
					true,
					"<div align=\"center\">",
					"</div>",
					false,
					false
				)
			);
		}

		/// <summary>
		/// A name found in neither map makes the built-in dictionary's indexer throw
		/// KeyNotFoundException.
		/// </summary>
		public override BXBBCodeTagProcessor GetProcessor(string tagNameLowerCase)
		{
			IBXBBCodeTagProcessorFactory customTagProcessor;
			if (this.customFactory != null && this.customFactory.TryGetValue(tagNameLowerCase, out customTagProcessor))
				return customTagProcessor.Produce();
			return this.standardFactory[tagNameLowerCase].Produce();
		}

		protected override bool CheckTag(string tagNameLowerCase)
		{
			return
				this.standardFactory.ContainsKey(tagNameLowerCase) ||
				(this.customFactory != null && this.customFactory.ContainsKey(tagNameLowerCase));
		}

		/// <summary>
		/// Built-in names come first, then any custom names not already listed.
		/// </summary>
		public override string[] GetTagNames()
		{
			List<string> tagNames = new List<string>(this.standardFactory.Keys);
			if (this.customFactory != null)
				foreach (string tag in this.customFactory.Keys)
					if (!tagNames.Contains(tag))
						tagNames.Add(tag);
			return tagNames.ToArray();
		}

		/// <summary>
		/// Registers the processor as its own factory, since BXBBCodeTagProcessor implements
		/// IBXBBCodeTagProcessorFactory.
		/// </summary>
		public void AddProcessor(string tagNameLowerCase, BXBBCodeTagProcessor processor)
		{
			this.AddTagProcessorFactory(tagNameLowerCase, processor);
		}

		/// <summary>
		/// A null factory throws ArgumentNullException, and a name already in the custom map throws
		/// from Dictionary.Add; a built-in name is accepted and shadows its entry.
		/// </summary>
		public void AddTagProcessorFactory(string tagNameLowerCase, IBXBBCodeTagProcessorFactory processor)
		{
			if (processor == null)
				throw new ArgumentNullException("processor");
			if (this.customFactory == null)
				this.customFactory = new Dictionary<string, IBXBBCodeTagProcessorFactory>();
			this.customFactory.Add(tagNameLowerCase, processor);
		}
	}
}
