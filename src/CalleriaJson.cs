using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Web.Script.Serialization;

namespace Calleria.Tools.Common
{
    public class CalleriaJson
    {
        /// <summary>convert json string to datatable</summary>
        /// <param name="jsonString">json string</param>
        /// <param name="headerPrimaryKeyName">provide primary key name of header column for asign value to header array</param>
        /// <returns>code based on master and child json data table list collection</returns>
        public List<listJsonDataTable> JsonToDataTable(string jsonString, string headerPrimaryKeyName)
        {
            DataTable dtHeader = setJsonToDataTable("Header", jsonString);
            List<listJsonDataTable> List_JsonToDataTable = new List<listJsonDataTable>();
            JToken jTokenData = JToken.Parse(jsonString);
            bool foundheaderprimarykeyname = false;
            foreach (var item in jTokenData.Children<JObject>())
            {
                string headerprimarykeyname = "";
                JavaScriptSerializer jssob = new JavaScriptSerializer();
                var jsonobs = jssob.Deserialize<Dictionary<string, object>>(item.ToString());
                foreach (var data in jsonobs)
                {
                    string bsgFieldName = data.Key.ToString();
                    ArrayList jsonsachild = null;
                    if (data.Value != null)
                    {
                        if (headerPrimaryKeyName.ToLower().Trim().Equals(bsgFieldName.ToLower().Trim()))
                            headerprimarykeyname = data.Value.ToString();

                        try
                        {
                            jsonsachild = (ArrayList)jsonobs[bsgFieldName];
                            JavaScriptSerializer jssone = new JavaScriptSerializer();
                            var jarrayone = jssone.Serialize(jsonsachild);

                            DataTable dt_get_child = setJsonToDataTable(data.Key.ToString(), jarrayone.ToString());
                            bool hasdata = (dt_get_child.Columns.Count.Equals(0) ? true : false);
                            dt_get_child.Columns.Add("EmptyDataFound", typeof(bool));
                            dt_get_child.Columns.Add(headerPrimaryKeyName, typeof(System.String));

                            if (headerprimarykeyname.Trim().Length > 0)
                                foundheaderprimarykeyname = true;

                            foreach (DataRow drChild in dt_get_child.Rows)
                            {
                                drChild[headerPrimaryKeyName] = headerprimarykeyname;
                                drChild["EmptyDataFound"] = hasdata;
                            }
                            dt_get_child.AcceptChanges();

                            listJsonDataTable jsonHold = new listJsonDataTable();
                            jsonHold.jsonData = null;
                            jsonHold.jsonArrayName = "";

                            foreach (listJsonDataTable jsonCheck in List_JsonToDataTable)
                            {
                                if (jsonCheck.jsonArrayName.Equals(bsgFieldName))
                                {
                                    jsonHold.jsonData = dt_get_child;
                                    jsonCheck.jsonData.Merge(dt_get_child);
                                    break;
                                }
                            }
                            if (jsonHold.jsonData == null)
                            {
                                jsonHold.jsonData = dt_get_child;
                                jsonHold.jsonArrayName = data.Key.ToString();
                                List_JsonToDataTable.Add(jsonHold);
                            }
                        }
                        catch (InvalidCastException ex)
                        {
                            string sc = ex.Message;
                        }
                    }
                }
                if (!foundheaderprimarykeyname && List_JsonToDataTable.Count > 0)
                {
                    DataTable dtLastChild = List_JsonToDataTable[List_JsonToDataTable.Count - 1].jsonData;
                    DataRow[] drsetHeaderPrimaryKey = dtLastChild.Select(headerPrimaryKeyName + "=''");
                    foreach (DataRow drS in drsetHeaderPrimaryKey)
                        drS[headerPrimaryKeyName] = headerprimarykeyname;
                    dtLastChild.AcceptChanges();
                    foundheaderprimarykeyname = false;
                }
            }
            listJsonDataTable objJDTHeader = new listJsonDataTable();
            objJDTHeader.jsonData = dtHeader;
            objJDTHeader.jsonArrayName = "Header";
            List_JsonToDataTable.Add(objJDTHeader);
            return List_JsonToDataTable;
        }
        /// <summary>convert json string to datatable</summary>
        /// <param name="tableName">table name string</param>
        /// <param name="jsonString">json string</param>
        /// <returns>datatable</returns>
        private DataTable setJsonToDataTable(string tableName, string jsonString)
        {
            try
            {
                while (jsonString.Contains("[ "))
                {
                    jsonString = jsonString.Replace("[ ", "[");
                }
                if (jsonString.Contains("[]"))
                    jsonString = jsonString.Replace("[]", "[{}]");
                JToken jsonData = JToken.Parse(jsonString);
                if (jsonData.Type == JTokenType.Object)
                {
                    jsonData = new JArray(jsonData);
                }
                DataTable dt = jsonData.ToObject<DataTable>();
                dt.TableName = tableName;
                return dt;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message + Environment.NewLine + jsonString);
            }
        }
    }

    public class listJsonDataTable
    {
        private DataTable _jsonData;
        private string _jsonArrayName;
        public DataTable jsonData
        {
            get { return _jsonData; }
            set { _jsonData = value; }
        }
        public string jsonArrayName
        {
            get { return _jsonArrayName; }
            set { _jsonArrayName = value; }
        }
    }
}
