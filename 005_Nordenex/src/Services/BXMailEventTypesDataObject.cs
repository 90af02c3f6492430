/*
 * Serves mail event types as a pageable, sortable DataView for data-bound controls, paired with
 * SelectCount for the total.
 */
using System.ComponentModel;
using System.Data;
using Nordenex.Modules;

namespace Nordenex.Services
{
    [DataObject]
    public static class BXMailEventTypesDataObject
    {
        [DataObjectMethod(DataObjectMethodType.Select)]
        public static DataView Select(int startRowIndex, int maximumRows, string sortExpression)
        {
            // With no sort given, rows are sorted by name ascending.
            if (string.IsNullOrEmpty(sortExpression))
            {
                sortExpression = "name ASC";
            }

            DataTable table = CreateTableSchema();
            foreach (BXMailEventType item in BXMailEventTypeManager.EventTypes)
            {
                DataRow row = table.NewRow();
                row["id"] = item.Id;
                row["name"] = item.DisplayName;
                table.Rows.Add(row);
            }

            // Sort the table and save it in a variable.
            DataView dv = new DataView(table);
            dv.Sort = sortExpression;
            // Copies the sorted view into a new table so that row order follows the sort before
            // numbering.
            table = dv.ToTable();

            // Assign sequence numbers.
            for (int counter = 0; counter < table.Rows.Count; counter++)
            {
                DataRow row = table.Rows[counter];
                row["num"] = counter + 1;        // Assign the line number...
                row["visible"] = ((counter >= startRowIndex) && (counter < startRowIndex + maximumRows));
            }

            dv = new DataView(table);
            // Only the flagged rows are returned, and num still shows their place in the full
            // sorted list.
            dv.RowFilter = "visible = true";
            return dv;
        }

        /// <summary>
        /// Creates DataTable schema to render event types.
        /// </summary>
        /// <returns>DataTable schema.</returns>
        private static DataTable CreateTableSchema()
        {
            return new DataTable
            {
                Columns = 
                {
                    { "num", typeof(int) },
                    { "id", typeof(string) },
                    { "name", typeof(string) },
                    { "visible", typeof(bool) },
                }
            };
        }

        public static int SelectCount()
        {
            return BXMailEventTypeManager.EventTypes.Count;
        }
    }
}
