/*
 * Holds the allow and deny rules of one directory's authorization.config. The collection itself
 * carries the top-level rules, and Locations maps normalized sub-paths to their own rule lists.
 * Load parses the BXConfig XML through LoadSection, and Save writes it back through SaveSection.
 * The parameterless Save reuses the path remembered by the last successful Load or Save.
 * PlaceAllAndNotAuthorizedFirst and RemoveEmptyLocations reshape the lists, and the static
 * IsRoleRuleDefined resolves a path to one file and scans it for a role.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using Nordenex.Configuration;
using Nordenex.IO;

namespace Nordenex.Security
{
	/// <summary>
	/// Набор правил доступа, хранящийся в файле authorization.config каталога
	/// </summary>
	public class BXAuthorizationFile : Collection<BXAuthorizationRule>
	{
		private string _Path = "";
		/// <summary>
		/// Stays true until Load finds a file or Save runs. While it is true, the parameterless
		/// Save refuses to write because no path is known.
		/// </summary>
		private bool _NewlyCreated = true;
		/// <summary>
		/// Keys are ordered by BXPathComparer, which also decides when two keys are the same. Save
		/// writes the location elements in this order.
		/// </summary>
		private SortedDictionary<string, Collection<BXAuthorizationRule>> _Locations =
			new SortedDictionary<string, Collection<BXAuthorizationRule>>(BXPathComparer.Instance);

		public BXAuthorizationFile()
		{
		}

		public bool IsNewlyCreated
		{
			get { return _NewlyCreated; }
		}

		/// <summary>
		/// Правила для вложенных путей
		/// </summary>
		public SortedDictionary<string, Collection<BXAuthorizationRule>> Locations
		{
			get { return _Locations; }
		}

		private void LoadSection(XmlNode node, Collection<BXAuthorizationRule> rulesCollection)
		{
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.Name == "authorization")
				{
					foreach (XmlNode ruleNode in child.ChildNodes)
					{
						// Only allow and deny children become rules. Other nodes, including
						// comments, are skipped.
						if (ruleNode.Name != "allow" && ruleNode.Name != "deny")
							continue;

						BXAuthorizationRule rule = new BXAuthorizationRule(ruleNode.Name == "allow");

						XmlAttribute attr = ruleNode.Attributes["type"];
						if (attr != null)
							rule.Type = attr.Value;

						attr = ruleNode.Attributes["users"];
						if (attr != null)
							rule.AddUsers(attr.Value.Split(','));

						attr = ruleNode.Attributes["roles"];
						if (attr != null)
							rule.AddRoles(attr.Value.Split(','));

						rulesCollection.Add(rule);
					}
				}
				else if (child.Name == "location" && ReferenceEquals(rulesCollection, this))
				{
					XmlAttribute pathAttr = child.Attributes["path"];
					if (pathAttr == null || string.IsNullOrEmpty(pathAttr.Value))
						continue;

					// The path is normalized before it is used as the key, so equivalent spellings
					// collect into one entry.
					pathAttr.Value = BXPath.NormalizePathPart(pathAttr.Value);
					if (!_Locations.ContainsKey(pathAttr.Value))
						_Locations[pathAttr.Value] = new Collection<BXAuthorizationRule>();

					LoadSection(child, _Locations[pathAttr.Value]);
				}
			}
		}

		private void SaveSection(XmlDocument doc, XmlNode node, Collection<BXAuthorizationRule> rulesCollection)
		{
			XmlElement authorization = doc.CreateElement("authorization");

			foreach (BXAuthorizationRule rule in rulesCollection)
			{
				XmlElement ruleElement = doc.CreateElement(rule.Allow ? "allow" : "deny");
				// type is always written, as an empty string if unset. users and roles are written
				// only when non-empty and are joined with commas, mirroring the Split in
				// LoadSection.
				ruleElement.SetAttribute("type", rule.Type);

				if (rule.Users.Count > 0)
					ruleElement.SetAttribute("users", string.Join(",", rule.Users));

				if (rule.Roles.Count > 0)
					ruleElement.SetAttribute("roles", string.Join(",", rule.Roles));

				authorization.AppendChild(ruleElement);
			}

			node.AppendChild(authorization);
		}

		/// <summary>
		/// Moves every "*" and "?" user out of the existing rules into new one-user rules placed at
		/// the front, with the "*" rules first and each group kept in its original order. A rule
		/// left with no users and no roles is removed. Example: [deny users="a,*", allow users="?"]
		/// becomes [deny "*", allow "?", deny "a"].
		/// </summary>
		private void PlaceFirst(Collection<BXAuthorizationRule> rules)
		{
			List<BXAuthorizationRule> emptied = new List<BXAuthorizationRule>();
			List<BXAuthorizationRule> leading = new List<BXAuthorizationRule>();

			foreach (BXAuthorizationRule rule in rules)
			{
				if (!rule.ApplyToAllUsers)
					continue;

				BXAuthorizationRule allRule = new BXAuthorizationRule(rule.Allow);
				allRule.Users.Add("*");
				allRule.Type = rule.Type;
				// Loops because Users may hold "*" more than once, and each Remove call drops only
				// one occurrence.
				while (rule.Users.Remove("*"))
				{
				}
				leading.Add(allRule);

				if (rule.Users.Count == 0 && rule.Roles.Count == 0)
					emptied.Add(rule);
			}

			foreach (BXAuthorizationRule rule in rules)
			{
				if (!rule.ApplyToNonAuthorized)
					continue;

				BXAuthorizationRule anonymousRule = new BXAuthorizationRule(rule.Allow);
				anonymousRule.Users.Add("?");
				anonymousRule.Type = rule.Type;
				while (rule.Users.Remove("?"))
				{
				}
				leading.Add(anonymousRule);

				if (rule.Users.Count == 0 && rule.Roles.Count == 0)
					emptied.Add(rule);
			}

			// Removal waits until both passes finish, because those loops enumerate rules and the
			// collection cannot change during its own enumeration.
			foreach (BXAuthorizationRule rule in emptied)
				rules.Remove(rule);

			// Inserting at index i keeps the leading rules in their collected order at the head of
			// the list.
			for (int i = 0; i < leading.Count; i++)
				rules.Insert(i, leading[i]);
		}

		/// <summary>
		/// Загружает правила из файла authorization.config указанного каталога
		/// </summary>
		public bool Load(string path)
		{
			if (path == null)
				return false;

			path = BXPath.NormalizePath(path);
			string fileName = BXPath.ToPhysicalPath(BXPath.Combine(path, "authorization.config"));
			// A null path, or a directory without the file, returns false and leaves the current
			// rules, locations and path unchanged.
			if (!File.Exists(fileName))
				return false;

			// The old contents are discarded before parsing. A malformed file or a wrong root
			// element therefore leaves the object empty rather than holding the previous rules.
			_NewlyCreated = false;
			Clear();
			_Locations = new SortedDictionary<string, Collection<BXAuthorizationRule>>(BXPathComparer.Instance);
			_Path = path;

			XmlDocument doc = new XmlDocument();
			// A null resolver stops the parser from fetching external resources referenced by the
			// document.
			doc.XmlResolver = null;
			doc.Load(fileName);

			XmlElement root = doc.DocumentElement;
			if (root.Name != "BXConfig")
				throw new XmlException(string.Format("Bad structure of authorization file at {0}", path));

			LoadSection(root, this);
			return true;
		}

		/// <summary>
		/// Сохраняет правила в файл authorization.config указанного каталога
		/// </summary>
		public bool Save(string path)
		{
			if (path == null)
				return false;

			path = BXPath.ToVirtualRelativePath(path);
			// The converted path is remembered so that a later parameterless Save writes to the
			// same place.
			_Path = path;
			_NewlyCreated = false;
			string fileName = BXPath.MapPath(BXPath.Combine(path, "authorization.config"));

			XmlDocument doc = new XmlDocument();
			XmlDeclaration declaration = doc.CreateXmlDeclaration("1.0", BXConfigurationUtility.DefaultEncoding.WebName, null);
			XmlElement root = doc.CreateElement("BXConfig");
			doc.AppendChild(declaration);
			doc.AppendChild(root);

			// Location elements are written first, in key order, and the root authorization
			// element follows them.
			foreach (KeyValuePair<string, Collection<BXAuthorizationRule>> location in _Locations)
			{
				XmlElement locationElement = doc.CreateElement("location");
				locationElement.SetAttribute("path", location.Key);
				SaveSection(doc, locationElement, location.Value);
				root.AppendChild(locationElement);
			}

			SaveSection(doc, root, this);

			// Attributes of an existing file, such as read-only, are cleared for the write and
			// restored afterwards.
			FileAttributes attributes = FileAttributes.Normal;
			bool exists = File.Exists(fileName);
			if (exists)
			{
				attributes = File.GetAttributes(fileName);
				File.SetAttributes(fileName, FileAttributes.Normal);
			}

			doc.Save(fileName);

			if (exists)
				File.SetAttributes(fileName, attributes);

			return true;
		}

		public bool Save()
		{
			if (_NewlyCreated)
				return false;

			return Save(_Path);
		}

		/// <summary>
		/// Переносит правила для всех и для неавторизованных пользователей в начало списков
		/// </summary>
		public void PlaceAllAndNotAuthorizedFirst()
		{
			PlaceFirst(this);
			foreach (Collection<BXAuthorizationRule> rules in _Locations.Values)
				PlaceFirst(rules);
		}

		public void RemoveEmptyLocations()
		{
			List<string> emptyKeys = new List<string>();
			// Keys are collected first because removing entries from the SortedDictionary while
			// enumerating it would throw.
			foreach (KeyValuePair<string, Collection<BXAuthorizationRule>> location in _Locations)
			{
				if (location.Value.Count == 0)
					emptyKeys.Add(location.Key);
			}

			foreach (string key in emptyKeys)
				_Locations.Remove(key);
		}

		/// <summary>
		/// Проверяет, задано ли для пути правило для роли; в allow возвращается последнее найденное значение
		/// </summary>
		public static bool IsRoleRuleDefined(string path, string role, ref bool allow, Dictionary<string, BXAuthorizationFile> authFileCache)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			if (role == null)
				throw new ArgumentNullException("role");

			path = BXPath.NormalizePath(path);
			string directory = string.Empty;
			string location = string.Empty;
			// BXPath.BreakExistingPath splits the path into a directory and a location under it.
			// When it reports failure, the role counts as undefined.
			if (!BXPath.BreakExistingPath(path, ref directory, ref location))
				return false;

			BXAuthorizationFile file;
			// With a cache, each directory is loaded once per cache. A directory without a config
			// file is cached as an empty file, whose lookups return false.
			if (authFileCache != null)
			{
				if (!authFileCache.ContainsKey(directory))
				{
					file = new BXAuthorizationFile();
					file.Load(directory);
					authFileCache.Add(directory, file);
				}
				else
					file = authFileCache[directory];
			}
			else
			{
				file = new BXAuthorizationFile();
				file.Load(directory);
			}

			Collection<BXAuthorizationRule> rules = null;
			// An empty location means the directory itself, so the top-level rules are used.
			if (string.IsNullOrEmpty(location))
				rules = file;
			else if (file.Locations.ContainsKey(location))
				rules = file.Locations[location];

			if (rules == null)
				return false;

			bool found = false;
			// Every rule is scanned and allow is overwritten on each match, so the last match
			// wins. Example: [allow roles="A", deny roles="A"] sets allow to false and returns
			// true. With no match, allow keeps the caller's value. Role names compare exactly, so
			// case and surrounding spaces matter.
			foreach (BXAuthorizationRule rule in rules)
			{
				if (rule.Roles.Contains(role))
				{
					found = true;
					allow = rule.Allow;
				}
			}

			return found;
		}

		public static bool IsRoleRuleDefined(string path, string role, ref bool allow)
		{
			return IsRoleRuleDefined(path, role, ref allow, null);
		}
	}

	/// <summary>
	/// Правило доступа (разрешение или запрет) для пользователей и ролей
	/// </summary>
	public class BXAuthorizationRule
	{
		private bool _Allow;
		private string _Type = string.Empty;
		private Collection<string> _Users = new Collection<string>();
		private Collection<string> _Roles = new Collection<string>();

		public BXAuthorizationRule(bool allow)
		{
			_Allow = allow;
		}

		public bool Allow
		{
			get { return _Allow; }
			set { _Allow = value; }
		}

		public string Type
		{
			get { return _Type; }
			set
			{
				// Null is turned into an empty string, so Type never returns null.
				if (value == null)
					value = string.Empty;
				_Type = value;
			}
		}

		public Collection<string> Users
		{
			get { return _Users; }
		}

		public Collection<string> Roles
		{
			get { return _Roles; }
		}

		/// <summary>
		/// True while any user entry is exactly "*". PlaceFirst relies on this, and on
		/// ApplyToNonAuthorized for "?", to find the rules it splits.
		/// </summary>
		public bool ApplyToAllUsers
		{
			get { return _Users.Contains("*"); }
		}

		public bool ApplyToNonAuthorized
		{
			get { return _Users.Contains("?"); }
		}

		public void AddUsers(string[] users)
		{
			if (users == null)
				return;

			foreach (string user in users)
				_Users.Add(user);
		}

		public void AddRoles(string[] roles)
		{
			if (roles == null)
				return;

			foreach (string role in roles)
				_Roles.Add(role);
		}
	}
}
