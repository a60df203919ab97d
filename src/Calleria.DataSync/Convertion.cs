using System.Data;
using Newtonsoft.Json;

namespace Calleria.DataSync
{
    public static class Convertion
    {
        /// <summary>convert JSON array of rows to datatable</summary>
        /// <param name="json">JSON array of rows</param>
        /// <returns>datatable</returns>
        public static DataTable nRowsJSONToDataTable_With_Use_JsonConvert_DeserializeObject(string json)
        {
            return JsonConvert.DeserializeObject<DataTable>(json);
        }
    }
}
