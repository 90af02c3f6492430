/*
 * Base for providers that add extra fields to user profiles. Only UniqueKey must be supplied;
 * every other member has an empty or null default, so a subclass overrides just what it offers.
 */
using System;
using Nordenex.DataTypes;

namespace Nordenex.Services.User {
	public abstract class BXUserProfileExtensionProvider {

		public abstract String UniqueKey { get; }

		/// <summary>
		/// Falls back to UniqueKey, and LongTitle falls back to ShortTitle, so a provider that
		/// overrides neither shows its key in both titles.
		/// </summary>
		public virtual String ShortTitle {
			get { return UniqueKey; }
		}

		public virtual String LongTitle {
			get { return ShortTitle; }
		}

		public virtual BXUserProfileFieldInfo[] GetAvailableFields() {
			return new BXUserProfileFieldInfo[0];
		}

		/// <summary>
		/// A null result here and in the methods below means the provider offers nothing of that
		/// kind.
		/// </summary>
		public virtual BXUserProfileAdminFacade CreateAdminFacade() {
			return null;
		}

		public virtual BXUserProfilePublicFacade CreatePublicFacade() {
			return null;
		}

		public virtual BXUserProfileFieldPublicEditor CreateDefaultPublicEditor(String name) {
			return null;
		}

		public virtual BXUserProfileFieldPublicView ProvideDefaultPublicView(String name) {
			return null;
		}

		public virtual void FillPublicEditorSettings(String name, BXParamsBag<Object> settings) {
		}

		public virtual void FillPublicViewSettings(String name, BXParamsBag<Object> settings) {
		}
	}

}
