using System.Collections.Generic;
using System.Data;

namespace Calleria.DataSync
{
    public class DynamicJsonArray
    {
        /// <summary>convert JSON array to datatable list</summary>
        /// <param name="json">JSON array of rows</param>
        /// <returns>datatable list, item 0 holds the rows</returns>
        public List<DataTable> ToDatatable(string json)
        {
            return new List<DataTable>() { Convertion.nRowsJSONToDataTable_With_Use_JsonConvert_DeserializeObject(json) };
        }
    }
}
