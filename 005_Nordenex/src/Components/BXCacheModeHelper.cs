/*
 * Turns a cache mode value into display text by looking up the main module's message keyed
 * Main.Enum.CacheMode.<member name>.
 */
using System;
using System.Runtime.CompilerServices;

namespace Nordenex.Components
{
    internal static class BXCacheModeHelper
    {
        public static string GetLocalizedName(BXCacheMode item)
        {
            return Nordenex.Services.BXLoc.GetModuleMessage("main", string.Format("Main.Enum.CacheMode.{0}", Enum.GetName(typeof(BXCacheMode), item)));
        }
    }
}
