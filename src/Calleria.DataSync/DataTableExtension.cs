using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;

namespace Calleria.DataSync
{
    public static class DataTableExtension
    {
        /// <summary>convert datatable to JSON</summary>
        /// <param name="table">datatable</param>
        /// <param name="replaceList">each "x,y" replaces x by y in the JSON</param>
        /// <returns>JSON string</returns>
        public static string DataTableToJsonWithJsonNet(this DataTable table, List<string> replaceList)
        {
            string json = JsonConvert.SerializeObject(table);
            foreach (string replace in replaceList)
            {
                string[] values = replace.Split(',');
                json = json.Replace(values[0], values[1]);
            }
            return json;
        }
    }
}
