/*
 * Decides which file operations a principal may perform on a path by reading the
 * authorization.config file in each folder along that path, and edits those rules role by role.
 * Parsed rules are cached in the static rules map, keyed by folder prefix. Each cached file has a
 * BXPathWatcher in cacheDependencies, so a changed file is read again on the next query; both maps
 * are changed under lockObject and emptied by Clear. GetUserOperations and GetOperationRoles walk
 * the path from the root down, so rules in deeper folders are applied later and can undo those of
 * their ancestors. GetGlobalRights runs the same walk for a role through fake principals, the
 * local-rights methods read or rewrite one config file through BXAuthorizationFile, and
 * BuildAuthorizationState walks the physical folder tree to gather every role rule.
 */
namespace Nordenex.Security
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Diagnostics;
	using System.IO;
	using System.Security.Principal;
	using System.Text;
	using System.Web;
	using System.Web.Security;
	using System.Web.Caching;
	using System.Xml;

	using Nordenex;
	using Nordenex.Diagnostics;
	using Nordenex.IO;
	using Nordenex.Services;
	using Nordenex.DataTypes;

	public static class BXFileAuthorizationManager
	{

		/// <summary>
		/// Identity for the fake principals: only IsAuthenticated carries information, while Name
		/// and AuthenticationType are empty strings.
		/// </summary>
		private class BXFakeIdentity : IIdentity
		{
			private bool _Authenticated;
			public BXFakeIdentity(bool authenticated)
			{
				_Authenticated = authenticated;
			}

			#region IIdentity Members

			public string AuthenticationType
			{
				get { return string.Empty; }
			}

			public bool IsAuthenticated
			{
				get { return _Authenticated; }
			}

			public string Name
			{
				get { return string.Empty;}
			}

			#endregion
		}

		/// <summary>
		/// Principal holding one named role, so rules can be evaluated as if a user of that role
		/// were asking; whether its identity counts as authenticated follows the constructor
		/// argument.
		/// </summary>
		private class BXFakeRolePrincipal : IPrincipal
		{
			private IIdentity _Identity;
			private string _Role;
			private bool includeSubRoles;

			/// <summary>
			/// Sub-roles of _Role, fetched on the first sub-role check and reused by later IsInRole
			/// calls on the same instance.
			/// </summary>
			private BXRoleCollection roles;

			public BXFakeRolePrincipal(string role, bool authenticated, bool includeSubRoles)
			{
				_Role = role;
				this.includeSubRoles = includeSubRoles;
				_Identity = new BXFakeIdentity(authenticated);
			}

			#region IPrincipal Members

			public IIdentity Identity
			{
				get	{return _Identity;}
			}

			public bool IsInRole(string role)
			{
				// Role names match ignoring case, so "Admins" and "admins" count as the same role
				// here.
				if(string.Equals(_Role, role, StringComparison.InvariantCultureIgnoreCase))
				{
					return true;
				}

				else if(includeSubRoles)
				{
					// With sub-roles on, the guest and user roles always count as held; any other
					// role is held only if it is among the sub-roles of _Role.
					BXRole r = BXRoleManager.GetRole(role);
					if(r.RoleId == BXAuthorizationManager.GuestRoleId || r.RoleId == BXAuthorizationManager.UserRoleId)
					{
						return true;
					}

					if(roles == null)
					{
						roles = BXRoleManager.GetRole(_Role).GetSubRoles();
					}
					return roles.Exists(
						delegate(BXRole item)
						{
							return item.RoleId == r.RoleId;
						});
				}

				return false;
			}

			#endregion
		}

		/// <summary>
		/// Principal with no roles: IsInRole is false for every role, so no role-based match can
		/// hold for it, and only its authenticated flag differs between uses.
		/// </summary>
		private class BXFakeRolelessPrincipal : IPrincipal
		{
			private IIdentity _Identity;

			public BXFakeRolelessPrincipal(bool authenticated)
			{
				_Identity = new BXFakeIdentity(authenticated);
			}

			#region IPrincipal Members

			public IIdentity Identity
			{
				get {return _Identity; }
			}

			public bool IsInRole(string role)
			{
				return false;
			}

			#endregion
		}

		/// <summary>
		/// Watchers keyed by the physical path of each loaded authorization.config, compared
		/// ignoring case; LoadFile consults them to tell whether its cached rules are stale.
		/// </summary>
		private static Dictionary<string, BXPathWatcher> cacheDependencies = new Dictionary<string, BXPathWatcher>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Parsed rules keyed by the virtual path prefix passed to LoadFile, using the default
		/// case-sensitive comparer; each inner map goes from a location path (empty string for the
		/// folder itself) to its allow and deny elements in file order.
		/// </summary>
		private static Dictionary<string, SortedDictionary<string, List<BXAuthorizationConfigElement>>> rules = new Dictionary<string,SortedDictionary<string, List<BXAuthorizationConfigElement>>>();
		/// <summary>
		/// Orders the location keys inside each folder's map, which fixes the order in which
		/// GetUserOperations and GetOperationRoles apply them.
		/// </summary>
		private static BXRulePathComparer comparer = new BXRulePathComparer();
		private static object lockObject = new object();
		/// <summary>
		/// A private object instance used as the HttpContext.Items key cannot clash with any string
		/// key used elsewhere.
		/// </summary>
		private static object FakePrincipalCacheKey = new object();

		/// <summary>
		/// After this, the next query parses every config file again.
		/// </summary>
		public static void Clear()
		{
			lock(lockObject)
			{
				// Для того, чтобы corresponding BXPathWatcher'ы удалились как managed object, это делать необходимо именно так.
				foreach(KeyValuePair<string, BXPathWatcher> kvp in cacheDependencies)
				{
					kvp.Value.Dispose();
				}
				cacheDependencies.Clear();
				rules.Clear();
			}
		}

		/// <summary>
		/// Writes every cached rule, grouped by folder and location, to BXDump under the promt
		/// heading; it reads rules without taking lockObject.
		/// </summary>
		private static void DumpRules(string promt)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(promt);
			sb.AppendLine("");

			foreach (KeyValuePair<string, SortedDictionary<string, List<BXAuthorizationConfigElement>>> loc in rules) {
				sb.AppendLine(loc.Key + " = ");
				foreach (KeyValuePair<string, List<BXAuthorizationConfigElement>> path in loc.Value) {
					sb.AppendLine("\t" + path.Key + " = ");
					foreach (BXAuthorizationConfigElement rule in path.Value) {
						sb.AppendLine("\t\tAction=" + rule.Action + "; Type=" + rule.Type + "; RolesString=" + rule.RolesString + "; UsersString=" + rule.UsersString + "; ");
					}
				}
			}

			sb.AppendLine("-------------------------------------------------------------");
			sb.AppendLine("");

			BXDump.ToFile(sb.ToString());
		}

		/// <summary>
		/// Overwrites authorization.config in the folder given by path, after mapping that folder
		/// to its physical location.
		/// </summary>
		public static void SaveXml(string path, XmlDocument doc) {
			string physicalFileName = BXPath.ToPhysicalPath(BXPath.Combine(path, "authorization.config"));
			doc.Save(physicalFileName);
		}

		/// <summary>
		/// Reads authorization.config from the folder given by path into a new XmlDocument;
		/// XmlDocument.Load throws if the file is absent or is not well-formed XML.
		/// </summary>
		public static XmlDocument LoadXml(string path) {
			string physicalFileName = BXPath.ToPhysicalPath(BXPath.Combine(path, "authorization.config"));
			XmlDocument doc = new XmlDocument();
			doc.Load(physicalFileName);
			return doc;
		}

		/// <summary>
		/// An authenticated user whose id is 1 passes every check; anyone else needs operation,
		/// compared ignoring case, among the operations GetUserOperations returns for the same file
		/// and verb.
		/// </summary>
		public static bool IsUserCanOperateFile(string fileName, IPrincipal user, string verb, string operation)
		{
			// суперадмин может все
			BXIdentity nordenexIdentity = user.Identity as BXIdentity;
			if (nordenexIdentity != null && nordenexIdentity.IsAuthenticated && nordenexIdentity.Id == 1)
			{
				return true;
			}

			string[] operations = GetUserOperations(fileName, user, verb);
			foreach (string op in operations)
			{
				if (string.Equals(op, operation, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Возвращает список операций, доступных текущему пользователю для заданного файла
		/// </summary>
		/// <remarks>
		/// Проверяет иерархию каталогов файла.
		/// </remarks>
		/// <param name="fileName">полный путь к файлу (виртуальный или физический существующий);
		/// null не допустим.</param>
		/// <param name="verb">тип http запроса к файлу</param>
		/// <param name="user">Пользователь</param>
		public static string[] GetUserOperations(string fileName, IPrincipal user, string verb)
		{
			if (fileName == null)
				throw new ArgumentNullException("fileName");

			// A null user gets no operations rather than an error.
			if (user == null)
				return new string[0];

			// Строим сохраняющие порядок доступы.
			Dictionary<string, string> dictResult = new Dictionary<string, string>();

			fileName = BXPath.ToVirtualRelativePath(fileName);
			// For a relative path docs/news/a.aspx the loop visits docs, docs/news and
			// docs/news/a.aspx and loads a config for each; where no config exists under that
			// prefix, LoadFile stores an empty map, so the rules lookup below still finds the key.
			string[] parts = fileName.Split(BXPath.AltDirectorySeparatorChar);
			string tmpFilePath = "";
			foreach(string p in parts)
			{
				tmpFilePath = BXPath.Combine(tmpFilePath, p);

				// загружаем правила для этого файла;
				// правила могут быть уже загруженными, если мы вычисляли для папки до этого.
				// The load and the lookup run under the lock, so a reload or Clear on another thread
				// cannot come between them.
				SortedDictionary<string, List<BXAuthorizationConfigElement>> locations;
				lock (lockObject)
				{
					LoadFile(tmpFilePath);
					locations = rules[tmpFilePath];
				}

				// возьмем все директивы, подходящие для location (если location - та же директория, то все директивы).
				foreach(KeyValuePair<string, List<BXAuthorizationConfigElement>> kvp in locations)
				{
					// A location applies when its key is empty (the folder itself), when it names
					// exactly the requested path, or when it names a folder containing it. In
					// folder docs, location news matches docs/news and docs/news/a.aspx but not
					// docs/newsletter.aspx, because the prefix test appends a separator.
					if (!string.IsNullOrEmpty(kvp.Key))
					{
						if(!fileName.Equals(BXPath.Combine(tmpFilePath, kvp.Key), StringComparison.InvariantCultureIgnoreCase))
						{
							if (!fileName.StartsWith(BXPath.Combine(tmpFilePath, kvp.Key) + BXPath.AltDirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
								continue;
						}
					}

					// узнаем, может ли текущий пользователь выполнять данный запрос согласно этим директивам
					GetUserAccessType(kvp.Value, user, verb, dictResult);
				}
			}

			// Преобразуем доступы в массив, сохраняя порядок добавления доступов.
			List<string> keys = new List<string>();
			// Several keys can map to one operation (one per role plus a "**" key), so each
			// operation value is kept once.
			foreach(KeyValuePair<string, string> kvp in dictResult)
			{
				if (!keys.Contains(kvp.Value)) {
					keys.Add(kvp.Value);
				}
			}
			string[] result = new string[keys.Count];
			keys.CopyTo(result, 0);

			return result;
		}

		/// <summary>
		/// Lists the roles left allowed the given operation type on the file, applying allow and
		/// deny rules from the root down; only each rule's Roles count, while its users and verbs
		/// are ignored.
		/// </summary>
		public static string[] GetOperationRoles(string fileName, string operation)
		{
			if (fileName == null)
				throw new ArgumentNullException("fileName");
			if (operation == null)
				throw new ArgumentNullException("operation");

			BXParamsBag<string> roles = new BXParamsBag<string>();

			fileName = BXPath.ToVirtualRelativePath(fileName);
			string[] parts = fileName.Split(BXPath.AltDirectorySeparatorChar);
			string tmpFilePath = String.Empty;
			foreach(string p in parts)
			{
				tmpFilePath = BXPath.Combine(tmpFilePath, p);

				// загружаем правила для этого файла;
				// правила могут быть уже загруженными, если мы вычисляли для папки до этого.
				// The load and the lookup run under the lock, so a reload or Clear on another thread
				// cannot come between them.
				SortedDictionary<string, List<BXAuthorizationConfigElement>> locations;
				lock (lockObject)
				{
					LoadFile(tmpFilePath);
					locations = rules[tmpFilePath];
				}

				// возьмем все директивы, подходящие для location (если location - та же директория, то все директивы).
				foreach(KeyValuePair<string, List<BXAuthorizationConfigElement>> kvp in locations)
				{
					if (!string.IsNullOrEmpty(kvp.Key))
					{
						if(!fileName.Equals(BXPath.Combine(tmpFilePath, kvp.Key), StringComparison.InvariantCultureIgnoreCase))
						{
							if (!fileName.StartsWith(BXPath.Combine(tmpFilePath, kvp.Key) + BXPath.AltDirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
								continue;
						}
					}

					// Example: the root allows View to Admins and Editors, and a rule in docs
					// denies View to Editors; for docs/a.aspx Editors is added and then removed,
					// leaving Admins. Type matching ignores case.
					foreach (BXAuthorizationConfigElement rule in kvp.Value)
					{
						if (string.Equals(rule.Type, operation, StringComparison.InvariantCultureIgnoreCase))
						{
							if (rule.Action == BXAuthorizationConfigAction.Allow)
							{
								foreach (string role in rule.Roles)
								{
									if (!roles.ContainsKey(role))
									{
										roles.Add(role, role);
									}
								}
							}
							else
							{
								foreach (string role in rule.Roles)
								{
									roles.Remove(role);
								}
							}
						}
					}
				}
			}

			// roles is keyed by role name, so a role allowed at several levels appears once.
			string[] result = new string[roles.Count];
			roles.Values.CopyTo(result, 0);
			return result;
		}

		/// <summary>
		/// Применяет правила из списка к пользователю.
		/// Добавляет разрешенные операции в словарь и удаляет из него запрещенные.
		/// </summary>
		/// <param name="elemList"></param>
		/// <param name="user"></param>
		/// <param name="verb"></param>
		/// <param name="dict"></param>
		private static void GetUserAccessType(List<BXAuthorizationConfigElement> elemList, IPrincipal user, string verb, Dictionary<string, string> dict)
		{
			if(user != null)
			{
				foreach (BXAuthorizationConfigElement rule in elemList)
				{
					// узнаем, может ли текущий пользователь выполнять данный запрос согласно этим значениям
					string[] res = rule.GetUserAccessType(user, verb);
					// Null results are skipped. Otherwise res[1] names the operation, res[0] equal
					// to "Y" adds it and anything else removes it, and res[2] equal to "G" marks a
					// role-based result whose entries from index 3 become separate keys.
					if (res != null)
					{
						// для групп
						if(res[2] == "G")
						{
							if(res[0] == "Y")
							{
								// Example: res {"Y","View","G","Admins","Editors"} adds keys
								// View*Admins and View*Editors, both with value View; a later "G"
								// deny naming Admins removes only View*Admins, so View survives
								// through Editors.
								for(int i=3; i<res.Length; i++)
								{
									string ind = res[1] + "*" + res[i];
									if(!dict.ContainsKey(ind))
									{
										dict.Add(ind, res[1]);
									}
								}
							}
							else
							{
								for(int i=3; i<res.Length; i++)
								{
									string ind = res[1] + "*" + res[i];
									if(dict.ContainsKey(ind))
									{
										dict.Remove(ind);
									}
								}
							}
						}
						else
						{
							// для остальных пользователей
							if(res[0] == "Y")
							{
								// A non-group allow uses one key per operation, the operation name
								// followed by "**".
								string ind = res[1] + "**";
								if(!dict.ContainsKey(ind))
								{
									dict.Add(ind, res[1]);
								}
							}
							else
							{
								// A non-group deny removes every key whose value is this
								// operation, group keys included, so it cancels all earlier allows
								// of it. Keys are copied first because the dictionary cannot
								// change while it is being enumerated.
								string[] keys = new string[dict.Count];
								dict.Keys.CopyTo(keys, 0);
								foreach(string k in keys)
								{
									// если действие запрещено - удаляем правило
									if(dict[k] == res[1])
									{
										dict.Remove(k);
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Загружает правила authorization.config для указанного пути, если они еще не загружены или файл изменился.
		/// </summary>
		/// <param name="path"></param>
		private static void LoadFile(string path)
		{
			// path is a virtual prefix, and the config is looked for as authorization.config
			// inside it even when the prefix is a file name.
			string fullPath = BXPath.ToPhysicalPath(BXPath.Combine(path, "authorization.config"));

			BXPathWatcher watcher = null;
			if (cacheDependencies.ContainsKey(fullPath))
				watcher = cacheDependencies[fullPath];

			// The early return needs both an unchanged watcher and cached rules. No watcher is
			// created for a missing file, so each call checks the disk again and stores a fresh
			// empty map.
			if (watcher != null && !watcher.HasChanged)
			{
				// Если файл не менялся и правила уже загружены, ничего не делаем.
				if (rules.ContainsKey(path))
					return;
			}

			SortedDictionary<string, List<BXAuthorizationConfigElement>> results = 
				new SortedDictionary<string, List<BXAuthorizationConfigElement>>(comparer);

			if (System.IO.File.Exists(fullPath))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(fullPath);
				XmlElement root = doc.DocumentElement;
				// The root must be BXConfig, and its children may only be authorization or
				// location, otherwise XmlException is thrown; these name checks are
				// case-sensitive.
				if (string.Compare(root.Name, "BXConfig") != 0)
					throw new XmlException(string.Format("Bad structure of config file: {0}", fullPath));

				foreach (XmlNode node in root.ChildNodes)
				{
					if (string.Compare(node.Name, "authorization") == 0)
					{
						foreach (XmlNode rule in node.ChildNodes)
						{
							BXAuthorizationConfigAction action;

							// At folder level, children other than allow and deny are skipped.
							if (string.Compare(rule.Name, "allow") == 0)
								action = BXAuthorizationConfigAction.Allow;
							else if (string.Compare(rule.Name, "deny") == 0)
								action = BXAuthorizationConfigAction.Deny;
							else
								continue;

							// Attributes missing from the element leave whatever defaults
							// BXAuthorizationConfigElement has.
							BXAuthorizationConfigElement element = new BXAuthorizationConfigElement(action);
							XmlAttributeCollection attributes = rule.Attributes;

							XmlAttribute type = (XmlAttribute)attributes.GetNamedItem("type");
							if (type != null)
								element.Type = type.Value;

							XmlAttribute roles = (XmlAttribute)attributes.GetNamedItem("roles");
							if (roles != null)
								element.RolesString = roles.Value;

							XmlAttribute users = (XmlAttribute)attributes.GetNamedItem("users");
							if (users != null)
								element.UsersString = users.Value;

							XmlAttribute verbs = (XmlAttribute)attributes.GetNamedItem("verbs");
							if (verbs != null)
								element.VerbsString = verbs.Value;

							// Добавляем правило к исходной директории.
							if (!results.ContainsKey(string.Empty))
								results.Add(string.Empty, new List<BXAuthorizationConfigElement>());
							results[string.Empty].Add(element);
						}
					}
					else if (string.Compare(node.Name, "location") == 0)
					{
						XmlAttributeCollection attributes = node.Attributes;
						XmlAttribute pathAttribute = (XmlAttribute)attributes.GetNamedItem("path");
						string locationPath = pathAttribute.Value;
						// Location paths are normalized so GetUserOperations can combine them with
						// the folder prefix; a null or empty result becomes the folder's own key.
						locationPath = BXPath.NormalizePathPart(locationPath);
						if (string.IsNullOrEmpty(locationPath))
							locationPath = string.Empty;

						foreach (XmlNode authorization in node.ChildNodes)
						{
							if (string.Compare(authorization.Name, "authorization") != 0)
								throw new XmlException(string.Format("Bad structure of config file: {0}", fullPath));

							foreach (XmlNode rule in authorization.ChildNodes)
							{
								BXAuthorizationConfigAction action;

								// Inside a location, every child that is not allow is read as
								// deny, whereas the folder level skips unknown children.
								if (string.Compare(rule.Name, "allow") == 0)
									action = BXAuthorizationConfigAction.Allow;
								else
									action = BXAuthorizationConfigAction.Deny;

								BXAuthorizationConfigElement element = new BXAuthorizationConfigElement(action);
								XmlAttributeCollection attributesRule = rule.Attributes;

								XmlAttribute type = (XmlAttribute)attributesRule.GetNamedItem("type");
								if (type != null)
									element.Type = type.Value;

								XmlAttribute roles = (XmlAttribute)attributesRule.GetNamedItem("roles");
								if (roles != null)
									element.RolesString = roles.Value;

								XmlAttribute users = (XmlAttribute)attributesRule.GetNamedItem("users");
								if (users != null)
									element.UsersString = users.Value;

								XmlAttribute verbs = (XmlAttribute)attributesRule.GetNamedItem("verbs");
								if (verbs != null)
									element.VerbsString = verbs.Value;


								if (!results.ContainsKey(locationPath))
									results.Add(locationPath, new List<BXAuthorizationConfigElement>());

								// Добавляем правило к заданному locationPath.
								results[locationPath].Add(element);
							}
						}
					}
					else
					{
						throw new XmlException(string.Format("Bad structure of config file: {0}", fullPath));
					}
				}

				// The watcher is replaced only after the whole file has parsed, so if parsing
				// throws, the earlier rules and watcher stay as they were; the old watcher is
				// disposed before a new one is made for the same file.
				lock (lockObject)
				{
					// удалим существующий
					if (cacheDependencies.ContainsKey(fullPath))
					{
						BXPathWatcher fileWatcher = cacheDependencies[fullPath];
						cacheDependencies.Remove(fullPath);
						fileWatcher.Dispose();
						fileWatcher = null;
					}

					watcher = null;
					cacheDependencies[fullPath] = new BXPathWatcher(fullPath);
				}
			}

			lock (lockObject)
			{
				// The map is stored even when the file is absent, so callers can index rules[path]
				// right after LoadFile.
				rules[path] = results;
			}
		}

		/// <summary>
		/// Same as the full overload with sub-roles off and no per-request caching.
		/// </summary>
		public static string[] GetGlobalRights(string path, string role) {
			return GetGlobalRights(path, role, false, false);
		}

		/// <summary>
		/// role "*" is evaluated as an authenticated principal with no roles and "?" as an
		/// unauthenticated one; any other value becomes an authenticated holder of that role. Rules
		/// are applied with an empty verb.
		/// </summary>
		public static string[] GetGlobalRights(string path, string role, bool includeSubRoles, bool cachePrincipalInContext)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			if (role == null)
				throw new ArgumentNullException("role");

			IPrincipal fakePrincipal;

			// When caching is on and a principal is already in HttpContext.Items, it is reused
			// whatever role is passed now, so every cached call within one request must concern
			// the same role and sub-role setting.
			if(cachePrincipalInContext &&
				HttpContext.Current != null && HttpContext.Current.Items.Contains(FakePrincipalCacheKey))
			{
				fakePrincipal = (IPrincipal)HttpContext.Current.Items[FakePrincipalCacheKey];
			}
			else
			{
				if(role == "*")
				{
					fakePrincipal = new BXFakeRolelessPrincipal(true);
				}
				else if(role == "?")
				{
					fakePrincipal = new BXFakeRolelessPrincipal(false);
				}
				else
				{
					fakePrincipal = new BXFakeRolePrincipal(role, true, includeSubRoles);
				}
			}

			// Without an HttpContext nothing is cached.
			if(cachePrincipalInContext && HttpContext.Current != null)
			{
				HttpContext.Current.Items[FakePrincipalCacheKey] = fakePrincipal;
			}

			return GetUserOperations(path, fakePrincipal, "");
		}

		/// <summary>
		/// Rights of role on the folder above path. For a folder path the last segment is cut off,
		/// so docs\news gives docs and docs gives the root (empty path); the root has no parent and
		/// yields no rights, and if BreakExistingPath returns a location, shortFilePath is used as
		/// it stands.
		/// </summary>
		public static string[] GetParentGlobalRights(string path, string role)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			if (role == null)
				throw new ArgumentNullException("role");

			// Если нельзя разобрать точно, то никогда не сможем разобрать и путь к родительской папке.
			path = BXPath.ToRelativePath(path);
			string shortFilePath = string.Empty;
			string shortDirectoryPath = string.Empty;
			// Paths that BreakExistingPath cannot split yield an empty array.
			if (!BXPath.BreakExistingPath(path, ref shortFilePath, ref shortDirectoryPath))
				return new string[0];
			
			// Если нам дали путь к папке, определим ее родительскую папку.
			if (string.IsNullOrEmpty(shortDirectoryPath))
			{
				if (string.IsNullOrEmpty(shortFilePath))
				{
					// Мы в корневой папке.
					return new string[0];
				}

				int index;
				if ((index = shortFilePath.LastIndexOf(Path.DirectorySeparatorChar)) == -1)
					shortFilePath = string.Empty;
				else
					shortFilePath = shortFilePath.Substring(0, index).Trim();
			}

			return GetGlobalRights(shortFilePath, role);
		}


		/// <summary>
		/// Returns only the rules written for role directly at path, with none inherited: the
		/// folder's own list when shortDirectoryPath is empty, otherwise that location's list. "?"
		/// and "*" are matched against rule users and any other role against rule roles; for each
		/// type the last matching rule wins.
		/// </summary>
		public static BXRulePair[] GetLocalRights(string path, string role, Dictionary<string,BXAuthorizationFile> authFileCache)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			if (role == null)
				throw new ArgumentNullException("role");

			// Если нельзя разобрать точно, то никогда не сможем разобрать.
			path = BXPath.ToRelativePath(path);
			bool isUser = role == "?" || role == "*";

			string shortFilePath = string.Empty;
			string shortDirectoryPath = string.Empty;
			if (!BXPath.BreakExistingPath(path, ref shortFilePath, ref shortDirectoryPath))
				return new BXRulePair[0];

			BXAuthorizationFile fileAuth;
			// authFileCache lets several calls share one parsed file; a file already in it is not
			// read again, so disk changes made later are not seen through that cache.
			if (authFileCache != null)
			{
				// Если мы задали хэш-таблицу на Load, то пользуемся ей вовсю.
				if (!authFileCache.ContainsKey(shortFilePath))
				{
					fileAuth = new BXAuthorizationFile();
					fileAuth.Load(shortFilePath);
					authFileCache.Add(shortFilePath, fileAuth);
				}
				else
				{
					fileAuth = authFileCache[shortFilePath];
				}
			}
			else
			{
				fileAuth = new BXAuthorizationFile();
				fileAuth.Load(shortFilePath);
			}

			Collection<BXAuthorizationRule> rulesCollection = null;
			if (string.IsNullOrEmpty(shortDirectoryPath))
			{
				rulesCollection = fileAuth;
			}
			else
			{
				if (fileAuth.Locations.ContainsKey(shortDirectoryPath))
					rulesCollection = fileAuth.Locations[shortDirectoryPath];
			}

			if (rulesCollection == null)
				return new BXRulePair[0];

			Dictionary<string, BXRulePair> typesAndRules = new Dictionary<string, BXRulePair>();
			foreach (BXAuthorizationRule rule in rulesCollection)
			{
				if ((!isUser && rule.Roles.Contains(role)) || (isUser && rule.Users.Contains(role)))
					typesAndRules[rule.Type] = new BXRulePair(rule.Type, rule.Allow);
			}

			BXRulePair[] pairs = new BXRulePair[typesAndRules.Count];
			typesAndRules.Values.CopyTo(pairs, 0);
			return pairs;
		}

		public static BXRulePair[] GetLocalRights(string path, string role)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			if (role == null)
				throw new ArgumentNullException("role");

			return GetLocalRights(path, role, null);
		}

		/// <summary>
		/// Leaves role with at most one rule of the given type at path: it removes role from every
		/// rule of that type, drops rules left with neither roles nor users, then, unless delete is
		/// set, appends a new rule for role alone. Example: with Allow View for Admins,Editors,
		/// setting Deny View for Editors leaves Allow View Admins and appends Deny View Editors.
		/// </summary>
		private static bool ModifyLocalRight(string path, string role, string type, bool delete, bool allow, Dictionary<string,BXAuthorizationFile> authFileCache, bool saveIfCache)
		{
			bool isUser = role == "?" || role == "*";

			// Если нельзя разобрать точно, то никогда не сможем узнать.
			path = BXPath.ToRelativePath(path);
			string shortFilePath = string.Empty;
			string shortDirectoryPath = string.Empty;
			if (!BXPath.BreakExistingPath(path, ref shortFilePath, ref shortDirectoryPath))
				return false;

			BXAuthorizationFile fileAuth;
			bool saveFile = true;
			if (authFileCache != null)
			{
				// Если мы активировали хэш-таблицу на Load, то пользуемся ей вовсю.
				saveFile = saveIfCache;
				if (!authFileCache.ContainsKey(shortFilePath))
				{
					fileAuth = new BXAuthorizationFile();
					fileAuth.Load(shortFilePath);
					authFileCache.Add(shortFilePath, fileAuth);
				}
				else
				{
					fileAuth = authFileCache[shortFilePath];
				}
			}
			else
			{
				fileAuth = new BXAuthorizationFile();
				fileAuth.Load(shortFilePath);
			}

			Collection<BXAuthorizationRule> rulesCollection;
			if (string.IsNullOrEmpty(shortDirectoryPath))
			{
				rulesCollection = fileAuth;
			}
			else
			{
				// A missing location is created, even when the call only deletes.
				if (!fileAuth.Locations.ContainsKey(shortDirectoryPath))
					fileAuth.Locations.Add(shortDirectoryPath, new Collection<BXAuthorizationRule>());
				rulesCollection = fileAuth.Locations[shortDirectoryPath];
			}

			List<BXAuthorizationRule> deletedRules = new List<BXAuthorizationRule>();
			foreach (BXAuthorizationRule rule in rulesCollection)
			{
				if (string.Equals(rule.Type, type, StringComparison.InvariantCultureIgnoreCase))
				{
					if ((!isUser && rule.Roles.Contains(role)) || (isUser && rule.Users.Contains(role)))
					{
						if (!isUser)
						{
							// The loop removes every copy of the role, not just the first.
							while (rule.Roles.Remove(role))
								;
						}
						else
						{
							while (rule.Users.Remove(role))
								;
						}

						if (rule.Roles.Count == 0 && rule.Users.Count == 0)
						{
							deletedRules.Add(rule);
						}
					}
				}
			}

			// Rules are removed after the loop because the collection cannot change while it is
			// being enumerated.
			foreach (BXAuthorizationRule rule in deletedRules)
			{
				rulesCollection.Remove(rule);
			}

			if (!delete)
			{
				BXAuthorizationRule newRule = new BXAuthorizationRule(allow);
				newRule.Type = type;
				if (!isUser)
				{
					newRule.Roles.Add(role);
				}
				else
				{
					newRule.Users.Add(role);
				}
				rulesCollection.Add(newRule);
			}

			// With a cache, saveIfCache decides whether to write now, and returning true unsaved
			// leaves the change only in the cached BXAuthorizationFile; without a cache the file
			// is always saved and Save's result is returned.
			return saveFile ? fileAuth.Save(shortFilePath) : true;
		}

		public static bool SetLocalRight(string path, string role, string type, bool allow, Dictionary<string,BXAuthorizationFile> authFileCache, bool saveIfCache)
		{
			if(path == null)
				throw new ArgumentNullException("path");
			if(role == null)
				throw new ArgumentNullException("role");
			if(type == null)
				throw new ArgumentNullException("type");

			return ModifyLocalRight(path, role, type, false, allow, authFileCache, saveIfCache);
		}

		public static bool SetLocalRight(string path, string role, string type, bool allow)
		{
			if(path == null)
				throw new ArgumentNullException("path");
			if(role == null)
				throw new ArgumentNullException("role");
			if(type == null)
				throw new ArgumentNullException("type");


			return ModifyLocalRight(path, role, type, false, allow, null, true);
		}

		public static bool DeleteLocalRight(string path, string role, string type, Dictionary<string,BXAuthorizationFile> authFileCache, bool saveIfCache)
		{
			if(path == null)
				throw new ArgumentNullException("path");
			if(role == null)
				throw new ArgumentNullException("role");
			if(type == null)
				throw new ArgumentNullException("type");


			// allow is passed as true but is read only when delete is false.
			return ModifyLocalRight(path, role, type, true, true, authFileCache, saveIfCache);
		}

		public static bool DeleteLocalRight(string path, string role, string type)
		{
			if(path == null)
				throw new ArgumentNullException("path");
			if(role == null)
				throw new ArgumentNullException("role");
			if(type == null)
				throw new ArgumentNullException("type");


			return ModifyLocalRight(path, role, type, true, true, null, true);
		}

		/// <summary>
		/// Looks up localized text for key FileActionType.&lt;actionType&gt; in module main; an
		/// empty actionType also throws ArgumentNullException.
		/// </summary>
		public static string GetActionTypeDisplayName(string actionType)
		{
			if (string.IsNullOrEmpty(actionType))
				throw new ArgumentNullException("actionType");
			return BXLoc.GetModuleMessage("main", string.Format("FileActionType.{0}", actionType));
		}


		public static BXFileAuthorizationState BuildAuthorizationState()
		{
			return BuildAuthorizationState((Predicate<string>)null);
		}
		/// <summary>
		/// The filter is applied only to subfolders, so the root "~" is always processed, unlike in
		/// the predicate overload.
		/// </summary>
		public static BXFileAuthorizationState BuildAuthorizationState(string directionVirtualPath)
		{
			BXFileAuthorizationState state = new BXFileAuthorizationState();

			Dictionary<string, BXRole> rolesCache = new Dictionary<string, BXRole>();
			BuildAuthorizationStateInternal(state, "~", rolesCache, delegate(string vp) {return BXPathComparer.IsSubDir(vp, directionVirtualPath); });

			return state;
		}


		/// <summary>
		/// Строит состояние security на уровне файлов и каталогов.
		/// Ключ - путь, значение - словарь, в котором: ключ - тип правила,
		/// значение - словарь ролей, в котором: ключ - id роли, значение - разрешено ли действие.
		/// </summary>
		/// <param name="virtualPathFilter"></param>
		/// <returns></returns>
		public static BXFileAuthorizationState BuildAuthorizationState(Predicate<string> virtualPathFilter)
		{
			BXFileAuthorizationState state = new BXFileAuthorizationState();

			Dictionary<string, BXRole> rolesCache = new Dictionary<string, BXRole>();
			// A null filter covers the whole tree; otherwise the root must pass the filter too
			// before anything is read.
			if (virtualPathFilter == null || virtualPathFilter("~"))
				BuildAuthorizationStateInternal(state, "~", rolesCache, virtualPathFilter);

			return state;
		}

		/// <summary>
		/// Records one rule list under path: for each rule type, a role id maps to the rule's
		/// Allow, and later rules overwrite earlier ones for the same role. Rule users are ignored,
		/// and an empty list adds no entry for path.
		/// </summary>
		private static void BuildAuthorizationStateProcessCollection(BXFileAuthorizationState state, string path,
			Collection<BXAuthorizationRule> rules, Dictionary<string, BXRole> rolesCache)
		{
			if (rules.Count == 0)
				return;
			if (!state.ContainsKey(path))
				state.Add(path, new BXParamsBag<Dictionary<int, bool>>());

			BXParamsBag<Dictionary<int, bool>> actionTypes = state[path];
			foreach (BXAuthorizationRule rule in rules)
			{
				if (!actionTypes.ContainsKey(rule.Type))
					actionTypes.Add(rule.Type, new Dictionary<int, bool>());
				Dictionary<int, bool> roleAllowed = actionTypes[rule.Type];

				foreach (string role in rule.Roles)
				{
					// Role lookups are cached for the whole walk, including null for unknown
					// names, which are then skipped.
					if (!rolesCache.ContainsKey(role))
						rolesCache.Add(role, BXRoleManager.GetRole(role));
					BXRole bxrole = rolesCache[role];
					if (bxrole != null)
						roleAllowed[bxrole.RoleId] = rule.Allow;
				}
			}
		}

		/// <summary>
		/// Depth-first walk over physical folders starting at path; a folder rejected by the filter
		/// is skipped together with all its subfolders. Location rules are stored under the folder
		/// path combined with the location key.
		/// </summary>
		private static void BuildAuthorizationStateInternal(BXFileAuthorizationState state, string path, 
			Dictionary<string, BXRole> rolesCache, Predicate<string> virtualPathFilter)
		{
			// Process authorization.config
			if (BXSecureIO.FileExists(BXPath.Combine(path, "authorization.config")))
			{
				BXAuthorizationFile authFile = new BXAuthorizationFile();
				authFile.Load(path);

				BuildAuthorizationStateProcessCollection(state, path, authFile, rolesCache);

				foreach (KeyValuePair<string, Collection<BXAuthorizationRule>> loc in authFile.Locations)
				{
					BuildAuthorizationStateProcessCollection(state, BXPath.Combine(path, loc.Key), loc.Value, rolesCache);
				}
			}

			DirectoryInfo di = new DirectoryInfo(BXPath.ToPhysicalPath(path));
			foreach (DirectoryInfo subdi in di.GetDirectories())
			{
				string newPath = BXPath.Combine(path, subdi.Name);
				if (virtualPathFilter == null || virtualPathFilter(newPath))
					BuildAuthorizationStateInternal(state, newPath, rolesCache, virtualPathFilter);
			}
		}
	}
}
