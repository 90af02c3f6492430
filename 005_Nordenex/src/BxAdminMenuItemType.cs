/// <summary>
/// Global sections of the admin menu that <see cref="BXAdminMenuHelper"/> can find.
/// </summary>
public enum BxAdminMenuItemType
{
	Content,
	Settings
}
