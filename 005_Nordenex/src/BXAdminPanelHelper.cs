using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Configuration;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.UI;

/// <summary>
/// Helper class for the admin panel.
/// </summary>
public static class BXAdminPanelHelper
{
    /// <summary>
    /// Gets the flag indicating whether the admin panel is in fixed mode.
    /// </summary>
    public static bool IsFixed
    {
        get
        {
            // Defaults to fixed mode when the option or its "fix" key is missing.
            BXProfileValue opt = BXProfileManager<BXProfileValue>.GetOption("admin_panel", "settings", null);
            if (opt == null)
            {
                return true;
            }
            string val;
            if (!opt.TryGetValue("fix", out val))
            {
                return true;
            }
            // Only the exact, case-sensitive value "off" turns fixed mode off.
            return (string.CompareOrdinal(val, "off") != 0);
        }
    }
}
