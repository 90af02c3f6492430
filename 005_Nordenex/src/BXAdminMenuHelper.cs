/*
 * Looks up the content or settings top-level entry of an admin menu collection by a fixed id,
 * returning null when the collection lacks it.
 */
using System;
using System.Collections.Generic;

using Nordenex.Modules;

public static class BXAdminMenuHelper
{
    private static readonly string sGlobalMenuIdContent = @"global_menu_content";
    private static readonly string sGlobalMenuIdSettings = @"global_menu_settings";

    public static BXAdminMenuItem GetItemByType(BxAdminMenuItemType type, BXAdminMenuItemCollection col)
    {
        if (null == col)
            throw new ArgumentNullException(@"col");

        string id = sGlobalMenuIdContent;
        // Any type besides Content and Settings throws instead of falling back to the content id.
        if (BxAdminMenuItemType.Settings == type)
            id = sGlobalMenuIdSettings;
        else if (BxAdminMenuItemType.Content != type)
            throw new NotSupportedException(string.Format(@"'{0}' is not supported!", Enum.GetName(typeof(BxAdminMenuItemType), type)));

        int index = 0;
        // A missing id ends as a null result, whether it shows up as a negative index or as
        // KeyNotFoundException.
        try { index = col.IndexOf(id); }
        catch (System.Collections.Generic.KeyNotFoundException) { index = -1; }
        return (index >= 0) ? col[index] : null;
    }
}  // end of BXAdminMenuHelper
