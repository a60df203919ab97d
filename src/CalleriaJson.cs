/*
 * Turns a JSON array of records into a list of DataTables: one flat "Header" table built from the
 * whole text, plus one table for each array-valued field found in the records. JsonToDataTable
 * walks each record and passes every nested array to setJsonToDataTable. It stamps each child row
 * with the header key value and an empty-data flag, and merges arrays that share a field name
 * across records into one table. The Header entry is appended after all child entries, so a caller
 * that looks it up by position must read the final element.
 */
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
            // The whole input is converted to the header table first, so text that
            // setJsonToDataTable cannot turn into a table fails the call before any child table is
            // built.
            DataTable dtHeader = setJsonToDataTable("Header", jsonString);
            List<listJsonDataTable> List_JsonToDataTable = new List<listJsonDataTable>();
            JToken jTokenData = JToken.Parse(jsonString);
            // This flag is declared outside the record loop and is never reset once true, so after
            // any record sets it, the backfill after each record no longer runs for later records.
            bool foundheaderprimarykeyvalue = false;
            // Children<JObject>() keeps only direct children that are objects, so the input is
            // expected to be an array of records.
            foreach (var item in jTokenData.Children<JObject>())
            {
                string headerprimarykeyvalue = "";
                JavaScriptSerializer jssob = new JavaScriptSerializer();
                // JavaScriptSerializer returns JSON arrays as ArrayList, which the cast below
                // relies on to tell array fields from scalar ones.
                var jsonobs = jssob.Deserialize<Dictionary<string, object>>(item.ToString());
                foreach (var data in jsonobs)
                {
                    string fieldName = data.Key.ToString();
                    ArrayList jsonChild = null;
                    if (data.Value != null)
                    {
                        // The key name is compared case-insensitively after trimming. Its value is
                        // only known to arrays that come after it in the record, which is why the
                        // backfill after this loop exists.
                        if (headerPrimaryKeyName.ToLower().Trim().Equals(fieldName.ToLower().Trim()))
                            headerprimarykeyvalue = data.Value.ToString();

                        try
                        {
                            // A scalar or object value makes this cast throw InvalidCastException,
                            // which the catch below swallows, so only arrays become child tables.
                            jsonChild = (ArrayList)jsonobs[fieldName];
                            JavaScriptSerializer jssone = new JavaScriptSerializer();
                            var jarrayone = jssone.Serialize(jsonChild);

                            DataTable dt_get_child = setJsonToDataTable(data.Key.ToString(), jarrayone.ToString());
                            // An empty array reaches setJsonToDataTable as "[]" and is rewritten
                            // to "[{}]", giving a table with no columns. The flag is taken before
                            // the two extra columns are added so that it can record this case.
                            bool emptyDataFound = dt_get_child.Columns.Count.Equals(0);
                            dt_get_child.Columns.Add("EmptyDataFound", typeof(bool));
                            // If the array items already have a column with the key's name, Add
                            // throws DuplicateNameException, which is not caught here.
                            dt_get_child.Columns.Add(headerPrimaryKeyName, typeof(System.String));

                            if (headerprimarykeyvalue.Trim().Length > 0)
                                foundheaderprimarykeyvalue = true;

                            foreach (DataRow drChild in dt_get_child.Rows)
                            {
                                drChild[headerPrimaryKeyName] = headerprimarykeyvalue;
                                drChild["EmptyDataFound"] = emptyDataFound;
                            }
                            dt_get_child.AcceptChanges();

                            listJsonDataTable jsonHold = new listJsonDataTable();
                            jsonHold.jsonData = null;
                            jsonHold.jsonArrayName = "";

                            // An array with a field name that is already listed is merged into
                            // that table. Setting jsonHold.jsonData marks the merge so the entry
                            // is not added a second time.
                            foreach (listJsonDataTable jsonCheck in List_JsonToDataTable)
                            {
                                if (jsonCheck.jsonArrayName.Equals(fieldName))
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
                        catch (InvalidCastException)
                        {
                            //value is not an array
                        }
                    }
                }
                // When the key came after the arrays in this record, child rows were stamped with
                // an empty key. This fills in the value, but only in the last list entry and only
                // in rows whose key is still empty.
                if (!foundheaderprimarykeyvalue && List_JsonToDataTable.Count > 0)
                {
                    DataTable dtLastChild = List_JsonToDataTable[List_JsonToDataTable.Count - 1].jsonData;
                    DataRow[] drsetHeaderPrimaryKey = dtLastChild.Select(headerPrimaryKeyName + "=''");
                    foreach (DataRow drS in drsetHeaderPrimaryKey)
                        drS[headerPrimaryKeyName] = headerprimarykeyvalue;
                    dtLastChild.AcceptChanges();
                    foundheaderprimarykeyvalue = false;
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
                // Collapsing every "[ " lets the "[]" replace also catch spaced empty arrays: "[
                // ]" becomes "[]" and then "[{}]". The replace acts on the whole text, including
                // text inside string values.
                while (jsonString.Contains("[ "))
                {
                    jsonString = jsonString.Replace("[ ", "[");
                }
                if (jsonString.Contains("[]"))
                    jsonString = jsonString.Replace("[]", "[{}]");
                JToken jsonData = JToken.Parse(jsonString);
                // A lone object is wrapped in a one-element array because the DataTable conversion
                // reads an array of rows.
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
                // The new exception carries the message plus the rewritten JSON text, but not the
                // original exception, so that exception's type and stack trace are lost.
                throw new Exception(ex.Message + Environment.NewLine + jsonString);
            }
        }
    }

    /// <summary>
    /// Pairs a converted table with the JSON field name it came from, or with "Header" for the
    /// table built from the whole input.
    /// </summary>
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
