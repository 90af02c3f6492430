/*
 * Renders one dialog section from its data: an optional pair of comment markers, an optional DIV
 * whose id is fixed by the section type, and the data's prepared items in order. Both options
 * default to on, and the three-argument Render overrides them for one call.
 */
using System;
using System.ComponentModel;
using System.Web.UI;

namespace Nordenex.UI
{
	public class BXDialogSection
	{
		private BXDialogSectionData _data = null;

		private bool _renderStartAndEndMarkers = true;
		private bool _renderContainer = true;

		public BXDialogSection()
		{ 
		}

		public BXDialogSection(BXDialogSectionData data)
		{
			_data = data;
		}


		public BXDialogSectionData Data
		{
			get
			{
				return _data;
			}
			set
			{
				_data = value;
			}
		}

		public BXDialogSectionType SectionType
		{
			get
			{
				// Undefined when no data is assigned.
				return (_data == null) ? BXDialogSectionType.Undefined : _data.Type;
			}
		}

		static public string GetContainerIdByType(BXDialogSectionType type)
		{
			switch (type)
			{
				case BXDialogSectionType.Title:
					return "bx_dialog_title_container";
				case BXDialogSectionType.Description:
					return "bx_dialog_description_container";
				case BXDialogSectionType.Content:
					return "bx_dialog_content_container";
				case BXDialogSectionType.ButtonPanel:
					return "bx_dialog_button_panel_container";
				case BXDialogSectionType.Frames:
					return "bx_dialog_frame_container";
			}

			// Any other type, Undefined included, ends here, so a container can be rendered only
			// for the five types listed.
			throw new InvalidOperationException(string.Format("Unknown section type in current context: '{0}'!", Enum.GetName(typeof(BXDialogSectionType), type)));
		}

		public bool RenderStartAndEndMarkers
		{
			get
			{
				return _renderStartAndEndMarkers;
			}
			set
			{
				_renderStartAndEndMarkers = value;
			}
		}

		public bool RenderContainer
		{
			get
			{
				return _renderContainer;
			}
			set
			{
				_renderContainer = value;
			}
		}

		public void Render(HtmlTextWriter writer)
		{
			Render(writer, RenderStartAndEndMarkers, RenderContainer);
		}

		public void Render(HtmlTextWriter writer, bool renderStartAndEndMarkers, bool renderContainer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			// Both checks run before any output, so a failed call writes nothing.
			if (_data == null)
			{
				throw new InvalidOperationException("Data is not assigned!");
			}

			if (renderStartAndEndMarkers)
			{
				writer.WriteLine("<!-- section start -->");
			}

            if (renderContainer)
			{
				string sectionTypeID = BXDialogSection.GetContainerIdByType(this.SectionType);

				writer.AddAttribute(HtmlTextWriterAttribute.Id, sectionTypeID);
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
			}

			var items = _data.PrepareItemsForRendering();
			// A null item list renders an empty section, and null entries are skipped in the loop
			// below.
			int cnt = (items == null) ? 0 : items.Count;
			for (int i = 0; i < cnt; i++)
			{
				BXDialogDataItemBase item = items[i];
				if (item != null)
				{
					item.Render(writer);
				}
			}

            if (renderContainer)
			{
				// Closes the DIV opened above; both steps depend on the same flag, so they stay
				// paired.
				writer.RenderEndTag();
			}

			if (renderStartAndEndMarkers)
			{
				writer.WriteLine("<!-- section end -->");
			}
		}
	}
}
