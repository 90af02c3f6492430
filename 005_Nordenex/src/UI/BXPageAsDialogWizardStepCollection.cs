/*
 * Keeps the ordered steps of a dialog wizard together with the index of the current step, which is
 * -1 when there is none. Add and Insert give an ID-less step a generated ID, reject duplicate IDs
 * and point the step's Collection back at this collection, and Insert also shifts the current
 * index. Remove clears that back-reference. The indexer setter skips all of this and relies only
 * on OnValidate's type check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
    public class BXPageAsDialogWizardStepCollection
        : CollectionBase
    {
        #region Fields

        private int _currentIndex = -1;

        #endregion

        #region Properties

        public int CurrentIndex
        {
            get { return this._currentIndex; }
            set
            {
                // Accepts -1 or a valid position: with three steps, -1 and 0 to 2 pass, while 3
                // throws ArgumentOutOfRangeException.
                if (value != -1 && (value < 0 || value >= this.Count))
                    throw new ArgumentOutOfRangeException("value");

                this._currentIndex = value;
            }
        }

        #endregion

        #region Indexers

        public BXPageAsDialogWizardStep this[int index]
        {
            get
            {
                return ((BXPageAsDialogWizardStep)List[index]);
            }
            set
            {
                List[index] = value;
            }
        }

        #endregion

        #region Methods

        public int Add(BXPageAsDialogWizardStep value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            // A step with no ID gets one built from the current UTC time, with a suffix added
            // when that ID is already taken in this collection.
            if (string.IsNullOrEmpty(value.ID))
                value.ID = this.GenerateStepId();

            // IDs compare ordinally and case-sensitively here, so "step1" and "Step1" may both be
            // added.
            if (this.FindIndexById(value.ID, false) >= 0)
                throw new InvalidOperationException(string.Format("Item with ID = '{0}' already exists!", value.ID));

            value.Collection = this;

            int result = List.Add(value);

            // The first step added becomes current; later adds leave the current index alone.
            if (this.Count == 1)
                this._currentIndex = 0;

            return result;
        }

        public int IndexOf(BXPageAsDialogWizardStep value)
        {
            return List.IndexOf(value);
        }

        public void Insert(int index, BXPageAsDialogWizardStep value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            if (string.IsNullOrEmpty(value.ID))
                value.ID = this.GenerateStepId();

            if (this.FindIndexById(value.ID, false) >= 0)
                throw new InvalidOperationException(string.Format("Item with ID = '{0}' already exists!", value.ID));

            value.Collection = this;

            // Inserting at or before the current step shifts the current index, so it keeps
            // pointing at the same step.
            List.Insert(index, value);

            if (index <= this._currentIndex)
                this._currentIndex++;

            // Inserting into an empty collection leaves the index at -1 after the shift test,
            // since 0 is not <= -1, so this line sets it to 0. With current 2, inserting at 1
            // makes it 3.
            if (this.Count == 1)
                this._currentIndex = 0;
        }

        public void Remove(BXPageAsDialogWizardStep value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            // Only the out-of-range case below adjusts the index. With steps A, B, C, D and C
            // current at 2, removing A leaves the index at 2, which then points at D.
            if (this.IndexOf(value) < 0)
                throw new InvalidOperationException("Item is not found!");

            List.Remove(value);

            value.Collection = null;

            // Removing the last step while it is current moves the index back to the new last
            // step. When the collection becomes empty the index becomes minus one.
            if (this._currentIndex >= this.Count)
                this._currentIndex = this.Count - 1;
        }

        public bool Contains(BXPageAsDialogWizardStep value)
        {
            return List.Contains(value);
        }

        /// <summary>
        /// Returns the first match or -1; a null or empty id throws instead of matching.
        /// </summary>
        public int FindIndexById(string id, bool ignoreCase)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentException("Is not defined!", "id");

            for (int i = 0, ilen = this.List.Count; i < ilen; i++)
            {
                if (string.Compare(((BXPageAsDialogWizardStep)this.List[i]).ID, id, 
                    ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) == 0)
                    return i;
            }

            return -1;
        }

        private string GenerateStepId()
        {
            // ToBinary packs the UTC time's ticks and kind into a long, so the base ID changes
            // with the clock. If Step_<n> is taken, Step_<n>_1, Step_<n>_2 and so on are tried
            // until one is free.
            string baseId = string.Format("Step_{0}", DateTime.UtcNow.ToBinary().ToString());
            string id = baseId;
            for (int i = 1; this.FindIndexById(id, false) >= 0; i++)
                id = string.Format("{0}_{1}", baseId, i);
            return id;
        }

        #endregion

        #region Events

        protected override void OnValidate(object value)
        {
            // Demands the exact step type, so even a subclass instance is refused; CollectionBase
            // runs this on every insert, replace and remove through List.
            if (value.GetType() != typeof(BXPageAsDialogWizardStep))
                throw new ArgumentException(string.Format("Value must be of type {0}!", typeof(BXPageAsDialogWizardStep).ToString()), "value");
        }

        #endregion

        #region .ctor

        public BXPageAsDialogWizardStepCollection()
            : base()
        {
        }

        #endregion
    }
}
