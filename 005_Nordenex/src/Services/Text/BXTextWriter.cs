/*
 * Extends the ASP.NET HtmlTextWriter with hooks into page output. Subscribers can write into the
 * head before the title, change attributes of a form start tag, act around the closing form tag,
 * and rewrite raw script text. A set of State flags, updated by WriteBeginTag, WriteEndTag and
 * Write, tells WriteAttribute whether it is still inside a form start tag and tells Write whether
 * text belongs to a script. The first action attribute of a form is always replaced by the current
 * request's raw URL.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.UI;

namespace Nordenex.Services.Text
{
	public class BXTextWriter : HtmlTextWriter
	{
		#region Write directive

		/// <summary>
		/// Bit flags shared across the overrides; several can be set at once.
		/// </summary>
		private State mState;
		private EventHandler mHeaderReady;
		public event EventHandler HeaderReady
		{
			// The synchronized add and remove lock on this writer instance.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				mHeaderReady += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				mHeaderReady -= value;
			}
		}
		public override void RenderBeginTag(HtmlTextWriterTag tagKey)
		{
			// Handlers run before the title start tag is written, on a new line with the indent
			// raised by one, so their output sits indented.
			if (tagKey == HtmlTextWriterTag.Title && mHeaderReady != null)
			{
				this.WriteLine();
				this.Indent++;
				mHeaderReady(this, EventArgs.Empty);
				this.Indent--;
			}
			base.RenderBeginTag(tagKey);
		}

		#endregion
		#region Form definition directive

		private EventHandler mFormAttributeWriting;
		public event EventHandler FormAttributeWriting
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				mFormAttributeWriting += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				mFormAttributeWriting -= value;
			}
		}
		private EventHandler mFormClosing;
		public event EventHandler FormClosing
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				mFormClosing += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				mFormClosing -= value;
			}
		}
		private EventHandler mFormClosed;
		public event EventHandler FormClosed
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				mFormClosed += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				mFormClosed -= value;
			}
		}
		public class FormRenderingEventArgs : EventArgs
		{
			private string mAttribute;
			public string Attribute
			{
				get
				{
					return this.mAttribute;
				}
			}
			private bool mIsSet;
			public bool IsSet
			{
				get
				{
					return this.mIsSet;
				}
			}
			private string mValue;
			public string Value
			{
				get
				{
					return this.mValue;
				}
				set
				{
					// Value may be set once per event; a second handler setting it gets
					// InvalidOperationException.
					if (this.mIsSet)
						throw new InvalidOperationException("Value is already set!");
					this.mValue = value;
					this.mIsSet = true;
				}
			}
			public FormRenderingEventArgs(string attr)
			{
				if (string.IsNullOrEmpty(attr))
					throw new ArgumentNullException("attr");
				this.mAttribute = attr;
			}
		}
		[Flags]
		internal enum State
		{
			None = 0,
			FormIsRendering = 1,
			FormActionIsRendered = 2,
			FormBeginTagIsRendered = 4,
			ScriptIsRendering = 8
		}

		public override void WriteBeginTag(string tagName)
		{
			// After "form" sets FormIsRendering, the next begin tag of any other element marks the
			// form start tag as finished. That ends the window in which WriteAttribute treats
			// attributes as form attributes.
			if (string.Compare(tagName, "form", StringComparison.OrdinalIgnoreCase) == 0)
			{
				this.mState |= State.FormIsRendering;
			}
			else if ((this.mState & State.FormIsRendering) == State.FormIsRendering
				&& (this.mState & State.FormBeginTagIsRendered) == 0)
			{
				this.mState |= State.FormBeginTagIsRendered;
			}

			if (string.Compare(tagName, "script", StringComparison.OrdinalIgnoreCase) == 0)
			{
				this.mState |= State.ScriptIsRendering;
			}

			base.WriteBeginTag(tagName);
		}
		public override void WriteEndTag(string tagName)
		{
			if (string.Compare(tagName, "form", StringComparison.OrdinalIgnoreCase) == 0)
			{
				// The form flags are cleared before FormClosing fires. FormClosing runs before the
				// end tag is written and FormClosed after it, and the early return skips the
				// script check.
				this.mState &= ~(State.FormIsRendering
					| State.FormActionIsRendered | State.FormBeginTagIsRendered);
				if (this.mFormClosing != null)
					this.mFormClosing(this, EventArgs.Empty);
				base.WriteEndTag(tagName);
				if (this.mFormClosed != null)
					this.mFormClosed(this, EventArgs.Empty);
				return; 
			}
			if (string.Compare(tagName, "script", StringComparison.OrdinalIgnoreCase) == 0)
			{
				this.mState &= ~State.ScriptIsRendering;
			}
			base.WriteEndTag(tagName);
		}
		public override void WriteAttribute(string name, string value, bool fEncode)
		{
			if ((this.mState & State.FormIsRendering) == State.FormIsRendering
				&& (this.mState & State.FormBeginTagIsRendered) == 0)
			{
				// Only the first action attribute of each form is replaced, and the replacement
				// reads HttpContext.Current, so it needs a current HTTP request.
				if ((this.mState & State.FormActionIsRendered) != State.FormActionIsRendered
					&& string.Compare(name, "action", StringComparison.OrdinalIgnoreCase) == 0)
				{
					value = HttpContext.Current.Request.RawUrl;
					this.mState |= State.FormActionIsRendered;
				}
				// A fresh args object per attribute lets handlers see the attribute name and
				// optionally supply a replacement value.
				if (this.mFormAttributeWriting != null)
				{
					FormRenderingEventArgs e = new FormRenderingEventArgs(name);
					this.mFormAttributeWriting(this, e);
					if (e.IsSet)
					{
						// Handler values are HTML-encoded once, here or by the base writer, so
						// handlers must supply plain unencoded text.
						value = fEncode ? e.Value : HttpUtility.HtmlEncode(e.Value);
					}
				}
			}
			base.WriteAttribute(name, value, fEncode);
		}

		#endregion
		#region Raw script directive

		public class RawScriptWritingEventArgs : EventArgs
		{
			private bool mIsChanged;
			public bool IsChanged
			{
				get
				{
					return this.mIsChanged;
				}
			}
			private string mScript;
			public string Script
			{
				get
				{
					return this.mScript;
				}
				set
				{
					// Setting the same text again is ignored, so IsChanged is true only after an
					// actual change.
					if (string.Compare(this.mScript, value, StringComparison.InvariantCulture) == 0)
						return;
					this.mScript = value;
					if (!this.mIsChanged)
					{
						this.mIsChanged = true;
					}
				}
			}
			public RawScriptWritingEventArgs(string script)
			{
				if (string.IsNullOrEmpty(script))
					throw new ArgumentNullException("script");
				this.mScript = script;
			}
		}
		private EventHandler mRawScriptWriting;
		public event EventHandler RawScriptWriting
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				mRawScriptWriting += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				mRawScriptWriting -= value;
			}
		}

		public override void Write(string s)
		{
			if (string.IsNullOrEmpty(s))
				return;

			// check script start tag
			if (s.IndexOf("<script") >= 0)
			{
				// The opening-tag match is case-sensitive and can sit anywhere in the chunk, so
				// the chunk holding the opening tag also reaches the handler.
				this.mState |= State.ScriptIsRendering;
			}

			if (this.mRawScriptWriting != null
				&& (this.mState & State.ScriptIsRendering) == State.ScriptIsRendering)
			{
				RawScriptWritingEventArgs e = new RawScriptWritingEventArgs(s);
				this.mRawScriptWriting(this, e);
				if (e.IsChanged)
				{
					s = e.Script;
				}
			}

			// check script end tag
			if (s.IndexOf("</script>") >= 0)
			{
				// The end tag is checked after the handler, on the possibly rewritten text, so the
				// chunk containing "</script>" is still passed to the handler before the flag
				// clears.
				this.mState &= ~State.ScriptIsRendering;
			}

			base.Write(s);
		}
		#endregion

		/// <summary>
		/// When this wraps another BXTextWriter, the inner writer's current HeaderReady and
		/// FormAttributeWriting handlers are carried over as a snapshot. Later subscriptions on the
		/// inner writer are not seen, and the other three events are not copied.
		/// </summary>
		public BXTextWriter(TextWriter writer)
			: base(writer)
		{
			BXTextWriter other;
			if ((other = writer as BXTextWriter) != null)
			{
				if (other.mHeaderReady != null)
					this.mHeaderReady = new EventHandler(other.mHeaderReady.Invoke);
				if (other.mFormAttributeWriting != null)
					this.mFormAttributeWriting = new EventHandler(other.mFormAttributeWriting.Invoke);
			}
		}
	}
}
