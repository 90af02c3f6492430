/*
 * Represents one allow-or-deny rule of an authorization configuration section and tests it against
 * a principal and an HTTP verb. Users, roles and verbs are comma-separated attributes exposed as
 * working collections cloned lazily from the base property store. UpdateUsersRolesVerbs copies any
 * modified working collection back before comparing, checking for changes, serializing or
 * unmerging. EvaluateData validates the lists and caches the wildcard flags. It runs after
 * deserialization, before serialization, on reset and at the start of GetUserAccessType, which
 * describes a match as a string array or returns null.
 */
namespace Nordenex.Security
{
    using System;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Configuration;
    using System.Globalization;
    using System.Security.Principal;
    using System.Xml;

    public class BXAuthorizationConfigElement : ConfigurationElement
    {
        private BXAuthorizationConfigAction _action;
        private bool _actionModified;
        /// <summary>
        /// Kept in step with _action by the Action setter.
        /// </summary>
        internal string _actionString;
        private bool _allUsersSpecified;
        private bool _anonUserSpecified;
        /// <summary>
        /// Only ever set to true in this class, so the flags computed by the first EvaluateData
        /// stay in force even if the lists change afterwards.
        /// </summary>
        private bool _dataReady;
        /// <summary>
        /// True only when "*" is among the users and no verbs limit the rule.
        /// </summary>
        private bool _everyone;
        /// <summary>
        /// XML element name written by SerializeElement: the lower-case form of Action, for example
        /// Allow gives "allow".
        /// </summary>
        private string _elementName;
        private static ConfigurationPropertyCollection _properties;
        private static readonly ConfigurationProperty _propRoles;
        private static readonly ConfigurationProperty _propType;
        private static readonly ConfigurationProperty _propUsers;
        private static readonly ConfigurationProperty _propVerbs;
        /// <summary>
        /// Working copies of the base property values, cloned on first access through Roles, Users
        /// and Verbs.
        /// </summary>
        private CommaDelimitedStringCollection _roles;
        private string _type;
        private bool _typeModified;
        private CommaDelimitedStringCollection _users;
        private CommaDelimitedStringCollection _verbs;
        /// <summary>
        /// Shared converter that turns comma-separated attribute text into a
        /// CommaDelimitedStringCollection.
        /// </summary>
        private static readonly TypeConverter _statPropConverter;

        static BXAuthorizationConfigElement()
        {
            // Properties returns this collection, so these four definitions are what the base
            // class uses to read and write the attributes.
            _statPropConverter = new CommaDelimitedStringCollectionConverter();
            _propVerbs = new ConfigurationProperty("verbs", typeof(CommaDelimitedStringCollection), null, _statPropConverter, null, ConfigurationPropertyOptions.None);
            _propUsers = new ConfigurationProperty("users", typeof(CommaDelimitedStringCollection), null, _statPropConverter, null, ConfigurationPropertyOptions.None);
            _propRoles = new ConfigurationProperty("roles", typeof(CommaDelimitedStringCollection), null, _statPropConverter, null, ConfigurationPropertyOptions.None);
            _propType = new ConfigurationProperty("type", typeof(string), null, null, null, ConfigurationPropertyOptions.None);
            _properties = new ConfigurationPropertyCollection();
            _properties.Add(_propVerbs);
            _properties.Add(_propUsers);
            _properties.Add(_propRoles);
            _properties.Add(_propType);
        }

        internal BXAuthorizationConfigElement()
        {
            // Sets the fields directly rather than through the Action setter, so a new default
            // element does not count as modified because of its action.
            _action = BXAuthorizationConfigAction.Allow;
            _actionString = BXAuthorizationConfigAction.Allow.ToString();
            _elementName = "allow";
        }

        public BXAuthorizationConfigElement(BXAuthorizationConfigAction action) : this()
        {
            Action = action;
        }

        internal void AddRole(string role)
        {
            if (!string.IsNullOrEmpty(role))
            {
                // Role names are lower-cased with the invariant culture. Null or empty values are
                // added unchanged.
                role = role.ToLower(CultureInfo.InvariantCulture);
            }
            Roles.Add(role);
        }

        internal void AddUser(string user)
        {
            if (!string.IsNullOrEmpty(user))
            {
                user = user.ToLower(CultureInfo.InvariantCulture);
            }
            Users.Add(user);
        }

        public override bool Equals(object obj)
        {
            BXAuthorizationConfigElement element = obj as BXAuthorizationConfigElement;
            bool flag = false;
            if (element != null)
            {
                // Writes any modified working lists of this instance back to the base store before
                // comparing.
                UpdateUsersRolesVerbs();
                // Compares the comma-joined text of each list, so order matters: "a,b" does not
                // equal "b,a". Type is compared with ordinal, case-sensitive string equality.
                flag = ((((element.Verbs.ToString() == Verbs.ToString()) && (element.Roles.ToString() == Roles.ToString())) && (element.Users.ToString() == Users.ToString())) && (element.Type == Type)) && (element.Action == Action);
            }
            return flag;
        }

        private bool FindUser(StringCollection users, string principal)
        {
            foreach (string str in users)
            {
                // User names match case-insensitively (ordinal).
                if (string.Equals(str, principal, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private bool FindVerb(string verb)
        {
            // An empty verb list matches every verb.
            if (Verbs.Count < 1)
            {
                return true;
            }
            foreach (string str in Verbs)
            {
                if (string.Equals(str, verb, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private void EvaluateData()
        {
            if (!_dataReady)
            {
                if (Users.Count > 0)
                {
                    foreach (string str in Users)
                    {
                        // A user entry longer than one character may not contain * or ?, so
                        // "admin*" throws. Exactly "*" (all users) or "?" (anonymous) is accepted
                        // as a wildcard.
                        if (str.Length > 1)
                        {
                            int num = str.IndexOfAny(new char[] { '*', '?' });
                            if (num >= 0)
                            {
                                throw new ConfigurationErrorsException("Auth_rule_names_cant_contain_chars: ?*");
                            }
                        }
                        if (str.Equals("*"))
                        {
                            _allUsersSpecified = true;
                        }
                        if (str.Equals("?"))
                        {
                            _anonUserSpecified = true;
                        }
                    }
                }
                if (Roles.Count > 0)
                {
                    foreach (string str2 in Roles)
                    {
                        // Role entries allow no wildcards at all: any non-empty role containing *
                        // or ?, including "*" alone, throws.
                        if (str2.Length > 0)
                        {
                            int num2 = str2.IndexOfAny(new char[] { '*', '?' });
                            if (num2 >= 0)
                            {
                                throw new ConfigurationErrorsException("Auth_rule_names_cant_contain_chars: ?*");
                            }
                        }
                    }
                }
                // users="*" with no verbs makes the rule apply to everyone. With verbs="GET" it
                // does not, but _allUsersSpecified still matches GET requests in
                // GetUserAccessType.
                _everyone = _allUsersSpecified && (Verbs.Count == 0);
                // A rule must name at least one user or role; otherwise evaluation throws.
                if ((Roles.Count == 0) && (Users.Count == 0))
                {
                    throw new ConfigurationErrorsException("Auth_rule_must_specify_users_andor_roles");
                }
                _dataReady = true;
            }
        }

        public override int GetHashCode()
        {
            // Hashes the same values that Equals compares, so equal elements produce equal hashes.
            string str = Verbs.ToString();
            string str2 = Roles.ToString();
            string str3 = Users.ToString();
            string type = Type;
            // Null texts are replaced with empty strings so GetHashCode can be called on each one.
            if (str == null)
            {
                str = string.Empty;
            }
            if (str2 == null)
            {
                str2 = string.Empty;
            }
            if (str3 == null)
            {
                str3 = string.Empty;
            }
            if (type == null)
            {
                type = string.Empty;
            }
            int hashCode = str.GetHashCode();
            int num2 = str2.GetHashCode();
            int num3 = str3.GetHashCode();
            int num4 = type.GetHashCode();
            int num5 = (int)Action;
            // (h << 5) + h equals h * 33. Each pair of hashes is combined this way with XOR, and
            // the action value is folded in last.
            int num6 = ((hashCode << 5) + hashCode) ^ num2;
            int num7 = ((num3 << 5) + num3) ^ num4;
            int num8 = ((num7 << 5) + num7) ^ num5;
            return (((num6 << 5) + num6) ^ num8);
        }

        /// <summary>
        /// Returns true at the first role the principal belongs to.
        /// </summary>
        private bool IsTheUserInAnyRole(StringCollection roles, IPrincipal principal)
        {
            foreach (string str in roles)
            {
                if (principal.IsInRole(str))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Result: [0] is "Y" for Allow and "N" otherwise, [1] is Type, and [2] is "U" for a user
        /// match or "G" for a role match. The rest is "*" for a wildcard, the user name, or every
        /// matched role. Returns null when the verb is not covered or nothing matches. For example,
        /// an Allow rule of type "read" with roles "editors,admins", for a user only in admins,
        /// gives ["Y","read","G","admins"].
        /// </summary>
        internal string[] GetUserAccessType(IPrincipal user, string verb)
        {
            EvaluateData();
            string str = (Action == BXAuthorizationConfigAction.Allow) ? "Y" : "N";
            if (Everyone)
            {
                return new string[] { str, Type, "U", "*" };
            }
            if (FindVerb(verb))
            {
                if (_allUsersSpecified)
                {
                    return new string[] { str, Type, "U", "*" };
                }
                // The "?" wildcard matches only unauthenticated identities, and the result reports
                // "*" rather than a name.
                if (_anonUserSpecified && !user.Identity.IsAuthenticated)
                {
                    return new string[] { str, Type, "U", "*" };
                }
                if ((Users.Count > 0) && FindUser(Users, user.Identity.Name))
                {
                    return new string[] { str, Type, "U", user.Identity.Name };
                }
                if (Roles.Count > 0)
                {
                    // Collects every listed role the user belongs to instead of stopping at the
                    // first match.
                    StringCollection roles = new StringCollection();
                    foreach (string str2 in Roles)
                    {
                        if (user.IsInRole(str2))
                        {
                            roles.Add(str2);
                        }
                    }
                    if (roles.Count > 0)
                    {
                        // Sized for the three header entries plus one slot per matched role.
                        string[] strArray = new string[roles.Count + 3];
                        int num = 0;
                        strArray[num++] = str;
                        strArray[num++] = Type;
                        strArray[num++] = "G";
                        foreach (string str3 in roles)
                        {
                            strArray[num++] = str3;
                        }
                        return strArray;
                    }
                }
            }
            return null;
        }

        protected override void PostDeserialize()
        {
            // Invalid rules fail as soon as they are read from configuration.
            EvaluateData();
        }

        protected override void PreSerialize(XmlWriter writer)
        {
            // Invalid rules also fail before being written.
            EvaluateData();
        }

        private void UpdateUsersRolesVerbs()
        {
            // The working lists are clones, so edits reach the base property store only here, and
            // only for lists that report themselves modified.
            CommaDelimitedStringCollection roles = (CommaDelimitedStringCollection)Roles;
            CommaDelimitedStringCollection users = (CommaDelimitedStringCollection)Users;
            CommaDelimitedStringCollection verbs = (CommaDelimitedStringCollection)Verbs;
            if (roles.IsModified)
            {
                base[_propRoles] = roles;
            }
            if (users.IsModified)
            {
                base[_propUsers] = users;
            }
            if (verbs.IsModified)
            {
                base[_propVerbs] = verbs;
            }
        }

        protected override void Reset(ConfigurationElement parentElement)
        {
            BXAuthorizationConfigElement element = parentElement as BXAuthorizationConfigElement;
            if (element != null)
            {
                // The parent's lists are written back first so that base.Reset copies their
                // current values. The merged rule is then validated.
                element.UpdateUsersRolesVerbs();
            }
            base.Reset(parentElement);
            EvaluateData();
        }

        protected override bool IsModified()
        {
            // Writes the lists back first, then reports a change if the action, the type, the base
            // properties or any list changed.
            UpdateUsersRolesVerbs();
            return (((_actionModified || _typeModified) || (base.IsModified() || ((CommaDelimitedStringCollection)Users).IsModified)) || ((CommaDelimitedStringCollection)Roles).IsModified) || ((CommaDelimitedStringCollection)Verbs).IsModified;
        }

        protected override void ResetModified()
        {
            // Only the action and type flags are cleared here; the rest is left to the base class.
            _actionModified = false;
            _typeModified = false;
            base.ResetModified();
        }

        protected override bool SerializeElement(XmlWriter writer, bool serializeCollectionKey)
        {
            bool flag = false;
            UpdateUsersRolesVerbs();
            // A first call with a null writer asks the base class whether anything would be
            // written. If nothing would be, no element is emitted and the call returns false.
            if (!base.SerializeElement(null, false))
            {
                return flag;
            }
            if (writer != null)
            {
                // The attributes are wrapped in an element named after the action, such as allow.
                writer.WriteStartElement(_elementName);
                flag |= base.SerializeElement(writer, false);
                writer.WriteEndElement();
                return flag;
            }
            return (flag | base.SerializeElement(writer, false));
        }

        protected override void SetReadOnly()
        {
            ((CommaDelimitedStringCollection)Users).SetReadOnly();
            ((CommaDelimitedStringCollection)Roles).SetReadOnly();
            ((CommaDelimitedStringCollection)Verbs).SetReadOnly();
            base.SetReadOnly();
        }

        protected override void Unmerge(ConfigurationElement sourceElement, ConfigurationElement parentElement, ConfigurationSaveMode saveMode)
        {
            BXAuthorizationConfigElement element = parentElement as BXAuthorizationConfigElement;
            BXAuthorizationConfigElement element2 = sourceElement as BXAuthorizationConfigElement;
            if (element != null)
            {
                // Both elements write back their working lists before the base class compares
                // them.
                element.UpdateUsersRolesVerbs();
            }
            if (element2 != null)
            {
                element2.UpdateUsersRolesVerbs();
            }
            base.Unmerge(sourceElement, parentElement, saveMode);
        }

        public BXAuthorizationConfigAction Action
        {
            get
            {
                return _action;
            }
            set
            {
                // The setter updates the element name, the cached action text and the modified
                // flag together.
                _elementName = value.ToString().ToLower(CultureInfo.InvariantCulture);
                _action = value;
                _actionString = _action.ToString();
                _actionModified = true;
            }
        }

        internal bool Everyone
        {
            get
            {
                return _everyone;
            }
        }

        internal bool IncludesAnonymous
        {
            // True when "?" is listed and no verbs limit the rule.
            get { EvaluateData(); return _anonUserSpecified && Verbs.Count == 0; }
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _properties;
            }
        }

        [ConfigurationProperty("roles"), TypeConverter(typeof(CommaDelimitedStringCollectionConverter))]
        public StringCollection Roles
        {
            get
            {
                if (_roles == null)
                {
                    // Cloned so that edits stay local until UpdateUsersRolesVerbs copies them
                    // back. A missing base value gives an empty list.
                    CommaDelimitedStringCollection stringCollections = (CommaDelimitedStringCollection)base[_propRoles];

                    if (stringCollections == null)
                    {
                        _roles = new CommaDelimitedStringCollection();
                    }
                    else
                    {
                        _roles = stringCollections.Clone();
                    }
                }
                return _roles;
            }
        }

        [ConfigurationProperty("type", IsRequired = true)]
        public string Type
        {
            get
            {
                if (_type == null)
                {
                    // Read from the base store once, then cached. The setter updates the cache and
                    // the store together.
                    _type = (string)base[_propType];
                }
                return _type;
            }
            set
            {
                _type = value;
                base[_propType] = value;
                _typeModified = true;
            }
        }

        [TypeConverter(typeof(CommaDelimitedStringCollectionConverter)), ConfigurationProperty("users")]
        public StringCollection Users
        {
            get
            {
                if (_users == null)
                {
                    // Same lazy clone as Roles, for the users attribute.
                    CommaDelimitedStringCollection stringCollections = (CommaDelimitedStringCollection)base[_propUsers];

                    if (stringCollections == null)
                    {
                        _users = new CommaDelimitedStringCollection();
                    }
                    else
                    {
                        _users = stringCollections.Clone();
                    }
                }
                return _users;
            }
        }

        [ConfigurationProperty("verbs"), TypeConverter(typeof(CommaDelimitedStringCollectionConverter))]
        public StringCollection Verbs
        {
            get
            {
                if (_verbs == null)
                {
                    // Same lazy clone as Roles, for the verbs attribute.
                    CommaDelimitedStringCollection stringCollections = (CommaDelimitedStringCollection)base[_propVerbs];

                    if (stringCollections == null)
                    {
                        _verbs = new CommaDelimitedStringCollection();
                    }
                    else
                    {
                        _verbs = stringCollections.Clone();
                    }
                }
                return _verbs;
            }
        }

        /// <summary>
        /// Roles as the comma-separated "roles" attribute of an authorization.config rule.
        /// </summary>
        public string RolesString
        {
            get { return Roles.ToString(); }
            // Replaces the working list without touching the base store and without lower-casing.
            // UpdateUsersRolesVerbs copies it over only if it reports itself modified.
            set { _roles = ParseList(value); }
        }

        /// <summary>
        /// Users as the comma-separated "users" attribute ("*" everyone, "?" anonymous).
        /// </summary>
        public string UsersString
        {
            get { return Users.ToString(); }
            // Same replacement as RolesString, for users.
            set { _users = ParseList(value); }
        }

        /// <summary>
        /// HTTP verbs as the comma-separated "verbs" attribute; none means every verb.
        /// </summary>
        public string VerbsString
        {
            get { return Verbs.ToString(); }
            // Same replacement as RolesString, for verbs.
            set { _verbs = ParseList(value); }
        }

        /// <summary>
        /// Splits a comma-separated attribute value into trimmed, non-empty names.
        /// </summary>
        private static CommaDelimitedStringCollection ParseList(string value)
        {
            CommaDelimitedStringCollection list = new CommaDelimitedStringCollection();
            if (value != null)
            {
                foreach (string item in value.Split(','))
                {
                    // " admin, ,Editors " yields "admin" and "Editors"; blank entries are dropped.
                    // A null value gives an empty list.
                    if (item.Trim().Length > 0)
                    {
                        list.Add(item.Trim());
                    }
                }
            }
            return list;
        }
    }
}
