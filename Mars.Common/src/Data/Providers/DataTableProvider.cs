using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Reads each row of a table into a record of its columns; <see cref="DBNull"/> becomes null.
    /// </summary>
    public class DataTableProvider : IDataProvider<DataTable>
    {
        public IEnumerable<IDomainData> Import(DataTable source, InputConfiguration inputConfiguration = null)
        {
            return source.Rows.Cast<DataRow>()
                .Select(row => (IDomainData) ProviderUtils.CreateRecord(
                    source.Columns.Cast<DataColumn>().ToDictionary(column => column.ColumnName,
                        column => row[column] == DBNull.Value ? null : row[column]),
                    inputConfiguration))
                .ToList();
        }
    }
}
