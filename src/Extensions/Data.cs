using System;
using System.Data;

namespace MilaLia.Core.Extensions.Data
{
    public static class DataRows
    {
        /// <summary>
        /// The column's text, or "" when the row has no such column or the cell is null.
        /// </summary>
        public static string Try(this DataRow row, string column)
        {
            if (row.Table.Columns.Contains(column) == false || row.IsNull(column))
                return "";

            return row[column].ToString();
        }
    }

    public static class DataTables
    {
        /// <summary>
        /// The first row's first cell, or defaultValue when there is no row or the cell is DBNull.
        /// </summary>
        public static T FirstCell<T>(this DataTable table, T defaultValue)
        {
            if (table.Rows.Count == 0 || Convert.IsDBNull(table.Rows[0][0]))
                return defaultValue;

            return (T)table.Rows[0][0];
        }
    }
}
