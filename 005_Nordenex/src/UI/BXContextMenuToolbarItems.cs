/*
 * Holds the context menu toolbar's item controls and their helpers. Each item owns a table cell,
 * made on first use, that the toolbar renders, and the item's Visible property lives on that cell.
 * InitializeCell rebuilds the cell's content. An image button item makes a new BXCmtLinkButton
 * from its stored settings, optionally inside a conditional UpdatePanel, and a separator makes a
 * Panel styled by its kind. The button item's setters store their value and, once InitializeCell
 * has run, also push it to the live button.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Services.Js;
using Nordenex.Security;

namespace Nordenex.UI
{
	#region internal support controls

	/// <summary>
	/// Limits the control ID picker to BXContextMenuToolbar controls on the page.
	/// </summary>
	internal class BXContextMenuToolbarTC : ControlIDConverter
	{
		protected override bool FilterControl( Control control )
		{
			return control is BXContextMenuToolbar;
		}
	}

	#endregion
	
	public class AddCommandsEventArgs : EventArgs
	{
		#region " Attributes and properties "

		/// <summary>
		/// Stays null until AddCommands is first read, so code in this assembly that reads the
		/// field directly must allow for null.
		/// </summary>
		internal Dictionary<string, BXContextMenuToolbarItem> _comms;

		public Dictionary<string, BXContextMenuToolbarItem> AddCommands
		{
			get
			{
				if ( _comms == null )
					_comms = new Dictionary<string, BXContextMenuToolbarItem>();
				return _comms;
			}
		}

		#endregion
	}

	[
		ToolboxItem( false )
	]
	public abstract class BXContextMenuToolbarItem : Control
	{
		/// <summary>
		/// For access to table cell properties and controls
		/// </summary>
		private ExtendedCell linkedCell;

		/// <summary>
		/// Initialize control properties and child controls
		/// </summary>
		/// <param name="container"></param>
		/// <param name="first"></param>
		internal abstract void InitializeCell( IPostBackContainer container, bool first );

		/// <summary>
		/// Linked table cell for item
		/// </summary>
		internal TableCell LinkedCell
		{
			get
			{
				// The cell is built on first use, with this item as its owner, so the first read
				// of Visible or LinkedCell creates it, starting visible.
				if ( linkedCell == null )
				{
					linkedCell = new ExtendedCell( this );
					linkedCell.Visible = true;
				}

				return linkedCell;
			}
		}

		#region Properties
		
		#region [ patched visibility ]

		[
			Category( "Appearance" ),
			DefaultValue( true ),
			NotifyParentProperty( true ),
			Description( "Gets or sets, whether item is visible" )
		]
		public override bool Visible
		{
			// Visibility is kept on the linked cell rather than on the control, so hiding an item
			// hides its cell in the toolbar table.
			get
			{
				return LinkedCell.Visible;
			}
			set
			{
				LinkedCell.Visible = value;
			}
		}
		#endregion
		
		#endregion

		#region Internal class
		/// <summary>
		/// For access to table cell properties and controls
		/// </summary>
		internal class ExtendedCell : TableCell
		{
			/// <summary>
			/// Parent item
			/// </summary>
			private BXContextMenuToolbarItem item;

			/// <summary>
			/// Constructor
			/// </summary>
			/// <param name="item">Parent item</param>
			internal ExtendedCell( BXContextMenuToolbarItem item )
			{
				// The back reference lets code that holds only the cell reach the item that owns
				// it.
				this.item = item;
			}

			/// <summary>
			/// Parent item
			/// </summary>
			public BXContextMenuToolbarItem Item
			{
				get
				{
					return item;
				}
			}
		}
		#endregion
	}

	#region Toolbar items

	[
		ToolboxData( "<{0}:BXCmImageButton runat=\"server\" />" ),
		ToolboxItem( false )
	]
	public class BXCmImageButton : BXContextMenuToolbarItem
	{
		#region " Attributes and properties "

		private string _itemText = string.Empty;
		private string _itemTitle = string.Empty;
		private string _itemCommandId = string.Empty;
		private string _itemOnClickScript = string.Empty;
		private string _itemActiveCss = string.Empty;
		private bool _itemWantSelfUpdatePanel;
		private bool showConfirmDialog;
		private string confirmDialogText = string.Empty;
		private string href = string.Empty;
		private string mLinkButtonClientID = string.Empty;

		/// <summary>
		/// Stays null until InitializeCell runs; the setters check it, so values set earlier are
		/// only stored.
		/// </summary>
		private BXCmtLinkButton button;

		/// <summary>
		/// When this is set, InitializeCell gives the button this ID and has it render the ID
		/// exactly as given.
		/// </summary>
		public string LinkButtonClientID
		{
			get { return mLinkButtonClientID; }
			set { mLinkButtonClientID = value; }
		}
		#region [ Text ]

		[
			Category( "Appearance" ),
			DefaultValue( "" ),
			NotifyParentProperty( true ),
			PersistenceMode( PersistenceMode.Attribute )
		]
		public string Text
		{
			get
			{
				return _itemText;
			}
			set
			{
				_itemText = value;

                if (button != null)
                    button.Text = value;
			}
		}
		#endregion

		#region [ Title ]

		[
			Category( "Appearance" ),
			DefaultValue( "" ),
			NotifyParentProperty( true ),
			PersistenceMode( PersistenceMode.Attribute )
		]
		public string Title
		{
			get
			{
				return _itemTitle;
			}
			set
			{
				_itemTitle = value;

                if (button != null)
                    button.ToolTip = value;
			}
		}
		#endregion

		#region [ OnClickScript ]

		[
			Category ( "Behavior" ),
			DefaultValue( "" ),
			NotifyParentProperty( true ),
			PersistenceMode( PersistenceMode.Attribute )
		]
		public string OnClickScript
		{
			get
			{
				return _itemOnClickScript;
			}
			set
			{
				_itemOnClickScript = value;

                if (button != null)
                {
                    // A link address or a client script makes the button run only that. Both
                    // setters work this flag out from the two stored values, so clearing one keeps
                    // the flag while the other is still set.
                    button.UserScriptOnly = !String.IsNullOrEmpty(href) || !String.IsNullOrEmpty(_itemOnClickScript);
                    button.OnClientClick = value;
                }
			}
		}
		#endregion

		#region [ Href ]
		[
		Category("Behavior"),
		PersistenceMode(PersistenceMode.Attribute),
		DefaultValue(""),
		NotifyParentProperty(true)
		]
		public string Href
		{
			get
			{
				return href;
			}
			set
			{
				href = value;

				if (button != null)
				{
					button.UserScriptOnly = ! string.IsNullOrEmpty(href) || ! string.IsNullOrEmpty(_itemOnClickScript);
					button.Href = value;
				}
			}
		}
		#endregion

		#region [ CommandName ]

		[
			Category ( "Behavior" ),
			DefaultValue( "" ),
			NotifyParentProperty( true ),
			PersistenceMode( PersistenceMode.Attribute )
		]
		public string CommandName
		{
			get { return _itemCommandId; }
			// Unlike the other setters, this one does not reach an existing button; the command
			// name is copied only in InitializeCell.
			set { _itemCommandId = value; }
		}
		#endregion

		#region [ CssClass ]

		[
			Category ( "Appearance" ),
			DefaultValue( "" ),
			NotifyParentProperty( true )
		]
		public string CssClass
		{
			get
			{
				return _itemActiveCss;
			}
			set
			{
				_itemActiveCss = value;

                if (button != null)
                {
                    // An empty class falls back to context-button.
                    button.CssClass = string.IsNullOrEmpty(value) ? "context-button" : value;
                }
			}
		}
		#endregion

		#region [ ShowConfirmDialog ]

		[
			Category ( "Behavior" ),
			DefaultValue( false ),
			NotifyParentProperty( true ),
			Description("Whether to show confirmation dialog")
		]
		public bool ShowConfirmDialog
		{
			get
			{
				return showConfirmDialog;
			}
			set
			{
				showConfirmDialog = value;
			} 
		}
		#endregion

		#region [ ConfirmDialogText ]

		[
			Category ( "Behavior" ),
			DefaultValue( "" ),
			NotifyParentProperty( true ),
			Description("Confirmation dialog message.")
		]
		public string ConfirmDialogText
		{
			get
			{
				return confirmDialogText;
			}
			set
			{
				confirmDialogText = value;
			}
		}
		#endregion
		#region [ GenerateUpdatePanel ]

		[
			Category ( "Behavior" ),
			DefaultValue( false ),
			NotifyParentProperty( true ),
			Description( "Whether to generate update panel for this button" )
		]
		public bool GenerateUpdatePanel
		{
			get
			{
				return _itemWantSelfUpdatePanel;
			}
			set
			{
				_itemWantSelfUpdatePanel = value;
			}
		}
		#endregion

		#endregion

		#region " Methods "

		/// <summary>
		/// Initialize control properties and child controls
		/// </summary>
		/// <param name="container">Post data container</param>
		/// <param name="first">First or not</param>
		internal override void InitializeCell( IPostBackContainer container, bool first )
		{
			WebControl wc = null;
			// Each call makes a new button and the cell's earlier content is cleared below, so
			// calling this again rebuilds the item from its current settings.
			button = new BXCmtLinkButton( container, this );
			button.CommandName = CommandName;
			// setting the advanced attributes
			if ( ! string.IsNullOrEmpty( this.mLinkButtonClientID ) )
			{
				button.ForceSimpleRenderingOfClientID = true;
				button.ID = mLinkButtonClientID;
			}
			
			if ( !string.IsNullOrEmpty(Href ) )
			{
				button.Href = Href;
				button.UserScriptOnly = true;
			}

			if ( !string.IsNullOrEmpty( Title ) )
				button.ToolTip = Title;
			if ( !string.IsNullOrEmpty( OnClickScript ) )
			{
				button.OnClientClick = OnClickScript;
				button.UserScriptOnly = true;
			}
			// The default class is written back to the property, so CssClass reads context-button
			// afterwards.
			if ( string.IsNullOrEmpty( CssClass ) )
				CssClass = "context-button";
			button.CssClass = CssClass;
			if ( !string.IsNullOrEmpty( this.Text ) )
				button.Text = Text;
			if ( DesignMode )
			{
				IExpressionsAccessor exprAccessor = this as IExpressionsAccessor;
				if ( exprAccessor.Expressions.Contains( "Text" ) )
				{
					// We handle the common case in which the user has promoted 
					// the Text property of a nested control using databinding. 
					// In this case, we keep the Text property empty and show an 
					// expression that represents the property.
					ExpressionBinding expression = exprAccessor.Expressions[ "Text" ];
					button.Text = expression.ExpressionPrefix + ':' + expression.Expression;
				}
			}
			wc = button;
			LinkedCell.Controls.Clear();
			if ( wc != null )
			{
				// With Conditional mode and ChildrenAsTriggers, a postback raised by the button
				// updates this panel.
				if ( this.GenerateUpdatePanel )
				{
					UpdatePanel up = new UpdatePanel();
					up.UpdateMode = UpdatePanelUpdateMode.Conditional;
					up.ContentTemplateContainer.Controls.Add( wc );
					up.ChildrenAsTriggers = true;

					LinkedCell.Controls.Add( up );
				}
				else
				{
					LinkedCell.Controls.Add( wc );
				}
			}
		}
		#endregion
	}

	[
		ToolboxData( "<{0}:BXCmSeparator runat=\"server\" />" ),
		ToolboxItem( false )
	]
	public class BXCmSeparator : BXContextMenuToolbarItem
	{
		#region " Attributes and properties "

		private bool _sectionSeparator;

		#region [ SectionSeparator ]

		[
			Category ( "Appearance" ),
			DefaultValue( false ),
			NotifyParentProperty( true ),
			Description( "Whether to generate update panel for this button" )
		]
		public bool SectionSeparator
		{
			get
			{
				return _sectionSeparator;
			}
			set
			{
				_sectionSeparator = value;
			}
		}
		#endregion

		#endregion

		#region " Methods "

		/// <summary>
		/// Initialize control properties and child controls
		/// </summary>
		/// <param name="container">Post data container</param>
		/// <param name="first">First or not</param>
		internal override void InitializeCell( IPostBackContainer container, bool first )
		{
			WebControl wc = null;
			wc = new Panel();
			// A section separator gets the class section-separator, with first added when this is
			// the first item; a plain separator gets separator.
			wc.CssClass = SectionSeparator ? "section-separator" + ( first ? " first" : string.Empty ) : "separator";
			LinkedCell.Controls.Clear();
			if ( wc != null )
				LinkedCell.Controls.Add( wc );
		}
		#endregion
	}

	#endregion
}
