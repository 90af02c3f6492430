/*
 * Holds the allow and deny entries of an authorization configuration section and reduces them to
 * the verbs a user may use. Each allow or deny tag becomes an element whose Action comes from the
 * tag name. GetUserAccessType walks the elements in order, so a later entry overrides an earlier
 * one for the same verb.
 */
namespace Nordenex.Security {
	using System;
	using System.Configuration;
	using System.Configuration.Provider;
	using System.Web;
	using System.Web.Caching;
	using System.Security.Principal;
	using System.Security.Permissions;
	using System.Collections.Specialized;
	using System.Collections.Generic;

	[ConfigurationCollection(typeof(BXAuthorizationConfigElement), AddItemName = "allow,deny", CollectionType = System.Configuration.ConfigurationElementCollectionType.BasicMap)]
	public class BXAuthorizationConfigElementCollection : System.Configuration.ConfigurationElementCollection {
		/// <summary>
		/// Empty and shared by all instances; Properties returns it, so the collection itself
		/// declares no configuration attributes.
		/// </summary>
		private static System.Configuration.ConfigurationPropertyCollection _properties;

		static BXAuthorizationConfigElementCollection() {
			_properties = new System.Configuration.ConfigurationPropertyCollection();
		}

		public void Add(BXAuthorizationConfigElement elem) {
			BaseAdd(-1, elem);
		}

		public void Clear() {
			BaseClear();
		}

		public BXAuthorizationConfigElement Get(int index) {
			return (BXAuthorizationConfigElement)BaseGet(index);
		}

		public int IndexOf(BXAuthorizationConfigElement elem) {
			for (int i = 0; i < Count; i++) {
				// Relies on the element's own Equals, so an element type that does not override it
				// is found only by reference.
				if (object.Equals(Get(i), elem)) {
					return i;
				}
			}
			return -1;
		}

		public BXAuthorizationConfigElement this[int index] {
			get {
				return (BXAuthorizationConfigElement)BaseGet(index);
			}
			// Unlike Set, this replaces the element at index by removing it first and then
			// inserting the new one at the same position.
			set {
				if (BaseGet(index) != null) {
					BaseRemoveAt(index);
				}
				BaseAdd(index, value);
			}
		}

		protected override System.Configuration.ConfigurationPropertyCollection Properties {
			get {
				return _properties;
			}
		}

		protected override bool IsElementName(string elementName) {
			switch (elementName.ToLower(System.Globalization.CultureInfo.InvariantCulture)) {
				case "allow":
				case "deny":
					return true;
				default:
					return false;
			}
		}

		public override System.Configuration.ConfigurationElementCollectionType CollectionType {
			get {
				return System.Configuration.ConfigurationElementCollectionType.BasicMap;
			}
		}

		protected override System.Configuration.ConfigurationElement CreateNewElement() {
			return new BXAuthorizationConfigElement();
		}

		protected override System.Configuration.ConfigurationElement CreateNewElement(string elementName) {
			BXAuthorizationConfigElement elem = new BXAuthorizationConfigElement();
			switch (elementName.ToLower(System.Globalization.CultureInfo.InvariantCulture)) {
				case "allow":
					elem.Action = BXAuthorizationConfigAction.Allow;
					break;
				case "deny":
					elem.Action = BXAuthorizationConfigAction.Deny;
					break;
			}
			return elem;
		}

		protected override string ElementName {
			get {
				return string.Empty;
			}
		}

		/// <summary>
		/// Many entries share a key, since GetElementKey returns the action string, so adding a
		/// duplicate must not raise an error.
		/// </summary>
		protected override bool ThrowOnDuplicate {
			get {
				return false;
			}
		}

		protected override object GetElementKey(System.Configuration.ConfigurationElement element) {
			return ((BXAuthorizationConfigElement)element)._actionString;
		}

		public void Remove(BXAuthorizationConfigElement element) {
			int index = IndexOf(element);
			if (index >= 0) BaseRemoveAt(index);
		}

		public void Set(int index, BXAuthorizationConfigElement elem) {
			BaseAdd(index, elem);
		}

		public void RemoveAt(int index) {
			BaseRemoveAt(index);
		}

		/// <summary>
		/// Returns null for a null user and an empty array when no element matches. In each
		/// matching element's array, position 0 is compared with "Y", position 1 is the verb,
		/// position 2 is compared with "G" and positions from 3 on are group names.
		/// </summary>
		internal string[] GetUserAccessType(IPrincipal user, string verb) {
			if (user != null) {
				Dictionary<string, string> groups = new Dictionary<string, string>();
				for (int i = 0; i < Count; i++) {
					BXAuthorizationConfigElement elem = Get(i);
					string[] item = elem.GetUserAccessType(user, verb);

					if (item != null) {
						// Example: [Y, read, G, admins, editors] adds keys read*admins and
						// read*editors, both holding read. A later [N, read, G, editors] removes
						// only read*editors, so read is still returned.
						if (item[2] == "G") {

							// Group ----
							if (item[0] == "Y") {
								for (int g = 3; g < item.Length; g++) {
									string key = item[1] + "*" + item[g];

									if (!groups.ContainsKey(key)) {
										groups.Add(key, item[1]);
									}
								}
							} else {
								for (int g = 3; g < item.Length; g++) {
									string key = item[1] + "*" + item[g];
									if (groups.ContainsKey(key)) {
										groups.Remove(key);
									}
								}
							}

						} else {
							// All users ----
							if (item[0] == "Y") {
								// A non-group entry uses the verb plus two asterisks as its key.
								// Its removal branch below drops every key holding the verb, group
								// keys included.
								string key = item[1] + "**";

								if (!groups.ContainsKey(key)) {
									groups.Add(key, item[1]);
								}
							} else {
								// Remove prev. subscriptions for verb
								string[] keys = new string[groups.Count];
								// Keys are copied first because entries cannot be removed from a
								// Dictionary while its key collection is being enumerated.
								groups.Keys.CopyTo(keys,0);
								foreach (string k in keys) {
									if (groups[k] == item[1]) {
										groups.Remove(k);
									}
								}
							}
						}
					}
				}
				// Several keys can hold the same verb, so the values are deduplicated before being
				// copied to the result.
				StringCollection sc = new StringCollection();
				foreach (KeyValuePair<string, string> g in groups) {
					if (!sc.Contains(g.Value)) {
						sc.Add(g.Value);
					}
				}

				string[] allowedVerbs = new string[sc.Count];
				sc.CopyTo(allowedVerbs, 0);
				return allowedVerbs;
			}
			return null;
		}

	}
}
