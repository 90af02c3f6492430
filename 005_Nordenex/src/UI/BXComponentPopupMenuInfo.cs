/*
 * Describes the popup menu a component shows: the standard operations it offers, held as bit
 * flags, per-show-mode overrides of the icon CSS class for the button that opens the menu, and a
 * stored value for creating custom menu items. Callers test operations with IsOperationSupported
 * and turn each single operation into an icon class and a localized caption through the two static
 * lookups. The button icon class comes from the override dictionary when one is set for the mode,
 * and otherwise from built-in defaults. View mode is rejected on both the set and get paths.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.UI
{
	public class BXComponentPopupMenuInfo
	{
		#region Class Variables

		/// <summary>
		/// Bit flags of the offered standard operations; the parameterless constructor leaves them
		/// at the enum's zero value.
		/// </summary>
		private BXComponentPopupMenuStandardOperation mSupportedOperations;

		/// <summary>
		/// Created lazily by SetButton4OpenPopupMenuIconCssClass on the first non-empty value, so
		/// it stays null while no override exists.
		/// </summary>
		private Dictionary<Nordenex.Configuration.BXShowMode, string> mButton4OpenPopupMenuIconCssClassDic;

		/// <summary>
		/// Only stored and exposed through CreateCustomPopupMenuItems; nothing else in this class
		/// reads it.
		/// </summary>
		private BXCreateCustomComponentToolbarPopupMenuItems mCreateCustomPopupMenuItems;

		#endregion

		#region Constructor

		public BXComponentPopupMenuInfo()
		{
		}

		public BXComponentPopupMenuInfo(BXComponentPopupMenuStandardOperation supportedOperations)
		{
			mSupportedOperations = supportedOperations;
		}

		public BXComponentPopupMenuInfo(
			BXComponentPopupMenuStandardOperation supportedOperations,
			BXCreateCustomComponentToolbarPopupMenuItems createPopupMenuItems
			)
		{
			mSupportedOperations = supportedOperations;
			mCreateCustomPopupMenuItems = createPopupMenuItems;
		}

		#endregion

		#region Class Properties

		public BXComponentPopupMenuStandardOperation SupportedOperations
		{
			get { return mSupportedOperations; }
			set
			{
				mSupportedOperations = value;
			}
		}

		#endregion

		#region Implementation

		public bool IsOperationSupported(BXComponentPopupMenuStandardOperation operation)
		{
			// True only when every bit of operation is set: with EditParameters and CopyTemplate
			// supported, asking for EditParameters alone gives true, but asking for EditParameters
			// combined with EditTemplate gives false.
			return ((mSupportedOperations & operation) == operation);
		}

		public static string StandardOperationIconCssClass(BXComponentPopupMenuStandardOperation operation)
		{
			// Maps only single named operations; None, combined flags or any other value reach the
			// default branch and throw.
			switch (operation)
			{
				case BXComponentPopupMenuStandardOperation.EditParameters:
					return "icon parameters-2";
				case BXComponentPopupMenuStandardOperation.CopyTemplate:
					return "icon copy-2";
				case BXComponentPopupMenuStandardOperation.EditTemplate:
					return "icon edit-2";
				case BXComponentPopupMenuStandardOperation.EditCssFile:
					return "icon edit-css";
				case BXComponentPopupMenuStandardOperation.RefreshCache:
					return "icon del-cache";
				default:
					throw new InvalidOperationException(
						string.Format("Inavid 'BXComponentPopupMenuStandardOperation' value: '{0}'. 'None',  combined value or unknown single value!",
							operation.ToString()
							)
						);
			}
		}

		public static string StandardOperationName(BXComponentPopupMenuStandardOperation operation)
		{
			// Captions are looked up in the main module's messages, with one key per operation, so
			// a new operation needs both a case here and a matching message.
			switch (operation)
			{
				case BXComponentPopupMenuStandardOperation.EditParameters:
					return Nordenex.Services.BXLoc.GetModuleMessage(
						"main",
						"ComponentPopupMenuInfo.StandardOperationName.EditParameters"
						);
				case BXComponentPopupMenuStandardOperation.CopyTemplate:
					return Nordenex.Services.BXLoc.GetModuleMessage(
						"main",
						"ComponentPopupMenuInfo.StandardOperationName.CopyTemplate"
						);
				case BXComponentPopupMenuStandardOperation.EditTemplate:
					return Nordenex.Services.BXLoc.GetModuleMessage(
						"main",
						"ComponentPopupMenuInfo.StandardOperationName.EditTemplate"
						);
				case BXComponentPopupMenuStandardOperation.EditCssFile:
					return Nordenex.Services.BXLoc.GetModuleMessage(
						"main",
						"ComponentPopupMenuInfo.StandardOperationName.EditCssFile"
						);
				case BXComponentPopupMenuStandardOperation.RefreshCache:
					return Nordenex.Services.BXLoc.GetModuleMessage(
						"main",
						"ComponentPopupMenuInfo.StandardOperationName.RefreshCache"
						);
				default:
					throw new InvalidOperationException(
						string.Format("Inavid 'BXComponentPopupMenuStandardOperation' value: '{0}'. 'None',  combined value or unknown single value!",
							operation.ToString()
							)
						);
			}
		}

		public void SetButton4OpenPopupMenuIconCssClass(Nordenex.Configuration.BXShowMode showMode, string value)
		{
			// View is rejected here and in the getter, so no override can ever exist for it.
			if (showMode == Nordenex.Configuration.BXShowMode.View)
			{
				throw new InvalidOperationException("View mode is not allowed!");
			}
			// The dictionary is built only when there is a real value to store.
			if (mButton4OpenPopupMenuIconCssClassDic == null && !string.IsNullOrEmpty(value))
			{
				mButton4OpenPopupMenuIconCssClassDic = new Dictionary<Nordenex.Configuration.BXShowMode, string>();
				mButton4OpenPopupMenuIconCssClassDic.Add(showMode, value);
				return;
			}
			// With no dictionary, a null or empty value has nothing to remove.
			if (mButton4OpenPopupMenuIconCssClassDic == null)
			{
				return;
			}
			if (mButton4OpenPopupMenuIconCssClassDic.ContainsKey(showMode))
			{
				// A null or empty value clears the override, so the getter falls back to the
				// default class for that mode.
				if (!string.IsNullOrEmpty(value))
				{
					mButton4OpenPopupMenuIconCssClassDic[showMode] = value;
				}
				else
				{
					mButton4OpenPopupMenuIconCssClassDic.Remove(showMode);
					return;
				}
			}
			else
			{
				// A null or empty value for a mode that has no override is ignored.
				if (!string.IsNullOrEmpty(value))
				{
					mButton4OpenPopupMenuIconCssClassDic.Add(showMode, value);
				}
			}
		}

		public virtual string GetButton4OpenPopupMenuIconCssClass(Nordenex.Configuration.BXShowMode showMode)
		{
			// An override set for the mode wins: after setting Editor to "x", Editor returns "x"
			// while Configurator still returns "configure-icon".
			if (mButton4OpenPopupMenuIconCssClassDic != null
				&& mButton4OpenPopupMenuIconCssClassDic.ContainsKey(showMode))
			{
				return mButton4OpenPopupMenuIconCssClassDic[showMode];
			}

			switch (showMode)
			{
				case Nordenex.Configuration.BXShowMode.Configurator:
					return "configure-icon";
				case Nordenex.Configuration.BXShowMode.Editor:
					return "edit-icon";
				case Nordenex.Configuration.BXShowMode.View:
					throw new InvalidOperationException("View mode is not allowed!");
				// Any show mode other than Configurator, Editor and View is unsupported.
				default:
					throw new NotSupportedException(
						string.Format("'{0}' is not supported BXShowMode!", Enum.GetName(typeof(Nordenex.Configuration.BXShowMode), showMode))
						);
			}
		}

		#endregion

		#region Events

		public BXCreateCustomComponentToolbarPopupMenuItems CreateCustomPopupMenuItems
		{
			get { return mCreateCustomPopupMenuItems; }
			set
			{
				mCreateCustomPopupMenuItems = value;
			}
		}

		#endregion
	}
}
