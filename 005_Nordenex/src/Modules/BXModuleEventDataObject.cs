/*
 * Builds a pageable, sortable list of registered event handlers for a data-bound control from
 * three sources: general event listeners, mail event types (one row per event name) and component
 * event listeners. Select gathers every row into an in-memory table, sorts the whole set, numbers
 * the rows in sorted order, marks the requested page as visible and returns a view filtered to
 * that page. SelectCount sums the same three sources so a pager can work out the total, so it must
 * stay in step with the rows Select builds.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Web.UI;
using System.IO;
using System.Reflection;
using Nordenex;
using Nordenex.UI;
using Nordenex.IO;
using Nordenex.Components;

namespace Nordenex.Modules
{
    [DataObject]
    public static class BXModuleEventDataObject
    {
        [DataObjectMethod(DataObjectMethodType.Select)]
        public static DataView Select(int startRowIndex, int maximumRows, string sortExpression)
        {
            // With no sort from the caller, rows are ordered by class name ascending; the
            // expression uses DataView.Sort syntax and the column names from CreateTableSchema.
            if (String.IsNullOrEmpty(sortExpression))
            {
                sortExpression = "classname ASC";
            }
            DataTable eventTable = CreateTableSchema();

            DataRow eventRow;
            foreach (BXEventListenerCacheEntry eventListener in BXEventManager.Listeners)
            {
                eventRow = eventTable.NewRow();
                eventRow["classname"] = eventListener.CachedType.FullName;
                eventRow["note"] = eventListener.Note;
                eventRow["request"] = eventListener.Key;
                eventRow["assemblyname"] = eventListener.CachedType.Assembly.FullName;
                eventTable.Rows.Add(eventRow);
            }

            foreach (BXMailEventType mailEventType in BXMailEventTypeManager.EventTypes)
            {
                foreach (string ev in mailEventType.Events)
                {
                    eventRow = eventTable.NewRow();
                    eventRow["classname"] = typeof(BXMailEventType).FullName;
                    eventRow["note"] = mailEventType.Id;
                    eventRow["request"] = ev;
                    eventRow["assemblyname"] = typeof(BXMailEventType).Assembly.FullName;
                    eventTable.Rows.Add(eventRow);
                }
            }

            foreach (BXComponentEvent componentEvent in BXComponentEventManager.GetList())
            {
                foreach (BXComponentEventListener eventListener in componentEvent.Listeners)
                {
                    eventRow = eventTable.NewRow();
                    // The component is created only to learn its runtime type; when creation
                    // yields null, the listener type is reported instead.
                    BXComponent component = BXComponentManager.CreateInstance(eventListener.ComponentName);
                    Type componentType = component == null ? typeof(BXComponentEventListener) : component.GetType();
                    eventRow["classname"] = componentType.FullName;
                    eventRow["note"] = eventListener.ComponentName + "@" + eventListener.Path;
                    eventRow["request"] = componentEvent.Message;
                    eventRow["assemblyname"] = componentType.Assembly.FullName;
                    eventTable.Rows.Add(eventRow);
                }
            }

            // Sorting covers the full table before paging, so page boundaries follow the sorted
            // order; ToTable copies the rows in that order, so the indexes below match it.
            DataView view = new DataView(eventTable);
            view.Sort = sortExpression;
            eventTable = view.ToTable();

            int rowNumber;
            DataRow row;
            for (rowNumber = 0; rowNumber < eventTable.Rows.Count; rowNumber++)
            {
                row = eventTable.Rows[rowNumber];
                // num is the 1-based position in the sorted list, not in the page.
                row["num"] = rowNumber + 1;
                // Example: with startRowIndex 20 and maximumRows 10, indexes 20 to 29 are visible,
                // numbered 21 to 30; with maximumRows 0 no row is visible.
                row["visible"] = (rowNumber >= startRowIndex && rowNumber < startRowIndex + maximumRows);
            }

            view = new DataView(eventTable);
            // Paging is done by this filter on the visible flag, so the table still holds every
            // row.
            view.RowFilter = "visible = true";

            return view;
        }


        /// <summary>
        /// These column names must match the ones Select writes and any sort expression a caller
        /// passes.
        /// </summary>
        private static DataTable CreateTableSchema()
        {
            DataTable table = new DataTable();
            table.Columns.Add("num", typeof(int));
            table.Columns.Add("classname", typeof(string));
            table.Columns.Add("note", typeof(string));
            table.Columns.Add("request", typeof(string));
            table.Columns.Add("assemblyname", typeof(string));
            table.Columns.Add("visible", typeof(bool));
            return table;
        }

        public static int SelectCount()
        {
            // Each counted item matches exactly one row that Select adds, so the total equals its
            // unfiltered row count.
            int eventCount = BXEventManager.Listeners.Count;
            foreach (BXMailEventType mailEvent in BXMailEventTypeManager.EventTypes)
            {
                eventCount += mailEvent.Events.Count;
            }

            foreach (BXComponentEvent componentEvent in BXComponentEventManager.GetList())
            {
                eventCount += componentEvent.Listeners.Count;
            }

            return eventCount;
        }
    }
}
