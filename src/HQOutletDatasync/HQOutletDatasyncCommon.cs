/*
 * Turns rows received from the HQ server into parameterised SQL statements and runs them in one
 * transaction. SplitUpdateInsertDataTable matches each incoming row to local rows by the given key
 * fields. It produces an update listing only the changed, non-excluded columns, or an insert when
 * no local row matches, and pairs each statement with its parameter names and values.
 * RecordUpdateInsert then executes that list in order on one connection, formats values for
 * datetime columns, and commits only if every statement succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Calleria.Tools.Common;
using System.Data.SqlClient;
using Calleria.Activation;

namespace Calleria.HQOutletDataSyncService
{
    public static class HQOutletDatasyncCommon
    {
        /// <summary>
        /// this process is helper for update/insert synchronize datatable
        /// </summary>
        /// <param name="JsonDataTable">source data from HQ json string converted datatable reference</param>
        /// <param name="FromDatabaseDataTable">records from table with set blank of datatable reference</param>
        /// <param name="pkc_fields_array">primary key fields with auto incremental column</param>        
        /// <param name="dtExcludeColumn">exclude columns for update (U) / insert (I) / update and insert both (B)</param>
        /// <returns>update / insert query with object list</returns>
        public static List<Tuple<string, List<Tuple<string, object>>>> SplitUpdateInsertDataTable(ref DataTable JsonDataTable, ref DataTable FromDatabaseDataTable, ref string[] pkc_fields_array, ref DataTable dtExcludeColumn)
        {
            DataTable dtEmpty = FromDatabaseDataTable.Clone();            
            List<Tuple<string, List<Tuple<string, object>>>> listUpdateInsert = new List<Tuple<string, List<Tuple<string, object>>>>();
            foreach (DataRow dr in JsonDataTable.Rows)
            {
                string FilterQuery = "";
                string WhereQuery = "";
                List<Tuple<string, object>> listWhereValues = new List<Tuple<string, object>>();
                string FilterSortExpression = string.Join(",", pkc_fields_array);
                // With keys id and code holding 7 and A, this builds the filter "id='7' and
                // code='A'" for the local rows and "id= @where_id and code= @where_code" for the
                // SQL, with the values kept as strings.
                foreach (string pkcfield in pkc_fields_array)
                {
                    string pkValue = dr[pkcfield].ToString();
                    FilterQuery = FilterQuery + (FilterQuery.Length > 0 ? " and " : "") + pkcfield + "='" + pkValue + "'";
                    WhereQuery = WhereQuery + (WhereQuery.Length > 0 ? " and " : "") + pkcfield + "= @where_" + pkcfield;
                    listWhereValues.Add(new Tuple<string, object>("@where_" + pkcfield, pkValue));
                }
                List<string> UpdateExcludeColumns = new List<string>(), InsertExcludeColumns = new List<string>();
                foreach (DataRow drExcludeColumns in dtExcludeColumn.Rows)
                {
                    string ExcludeStatement = drExcludeColumns["hodsec_exclude_statement"].ToString();
                    // Statement codes are matched as substrings of "B,U" and "B,I", so B lands in
                    // both lists. An empty statement also matches both, since every string
                    // contains the empty string. Field lists are split on commas, trimmed and
                    // lower-cased.
                    if ("B,U".Contains(ExcludeStatement))
                        UpdateExcludeColumns.AddRange(drExcludeColumns["hodsec_field_name"].ToString().ToLower().Split(',').Select(c => c.Trim()));
                    if ("B,I".Contains(ExcludeStatement))
                        InsertExcludeColumns.AddRange(drExcludeColumns["hodsec_field_name"].ToString().ToLower().Split(',').Select(c => c.Trim()));
                }

                // Each key field must exist in both tables. The matched local rows come back
                // sorted by the key fields.
                DataRow[] drFind = FromDatabaseDataTable.Select(FilterQuery, FilterSortExpression);                
                if (drFind.Length > 0)
                {
                    foreach (DataRow drF in drFind)
                    {
                        // SequenceEqual compares the rows position by position with Equals, so
                        // both tables need the same columns in the same order for an identical row
                        // to be skipped.
                        bool isSame = Enumerable.SequenceEqual(drF.ItemArray, dr.ItemArray);
                        if (!isSame)
                        {
                            //update pattern
                            List<string> listUpdateField = new List<string>();
                            List<Tuple<string, object>> listUpdateValues = new List<Tuple<string, object>>();
                            // Columns are taken from the local table and read by name from the
                            // incoming row, so the JSON table must contain each of them. Values
                            // are compared and sent as strings.
                            foreach (DataColumn dc in FromDatabaseDataTable.Columns)
                            {
                                string fVal = drF[dc.ColumnName].ToString(); //value from first table
                                string sVal = dr[dc.ColumnName].ToString(); //value from second table
                                if (!fVal.Equals(sVal) && !UpdateExcludeColumns.Contains(dc.ColumnName.ToLower()))
                                {
                                    listUpdateField.Add(dc.ColumnName + "= @" + dc.ColumnName);
                                    listUpdateValues.Add(new Tuple<string, object>("@" + dc.ColumnName, sVal));
                                }
                            }
                            // A row whose only differences lie in excluded columns produces no
                            // statement.
                            if (listUpdateField.Count > 0)
                            {
                                // The where values are appended after the set values, matching
                                // their order in the SQL text.
                                listUpdateValues.AddRange(listWhereValues);
                                string sqlString = "update " + FromDatabaseDataTable.TableName + " set " + string.Join(",", listUpdateField) + (WhereQuery.Trim().Length > 0 ? " where " + WhereQuery : "");
                                listUpdateInsert.Add(new Tuple<string, List<Tuple<string, object>>>(sqlString, listUpdateValues));
                            }

                        }
                    }
                }
                else
                {
                    // For a table named item with columns id and name, where id is excluded from
                    // inserts, this yields "insert into item (name) values(@name)" with one value.
                    List<string> listInsertField = new List<string>();
                    List<Tuple<string, object>> listInsertValues = new List<Tuple<string, object>>();
                    foreach (DataColumn dc in FromDatabaseDataTable.Columns)
                    {
                        string sVal = dr[dc.ColumnName].ToString(); //value from second table
                        if (!InsertExcludeColumns.Contains(dc.ColumnName.ToLower()))
                        {                                                        
                            listInsertField.Add(dc.ColumnName);
                            listInsertValues.Add(new Tuple<string, object>("@" + dc.ColumnName, sVal));
                        }
                    }
                    string sqlString = "insert into " + FromDatabaseDataTable.TableName + " (" + string.Join(",", listInsertField) + ") values(@" + string.Join(",@", listInsertField) + ")";
                    listUpdateInsert.Add(new Tuple<string, List<Tuple<string, object>>>(sqlString, listInsertValues));
                }
            }
            return listUpdateInsert;
        }
        /// <summary>       
        /// This method used for execution update and insert operation using sql command
        /// </summary>
        /// <param name="listUpdateInsert">update/insert list</param>
        /// <param name="dtSysColumns">column names with their type names</param>        
        /// <param name="sqlconnection">connection string to connect with</param>
        public static void RecordUpdateInsert(ref List<Tuple<string, List<Tuple<string, object>>>> listUpdateInsert,ref DataTable dtSysColumns, string sqlconnection)
        {
            // An empty list opens no connection.
            if (listUpdateInsert.Count > 0)
            {            
                SqlConnection sqlCon = new SqlConnection(sqlconnection);
                sqlCon.Open();
                // One transaction covers the whole list, so a failing statement rolls back
                // everything already run in this call.
                SqlTransaction myTrans = sqlCon.BeginTransaction();
                string query = "";
                string queryValues = "";                
                try
                {
                    foreach (Tuple<string, List<Tuple<string, object>>> tp in listUpdateInsert)
                    {
                        query = tp.Item1;
                        SqlCommand cmd = new SqlCommand(query, sqlCon, myTrans);
                        cmd.CommandTimeout = HQOutletDataSyncProcess.QUERY_TIMEOUT_IN_SECONDS;
                        queryValues = "";
                        foreach (Tuple<string, object> tpValue in tp.Item2)
                        {
                            queryValues += queryValues.Trim().Equals("") ? "" : ",";
                            // The parameter name without "@" is looked up in dtSysColumns. Where
                            // parameters keep their "where_" prefix in this lookup.
                            DataRow[] drv = dtSysColumns.Select("name='" + tpValue.Item1.Replace("@", "") + "'");
                            bool isDateTimeColumnType = false;
                            foreach(DataRow dr in drv)
                            {
                                if(dr["typename"].ToString().ToLower().Equals("datetime"))
                                {
                                    isDateTimeColumnType = true;
                                    break;
                                }
                            }                                                        
                            DateTime datTime = DateTime.Now;
                            // DateTime.TryParse uses the current culture. A parsed value is sent
                            // as text with a four-digit year and two-digit month, day, hour,
                            // minute and second, so fractions of a second are dropped. Values that
                            // do not parse are sent unchanged.
                            if (isDateTimeColumnType && DateTime.TryParse(tpValue.Item2.ToString(), out datTime))
                            {                                
                                string TValue = datTime.Year.ToString("000#") + "-" + datTime.Month.ToString("0#") + "-" + datTime.Day.ToString("0#") + " " + datTime.Hour.ToString("0#") + ":" + datTime.Minute.ToString("0#") + ":" + datTime.Second.ToString("0#");
                                // queryValues only feeds the error message below.
                                queryValues += tpValue.Item1 + "=" + TValue;
                                cmd.Parameters.AddWithValue(tpValue.Item1, TValue);
                            }
                            else
                            {
                                queryValues += tpValue.Item1 + "=" + tpValue.Item2;
                                cmd.Parameters.AddWithValue(tpValue.Item1, tpValue.Item2);
                            }                            
                        }
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                    myTrans.Commit();
                }
                catch (Exception exSyncUpdateInsert)
                {
                    if (myTrans != null)
                    { myTrans.Rollback(); }                                        
                    // The new exception names the last statement tried and its values. The
                    // original exception is not kept as an inner exception.
                    throw new Exception(exSyncUpdateInsert.Message + Environment.NewLine + "Query :: " + query + Environment.NewLine + "Query Value :: " + queryValues);
                }
                // Cleanup errors are swallowed, so a committed sync is not reported as failed.
                try
                {
                    if (myTrans != null)
                    { myTrans.Dispose(); }
                    if(sqlCon.State== ConnectionState.Open)
                    {
                        sqlCon.Close();
                        sqlCon.Dispose();
                    }
                }
                catch
                {
                    //Intentionally hide the error
                }
            }            
        }        
    }    
}
