using System;

namespace Nordenex.UI
{
    /// <summary>
    /// One step of a dialog wizard, kept in a <see cref="BXPageAsDialogWizardStepCollection"/>.
    /// </summary>
    public sealed class BXPageAsDialogWizardStep
    {
        #region Fields

        private string _id = string.Empty;
        private BXPageAsDialogWizardStepCollection _collection;

        #endregion

        #region Properties

        /// <summary>
        /// Unique within the collection; the collection gives a step added without one an ID of
        /// its own.
        /// </summary>
        public string ID
        {
            get { return this._id; }
            set { this._id = value; }
        }

        /// <summary>
        /// The collection that holds the step; set by the collection when the step is added or
        /// removed.
        /// </summary>
        public BXPageAsDialogWizardStepCollection Collection
        {
            get { return this._collection; }
            internal set { this._collection = value; }
        }

        #endregion
    }
}
