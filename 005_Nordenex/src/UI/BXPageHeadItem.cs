/*
 * Describes one page head element: a tag name plus an ordered list of attribute pairs. It is
 * output either as markup through an HtmlTextWriter or as a JavaScript object literal string. Both
 * output paths reject an empty tag, since one can still be assigned through the Tag property after
 * construction.
 */
using System.Text;
using System.Web.UI;
using System.Collections.Generic;
using System;

namespace Nordenex.UI
{
    internal sealed class BXPageHeadItem
    {
        private string tag;
        private List<KeyValuePair<string, string>> attributes;

        public string Tag
        {
            get
            {
                return this.tag;
            }
            set
            {
                this.tag = value;
            }
        }
        public List<KeyValuePair<string, string>> Attributes
        {
            get
            {
                // The list is created on first read, so callers can add attributes even when none
                // were passed in.
                if (this.attributes == null)
                {
                    this.attributes = new List<KeyValuePair<string, string>>();
                }
                return this.attributes;
            }
        }

        public BXPageHeadItem(string tag, params KeyValuePair<string, string>[] attributes)
            : this(tag, (attributes.Length > 0 ? (IEnumerable<KeyValuePair<string, string>>)attributes : null))
        {
        }
        public BXPageHeadItem(string tag, IEnumerable<KeyValuePair<string, string>> attributes)
        {
            if (string.IsNullOrEmpty(tag))
            {
                throw new ArgumentNullException("tag");
            }
            this.tag = tag;
            if (attributes != null)
            {
                this.attributes = new List<KeyValuePair<string, string>>(attributes);
            }
        }
        public void Render(HtmlTextWriter writer)
        {
            if (string.IsNullOrEmpty(this.tag))
            {
                throw new InvalidOperationException("Tag can't be null or empty");
            }
            if (this.attributes != null)
            {
                foreach (KeyValuePair<string, string> kvp in this.attributes)
                {
                    writer.AddAttribute(kvp.Key, kvp.Value);
                }
            }
            // Attributes added before RenderBeginTag attach to this tag, and the element is closed
            // at once with no content.
            writer.RenderBeginTag(this.tag);
            writer.RenderEndTag();
        }

        internal string ToJson()
        {
            if (string.IsNullOrEmpty(this.tag))
            {
                throw new InvalidOperationException("Tag can't be null or empty");
            }

            StringBuilder sb = new StringBuilder();

            if (this.attributes != null)
            {
                foreach (var kvp in this.attributes)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }
                    sb.AppendFormat("'{0}': '{1}'",
                        Services.Js.BXJSUtility.Encode(kvp.Key),
                        Services.Js.BXJSUtility.Encode(kvp.Value)
                    );
                }
            }

            // The result has the shape { tag: 'link', attributes: { 'rel': 'icon' } }, with the
            // tag and every key and value passed through BXJSUtility.Encode. With no attributes
            // the braces stay empty.
            string str = string.Format("{{ tag: '{0}', attributes: {{ {1} }} }}",
                Services.Js.BXJSUtility.Encode(this.tag),
                sb
            );

            sb.Length = 0;
            return str;
        }
    }
}
