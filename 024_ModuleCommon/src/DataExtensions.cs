/*
 * Reads a typed DataRow column, returning the supplied default when the column is absent or holds
 * DBNull; otherwise the stored value is cast directly.
 */
using System.Data;

namespace ModuleCommon
{
    public static class DataExtensions
    {
        public static T GetValueOrDefault<T>(this DataRow target, string columnName, T defaultValue)
        {
            if (!target.Table.Columns.Contains(columnName) || target.IsNull(columnName))
            {
                return defaultValue;
            }

            return (T)target[columnName];
        }
    }
}
