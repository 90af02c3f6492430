using System.Collections.ObjectModel;

namespace Nordenex.Modules
{
/// <summary>
/// Пункт меню панели управления. Обычно, вы используете классовый метод 
/// BXAdminMenu::InitAdminMenuItems модуля для доступа к этой коллекции и ее
/// модификации.
/// </summary>
public class BXAdminMenuItem
{
	private string _id;
	private string _title;
	private string _url;
	private string _hint;
	private string _parentItem;
	private string _icon;
	private string _pageIcon;
	private string _indexIcon;
	private int _sorting;
	/// <summary>
	/// Items collapse automatically unless this is cleared.
	/// </summary>
	private bool _autohide = true;
	private bool _newWindow;
	private bool _dynamic;
	private string _moduleId;
	private readonly Collection<string> _additionalUrls;
	private readonly BXAdminMenuItemCollection _children;
	private bool? _regardAsHasChildren = null;

	/// <summary>
	/// Конструктор класса <see cref="BXAdminMenuItem"/>.
	/// </summary>
	public BXAdminMenuItem()
	{
		_additionalUrls = new Collection<string>();
		_children = new BXAdminMenuItemCollection();
		// A new item gets sort order 50 unless a constructor that takes sort sets it.
		_sorting = 50;
		_newWindow = false;
		_dynamic = false;
	}

	/// <summary>
	/// Инициализирует новый экземпляр класса <see cref="BXAdminMenuItem"/>.
	/// </summary>
	/// <param name="itemID">Идентификатор нового пункта меню.</param>
	/// <param name="title">Заголовок пункта меню.</param>
	/// <param name="url">Ссылка на страницу-обработчик пункта меню.</param>
	/// <param name="parentItem">Родительский пункт меню.</param>
	public BXAdminMenuItem(string itemID, string title, string url, string parentItem)
		: this()
	{
		_id = itemID;
		_title = title;
		_url = url;
		_parentItem = parentItem;
	}

	/// <summary>
	/// Инициализирует новый экземпляр класса <see cref="BXAdminMenuItem"/>.
	/// </summary>
	/// <param name="itemID">Идентификатор нового пункта меню.</param>
	/// <param name="title">Заголовок пункта меню.</param>
	/// <param name="url">Ссылка на страницу-обработчик пункта меню.</param>
	/// <param name="parentItem">Родительский пункт меню.</param>
	/// <param name="additionalUrls">Список дополнительных URL-ов, для которых пункт меню должен
	/// "запоминаться навигационной цепочкой".</param>
	public BXAdminMenuItem(string itemID, string title, string url, string parentItem, params string[] additionalUrls)
		: this(itemID, title, url, parentItem)
	{
		// A null array leaves the list of extra URLs empty.
		if (additionalUrls != null)
		{
			for (int i = 0; i < additionalUrls.Length; i++)
			{
				_additionalUrls.Add(additionalUrls[i]);
			}
		}
	}

	/// <summary>
	/// Инициализирует новый экземпляр класса <see cref="BXAdminMenuItem"/>.
	/// </summary>
	/// <param name="itemID">Идентификатор нового пункта меню.</param>
	/// <param name="title">Заголовок пункта меню.</param>
	/// <param name="url">Ссылка на страницу-обработчик пункта меню.</param>
	/// <param name="parentItem">Родительский пункт меню.</param>
	/// <param name="additionalUrls">Список дополнительных URL-ов, для которых
	/// пункт меню должен "запоминаться навигационной цепочкой".</param>
	/// <param name="sort">Порядок сортировки пункта меню.</param>
	public BXAdminMenuItem(string itemID, string title, string url, string parentItem, string[] additionalUrls, int sort)
		: this(itemID, title, url, parentItem, additionalUrls)
	{
		_sorting = sort;
	}

	/// <summary>
	/// Инициализирует новый экземпляр класса <see cref="BXAdminMenuItem"/>.
	/// </summary>
	/// <param name="itemID">Идентификатор нового пункта меню.</param>
	/// <param name="title">Заголовок пункта меню.</param>
	/// <param name="url">Ссылка на страницу-обработчик пункта меню.</param>
	/// <param name="parentItem">Родительский пункт меню.</param>
	/// <param name="additionalUrls">Список дополнительных URL-ов, для которых
	/// пункт меню должен "запоминаться навигационной цепочкой".</param>
	/// <param name="sort">Порядок сортировки пункта меню.</param>
	/// <param name="dynamic">if set to <c>true</c> [dynamic].</param>
	/// <param name="moduleId">The module id.</param>
	public BXAdminMenuItem(string itemID, string title, string url, string parentItem, string[] additionalUrls, int sort,
		bool dynamic, string moduleId)
		: this(itemID, title, url, parentItem, additionalUrls, sort)
	{
		_dynamic = dynamic;
		_moduleId = moduleId;
	}

	/// <summary>
	/// Gets or sets the unique identifier for this menu item.
	/// </summary>
	/// <value>The unique identifier for this menu item.</value>
	public string ItemId
	{
		get { return _id; }
		set { _id = value; }
	}

	/// <summary>
	/// Gets or sets the title for this menu item.
	/// </summary>
	/// <value>The title for this menu item.</value>
	public string Title
	{
		get { return _title; }
		set { _title = value; }
	}

	/// <summary>
	/// Gets or sets the URL for this menu item.
	/// </summary>
	/// <value>The URL for this menu item.</value>
	public string Url
	{
		get { return _url; }
		set { _url = value; }
	}

	/// <summary>
	/// Gets or sets the hint string for this menu item.
	/// </summary>
	/// <value>The hint string for this menu item.</value>
	public string Hint
	{
		get { return _hint; }
		set { _hint = value; }
	}

	/// <summary>
	/// Gets or sets the identifier of this menu item's parent.
	/// </summary>
	/// <value>The identifier of this menu item's parent.</value>
	public string ParentItem
	{
		get { return _parentItem; }
		set { _parentItem = value; }
	}

	/// <summary>
	/// Gets or sets the identifier of this menu item's page icon, which
	/// will appear on the page that is reached by clicking on this menu item.
	/// </summary>
	/// <value>The identifier of this menu item's page icon.</value>
	public string PageIcon
	{
		get { return _pageIcon; }
		set { _pageIcon = value; }
	}

	/// <summary>
	/// Gets or sets the identifier of this menu item's index icon, which
	/// will appear on all child menu item pages.
	/// </summary>
	/// <value>The identifier of this menu item's index icon.</value>
	public string IndexIcon
	{
		get { return _indexIcon; }
		set { _indexIcon = value; }
	}

	/// <summary>
	/// Gets or sets the URL for this menu item's icon.
	/// </summary>
	/// <value>The URL for this menu item's icon.</value>
	public string Icon
	{
		get { return _icon; }
		set { _icon = value; }
	}

	/// <summary>
	/// Gets a collection of additional URLs for this menu item. This
	/// collection makes up a list of other URLs for which this menu
	/// item should be "remembered".
	/// </summary>
	/// <value>The collection of additional URLs for this menu item.</value>
	public Collection<string> AdditionalUrls
	{
		get { return _additionalUrls; }
	}

	/// <summary>
	/// Gets or sets the value that controls this menu item's place
	/// in the top-down ordering style.
	/// </summary>
	/// <value>The value that controls this menu item's place
	/// in the top-down ordering style.</value>
	public int Sorting
	{
		get { return _sorting; }
		set { _sorting = value; }
	}

	/// <summary>
	/// Gets or sets a value indicating whether the URL for this menu item
	/// will be opened in a new window.
	/// </summary>
	/// <value><c>true</c> if the URL for this menu item
	/// will be opened in a new window; otherwise, <c>false</c>.</value>
	public bool NewWindow
	{
		get { return _newWindow; }
		set { _newWindow = value; }
	}

	/// <summary>
	/// Gets or sets a value indicating whether the children of this 
	/// menu item are generated dynamically. Dynamic children combining
	/// with the <see cref="RegardAsHasChildren"/> property set to <c>true</c>
	/// allows for a modular structure construction.
	/// </summary>
	/// <value><c>true</c> if the children of this menu item are generated dynamically;
	/// otherwise, <c>false</c>.</value>
	public bool Dynamic
	{
		get { return _dynamic; }
		set { _dynamic = value; }
	}

	/// <summary>
	/// Gets or sets a value indicating whether this <see cref="BXAdminMenuItem"/> 
	/// automatically collapses in the hierarchic view after switching to another sibling element 
	/// of the root item.
	/// </summary>
	/// <value><c>true</c> if the menu item automatically collapses in the hierarchic view;
	/// otherwise, <c>false</c>.</value>
	public bool Autohide
	{
		get { return _autohide; }
		set { _autohide = value; }
	}

	/// <summary>
	/// Gets or sets the identifier of the module to which the menu
	/// item page belongs.
	/// </summary>
	/// <value>The identifier of the module to which the menu item page belongs.</value>
	/// <remarks>
	/// This property is required to use the default global rights for the menu items.
	/// </remarks>
	public string ModuleId
	{
		get { return _moduleId; }
		set { _moduleId = value; }
	}

	/// <summary>
	/// Gets a collection of child menu items for this menu item.
	/// </summary>
	/// <value>The collection of child menu items.</value>
	public BXAdminMenuItemCollection Children
	{
		get { return _children; }
	}

	/// <summary>
	/// Gets or sets a value indicating whether the menu item is regarded as having
	/// child items. This property only works when the collection of child items is empty
	/// and the <see cref="Dynamic"/> property is set to <c>true</c>.
	/// </summary>
	/// <value>
	/// <c>true</c> if the menu item is regarded as having children; otherwise, <c>false</c>.
	/// </value>
	public bool RegardAsHasChildren
	{
		// An explicit value wins. Otherwise a dynamic item always counts as having children, and a
		// static item has them only when its Children collection is non-empty.
		get
		{
			if (!_regardAsHasChildren.HasValue)
			{
				// For example, Dynamic = true with no children gives true, while Dynamic = false
				// with no children gives false.
				return !_dynamic ?
					(_children == null ? false : _children.Count > 0) : true;
			}

			return _regardAsHasChildren.Value;
		}
		set
		{
			_regardAsHasChildren = value;
		}
	}
}
}
