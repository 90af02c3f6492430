namespace Nordenex.Services.User
{
    /// <summary>
    /// Represents UserForm field info.
    /// </summary>
    public class BXUserProfileFieldInfo
    {
        private string name;
        private string title;
        private bool isReadOnly;

        /// <summary>
        /// Gets the field name.
        /// </summary>
        public string Name { get { return this.name; } }
        /// <summary>
        /// Gets the field title.
        /// </summary>
        public string Title { get { return this.title; } }
        /// <summary>
        /// Gets a value indicating whether field is read only.
        /// </summary>
        public bool IsReadOnly { get { return this.isReadOnly; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXUserProfileFieldInfo"/> class with the specified parameters.
        /// </summary>
        public BXUserProfileFieldInfo(string name, string title, bool isReadOnly)
        {
            // Values are stored as given, without validation; null name or title is allowed.
            this.name = name;
            this.title = title;
            this.isReadOnly = isReadOnly;
        }
    }
}
