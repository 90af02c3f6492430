/*
 * Represents one tab page inside a tab collection: its child controls form the page body, while
 * the strip cells it styles and scripts sit in internal fields that this class never assigns.
 * CreateChildControls builds mainDiv with a title table and a BXRenderer given BaseRender.
 * PrepareControlForRendering must run once those fields are set, before Render. It picks CSS
 * classes from Selected, Disabled and the tab's position among visible siblings. At run time it
 * also wires client handlers on a script object named by the collection owner's ClientID. Render
 * then writes either a design-time fieldset or mainDiv.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.Design.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace Nordenex.UI
{
    [
        ToolboxItem(false),
        ParseChildren(false),
        PersistChildren(true) 
    ]
    public class BXTabControlTab : Control, INamingContainer
    {
        /// <summary>
        /// The collection this tab belongs to; its IndexOf, Count and indexer give the tab's
        /// position and whether it is last, and its owner's ClientID names the client script
        /// object.
        /// </summary>
        internal BXTabControlTabCollection owner;

        private string _Text;
        private string _Title;
        private bool _Selected;
        private bool _disabled;

        internal Table tabContainerTable;
        internal Table tabStripTable;
        internal HyperLink viewToggler;
        internal TableCell containerCell;
        internal TableCell leftCell;
        internal TableCell rightCell;
        internal TableCell textCell;
        internal Literal textLiteral;

        internal string designRegion;
        /// <summary>
        /// Holds the title table and the body; it is not added to Controls, so Render writes it
        /// explicitly.
        /// </summary>
        internal Panel mainDiv;

        internal Table titleTable;
        internal TableRow delimiterRow;
        internal TableCell titleCell;

        public bool ShowTitle
        {
            get { return mShowTitle; }
            set { mShowTitle = value; }
        }

        /// <summary>
        /// Defaults to true, so the title table is shown unless turned off.
        /// </summary>
        private bool mShowTitle = true;

        private static Panel EmptyPanel()
        {
            return new Panel()
            {
                CssClass = "empty",
            };
        }

        /// <summary>
        /// Builds only the body wrapper; containerCell, leftCell and the other strip fields are not
        /// created here.
        /// </summary>
        protected override void CreateChildControls()
        {
            mainDiv = new Panel();
            titleTable = new Table();
            mainDiv.Controls.Add(titleTable);
            titleTable.BorderWidth = 0;
            titleTable.CellPadding = 0;
            titleTable.CellSpacing = 0;

            delimiterRow = new TableRow();
            titleTable.Rows.Add(delimiterRow);

            TableCell delimiterTopCell = new TableCell();
            delimiterRow.Cells.Add(delimiterTopCell);
            delimiterTopCell.ColumnSpan = 2;
            delimiterTopCell.CssClass = "delimiter delimiter-top";
            // The top delimiter row spans both columns of the head row below, icon and title.
            delimiterTopCell.Controls.Add(EmptyPanel());


            TableRow headRow = new TableRow();
            titleTable.Rows.Add(headRow);

            TableCell iconCell = new TableCell();
            headRow.Cells.Add(iconCell);
            iconCell.CssClass = "icon";
            iconCell.Controls.Add(EmptyPanel());


            titleCell = new TableCell();
            headRow.Cells.Add(titleCell);
            titleCell.CssClass = "title";

            TableRow titleDelimiterRow = new TableRow();
            titleTable.Rows.Add(titleDelimiterRow);

            TableCell titleDelimiterCell = new TableCell();
            titleDelimiterRow.Cells.Add(titleDelimiterCell);
            titleDelimiterCell.ColumnSpan = 2;
            titleDelimiterCell.CssClass = "delimiter";
            titleDelimiterCell.Controls.Add(EmptyPanel());

            // BaseRender renders this tab's Controls through base.Render; placing the renderer
            // after titleTable puts the children below the title inside mainDiv.
            BXRenderer renderer = new BXRenderer(this.BaseRender);
            mainDiv.Controls.Add(renderer);
        }

        internal void PrepareControlForRendering()
        {
            // Ensures mainDiv, titleTable and titleCell exist before they are styled.
            EnsureChildControls();
            // The strip cell stays visible in the designer even for hidden tabs; at run time a
            // hidden tab also skips all the styling below.
            containerCell.Visible = Visible || DesignMode;

            if (!Visible && !DesignMode)
                return;

            // Classes gain a -selected suffix, e.g. inner tab-container-selected; Disabled
            // replaces the container class whatever Selected is.
            containerCell.CssClass = "inner tab-container" + (Selected ? "-selected" : "");
            if(Disabled)
                containerCell.CssClass = "inner tab-container-disabled";
            leftCell.CssClass = "inner tab-left" + (Selected ? "-selected" : "");
            textCell.CssClass = "inner tab" + (Selected ? "-selected" : "");
            rightCell.CssClass = "inner tab-right";

            bool last = true;
            // The tab counts as last only if no later sibling in owner is visible. For tabs A, B
            // (hidden) and C, A is not last but C is, so a selected C gets inner
            // tab-right-last-selected.
            for (int i = owner.IndexOf(this) + 1; i < owner.Count; i++)
            {
                if (owner[i].Visible)
                {
                    last = false;
                    break;
                }
            }
            rightCell.CssClass += (last ? "-last" : "") + (Selected ? "-selected" : "");

            if (textLiteral != null)
            {
                textLiteral.Text = Text;
                if (DesignMode)
                {
                    // In the designer, a Text bound to an expression shows as prefix:expression
                    // rather than as its current value.
                    IExpressionsAccessor exprs = this;
                    if (exprs.Expressions.Contains("Text"))
                    {
                        ExpressionBinding e = exprs.Expressions["Text"];
                        textLiteral.Text = e.ExpressionPrefix + ":" + e.Expression;
                    }
                }
            }

            if (!DesignMode)
            {
                // Only the selected tab's body is displayed at first; switching afterwards is left
                // to the client script.
                mainDiv.Style[HtmlTextWriterStyle.Display] = Selected ? "block" : "none";
                mainDiv.ID = this.ClientID;

                // Requires Parent to be a BXTabControlTabContainer, otherwise the cast throws; a
                // TabControl CssClass of tabs gives tabs-Tab-Title.
                titleTable.CssClass = ((BXTabControlTabContainer)this.Parent).TabControl.CssClass + "-Tab-Title";
                titleTable.Visible = this.ShowTitle;
                delimiterRow.Style[HtmlTextWriterStyle.Display] = "none";
                // Title is HTML-encoded before it goes into the cell; the ?? covers a Title that
                // was never set, since _Title starts as null.
                titleCell.Text = HttpUtility.HtmlEncode(Title ?? "");

                if (containerCell != null)
                    containerCell.ToolTip = Title;

                string viewToggleScript = "";

                // With a view toggler, the click first asks AllowedTabClick, and the handler
                // returns true before any tab switching when that call answers false.
                if(viewToggler != null)
                    viewToggleScript = string.Format("if (!{1}.AllowedTabClick('{0}')) return true;",
						this.containerCell.ClientID, this.owner.owner.ClientID);

                this.containerCell.Attributes["onmouseover"] = string.Format("{2}{1}.MouseOver('{0}');return true;",
					this.containerCell.ClientID, this.owner.owner.ClientID, Nordenex.Services.Js.BXJSUtility.ValidateVarScript(owner.owner.ClientID));
                this.containerCell.Attributes["onmouseout"] = string.Format("{2}{1}.MouseOut('{0}');return true;",
					this.containerCell.ClientID, this.owner.owner.ClientID, Nordenex.Services.Js.BXJSUtility.ValidateVarScript(owner.owner.ClientID));
                // A disabled tab gets no click handler. Otherwise the handler calls NoSel on the
                // strip table, TabSel with this tab's index, HideTabs on the container table and
                // ShowTab on this tab's mainDiv; for the third tab under an owner with ClientID tc
                // it calls tc.TabSel(2).
                if (!Disabled) this.containerCell.Attributes["onclick"] =
                    string.Format("{6}{0} {5}.NoSel('{1}'); {5}.TabSel({2}); {5}.HideTabs('{3}'); {5}.ShowTab('{4}');",
						viewToggleScript, tabStripTable.ClientID, owner.IndexOf(this),
						tabContainerTable.ClientID, mainDiv.ClientID, this.owner.owner.ClientID, Nordenex.Services.Js.BXJSUtility.ValidateVarScript(owner.owner.ClientID));
            }
        }




        protected override void Render(HtmlTextWriter writer)
        {
            if (DesignMode)
            {
                writer.AddAttribute("width", "100%");
                writer.RenderBeginTag(HtmlTextWriterTag.Fieldset);
                writer.RenderBeginTag(HtmlTextWriterTag.Legend);

                // Tabs without text are labelled by index, e.g. Tab #0 for the first.
                string t = string.IsNullOrEmpty(Text) ? "Tab #" + owner.IndexOf(this) : Text;
                IExpressionsAccessor exprs = this;

                if (exprs.Expressions.Contains("Text"))
                {
                    ExpressionBinding e = exprs.Expressions["Text"];
                    t = e.ExpressionPrefix + ":" + e.Expression;
                }

                writer.WriteEncodedText(t);

                writer.RenderEndTag();
                writer.AddAttribute("width", "100%");
                writer.AddStyleAttribute("padding", "5px");
                writer.AddStyleAttribute("margin", "5px");
                // The _designerRegion attribute marks this div as the designer's editable area for
                // the tab's children.
                if (!string.IsNullOrEmpty(this.designRegion))
                    writer.AddAttribute("_designerRegion", designRegion);
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                RenderChildren(writer);
                writer.RenderEndTag();


                writer.RenderEndTag();
            }
            else
            {
				// A disabled tab writes no body at run time, though its strip cell is still
				// styled.
				if (!Disabled) mainDiv.RenderControl(writer);
            }
        }

        private void BaseRender(HtmlTextWriter writer)
        {
            base.Render(writer);
        }

        [PersistenceMode(PersistenceMode.Attribute)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue("")]
        [Category("Appearance")]
        [NotifyParentProperty(true)]
        public string Text
        {
            set
            {
                // Null becomes an empty string, but the getter still returns null until the setter
                // has run once.
                _Text = (value == null || value == string.Empty) ? "" : value;
            }

            get
            {
                return _Text;
            }
        }

        [DefaultValue("")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [PersistenceMode(PersistenceMode.Attribute)]
        [Category("Appearance")]
        [NotifyParentProperty(true)]
        public string Title
        {
            set
            {
                _Title = (value == null || value == string.Empty) ? "" : value;

            }

            get
            {
                return _Title;
            }
        }

        [NotifyParentProperty(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(false)]
        [Category("Behavior")]
        [PersistenceMode(PersistenceMode.Attribute)]
        public bool Selected
        {
            set
            {
                // The field is set before owner is notified, so ValidateSelected sees the new
                // value; a tab not yet in a collection just stores it.
                _Selected = value;
                if (owner != null)
                    owner.ValidateSelected(this);
            }

            get
            {
                return _Selected;
            }
        }

        [DefaultValue(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [PersistenceMode(PersistenceMode.Attribute)]
        [Category("Behavior")]
        [NotifyParentProperty(true)]
        public bool Disabled
        {
            set
            {
                _disabled = value;
            }

            get
            {
                return _disabled;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [PersistenceMode(PersistenceMode.InnerDefaultProperty)]
        [NotifyParentProperty(true)]
        public override ControlCollection Controls
        {
            get
            {
                // Returns base.Controls unchanged; the attributes make nested markup persist as
                // the tab's inner content.
                return base.Controls;
            }
        }


        public BXTabControlTab() { }
    }
}
