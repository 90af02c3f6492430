using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;

namespace Nordenex
{
    /// <summary>
    /// Interaction with public Model-View-Presenter levels
    /// </summary>
    public abstract class BXCustomTypePublicEdit
    {
        /// <summary>
        /// Holds the last Validate result; it only has meaning once validated is true.
        /// </summary>
        private bool isValid;
        /// <summary>
        /// Once set, it is never cleared, so a second DoSave reuses the first validation result
        /// even if the form data changed.
        /// </summary>
        private bool validated;

        /// <summary>
        /// Initializes the class with the required settings
        /// </summary>
        /// <param name="field">Description of the user field</param>
        public abstract void Init(BXCustomField field);

        /// <summary>
        /// Loads the current value
        /// </summary>
        /// <param name="property">Ссылка на BXCustomProperty</param>
        public abstract void Load(BXCustomProperty property);

        /// <summary>
        /// Render
        /// </summary>
        /// <param name="formFieldName">The name of the form field</param>
        /// <param name="uniqueID">Used for the work JavaScript code on the page.</param>
        /// <returns>HTML-код</returns>
        public abstract string Render(string formFieldName, string uniqueID);

        /// <param name="writer">output stream</param>
		public virtual void Render(string formFieldName, string uniqueID, HtmlTextWriter writer)
        {
            writer.Write(Render(formFieldName, uniqueID));
        }

        /// <summary>
        /// Performs validation
        /// </summary>
        /// <param name="formFieldName">The name of the form field</param>
        /// <param name="errors">Collection of validation errors location of which was not determined.</param>
        /// <returns>True if validation context and it was transmitted user property. Use the collection to obtain information about errors. False otherwise.</returns>
        public bool DoValidate(string formFieldName, ICollection<string> errors)
        {
            // Marks validation as done before calling Validate, so an exception from Validate
            // still keeps DoSave from validating again.
            validated = true;
            isValid = Validate(formFieldName, errors);
            return isValid;
        }

        /// <summary>
        /// Actually checked
        /// </summary>
        /// <param name="formFieldName">The name of the form field</param>
        /// <param name="errors">Collection of validation errors location of which was not determined.</param>
        /// <returns>True if the check is successful</returns>
        protected abstract bool Validate(string formFieldName, ICollection<string> errors);

        /// <param name="formFieldName">The name of the form field</param>
        /// <param name="storage">Target collection</param>
        /// <param name="errors">Collection of validation errors location of which was not determined.</param>
        /// <returns>True if user  property was saved to the storage otherwise - false.</returns>
        public bool DoSave(string formFieldName, BXCustomPropertyCollection storage, ICollection<string> errors)
        {
            // Validation runs at most once per instance; when DoValidate was already called, its
            // errors are not added to this errors collection again.
            if (!validated)
                DoValidate(formFieldName, errors);
            // Save is reached only after successful validation; on failure the storage is left
            // untouched and false is returned.
            if (isValid)
                Save(formFieldName, storage);
            return isValid;
        }

        protected abstract void Save(string formFieldName, BXCustomPropertyCollection storage);
    }
}
