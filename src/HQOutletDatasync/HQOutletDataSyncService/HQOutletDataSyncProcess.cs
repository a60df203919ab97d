/*
 * Synchronises table rows between the outlet database and an HQ web service, driven by the rows of
 * hq_outlet_datasync_header that match the requested HTTP method, optionally narrowed to one
 * header id. For each header, the constructor builds URL path segments from configured argument
 * scripts, either by substituting $-prefixed variables or by running the script as a SQL scalar
 * query. A POST header reads the oldest unsent rows newer than the stored timestamp and sends them
 * as an escaped JSON string; on a "success" reply it stores the highest timestamp it sent. A GET
 * header loops over fetched batches and passes each to saveGetData, which compares the received
 * rows with local rows by primary key, applies the changes and queues the new header timestamp in
 * the same call. When bs.hodh_id is set, failures are thrown to the caller; otherwise they are
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Calleria.Tools.Common;
using Calleria.DataSync;

namespace Calleria.HQOutletDataSyncService
{
    public class HQOutletDataSyncProcess
    {
        /// <summary>
        /// Timeout in seconds, passed to every SQL helper call and to every connection request in
        /// this class.
        /// </summary>
        internal const int QUERY_TIMEOUT_IN_SECONDS = 500;

        /// <summary>
        /// Runs the whole synchronisation for the headers selected by bs.hodh_uri_method and
        /// bs.hodh_id. When GetDataCountOnly is true, a GET header stops at its first non-empty
        /// batch and reports that batch's row count through HQDataCount instead of saving it.
        /// HQDataCount stays 0 if no such batch is reached.
        /// </summary>
        public HQOutletDataSyncProcess(ref BaseSetting bs, bool GetDataCountOnly, out long HQDataCount)
        {
            // Step marker written into the outer catch's message; it stays 0 until the first
            // header's settings have been read, so 0 points to a failure while loading headers.
            int line_number = 0;
            HQDataCount = 0;

            // These are declared outside the try so that the outer catch can report the current
            // URL, argument path and table name.
            string URL = "";
            string sValue = "";
            string sTableName = "";
            string dataForPostMethod = "";
            string JsonResult = "";
            string JsonResultException = "";
            try
            {
                // Headers run in hodh_process_order. When bs.hodh_id > 0 the run is limited to
                // that one header, and the same setting makes failures throw instead of being
                // logged.
                DataTable dt = SQLDT.dataTable("select * from hq_outlet_datasync_header with(nolock) where hodh_uri_method='" + bs.hodh_uri_method + "'" + (bs.hodh_id > 0 ? " and hodh_id=" + bs.hodh_id : "") + " order by hodh_process_order", SQLConnection.getServerConnection(QUERY_TIMEOUT_IN_SECONDS, ""), QUERY_TIMEOUT_IN_SECONDS);
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow r in dt.Rows)
                    {
                        #region "HQVariable Fixed List"
                        // The variable list is rebuilt for each header, so a timestamp advanced
                        // during one header's GET batches does not carry over into the next
                        // header.
                        List<HQVariable> HQVariables = new List<HQVariable>();
                        HQVariables.Add(new HQVariable { Name = "hqservercrmcustomercode", Value = bs.HQServer_CRMCustomerId });
                        HQVariables.Add(new HQVariable { Name = "outletcrmcustomercode", Value = bs.RegistrationMaster_CRMCustomerId });
                        HQVariables.Add(new HQVariable { Name = "outletdatabaseversion", Value = bs.DatabaseVersion });
                        HQVariables.Add(new HQVariable { Name = "outletcompanyid", Value = bs.CompanyMaster_CompanyId });
                        HQVariables.Add(new HQVariable { Name = "hods_datasync_max_records_count", Value = bs.hods_datasync_max_records_count });
                        HQVariables.Add(new HQVariable { Name = "outletserversecureid", Value = bs.license_secureid });
                        #endregion
                        #region "HQVariable from database"
                        // Header columns are read through ToString and then converted, so a DBNull
                        // column becomes an empty string, and Convert.ToInt32 or Convert.ToBoolean
                        // then throws into the outer catch.
                        int hodh_id = Convert.ToInt32(r["hodh_id"].ToString());
                        HQVariables.Add(new HQVariable { Name = "hodh_id", Value = hodh_id });

                        string hodh_name = r["hodh_name"].ToString();

                        int hodh_hq_server_data_sync_process_id = Convert.ToInt32(r["hodh_hq_server_data_sync_process_id"].ToString());
                        HQVariables.Add(new HQVariable { Name = "hodh_hq_server_data_sync_process_id", Value = hodh_hq_server_data_sync_process_id });

                        int hodh_process_order = Convert.ToInt32(r["hodh_process_order"].ToString());

                        string hodh_uri = r["hodh_uri"].ToString();
                        string hodh_uri_method = r["hodh_uri_method"].ToString();
                        sTableName = r["hodh_table_name"].ToString();
                        string hodh_post_method_table_where_condition = r["hodh_post_method_table_where_condition"].ToString();
                        string hodh_join_query_script = r["hodh_join_query_script"].ToString();
                        // Highest timestamp already exchanged for this header, stored as a number.
                        // POST selects only rows above it, and an argument script can send it to
                        // HQ through $hodh_last_recived_timestamp_value.
                        long lastRecivedTimestampValue = Convert.ToInt64(r["hodh_last_recived_timestamp_value"].ToString());
                        HQVariables.Add(new HQVariable { Name = "hodh_last_recived_timestamp_value", Value = lastRecivedTimestampValue });

                        // An inactive header never enters the while loop, so it is skipped
                        // entirely.
                        bool hodh_active = Convert.ToBoolean(r["hodh_active"].ToString());
                        #endregion

                        // URL holds only the base address and endpoint. The argument path in
                        // sValue is passed to WebAPIRequest separately and is joined with URL only
                        // in log and error texts.
                        URL = bs.hods_base_url + "/HQSService.svc/" + hodh_uri;

                        // Counts the GET batches for this header. When bs.hodh_id is set, only a
                        // save failure in the first batch throws; a failure in any later batch
                        // just ends the loop.
                        int batchCount = 0;

                        line_number = 1;

                        // The loop ends only by break, return or exception. POST always breaks
                        // after one pass. GET repeats until HQ returns "[]", returns an exception,
                        // or a save fails. Any other method breaks at once.
                        while (hodh_active)
                        {
                            sValue = "";
                            #region "Build URL"
                            // The arguments are re-read and re-evaluated on every pass, so an
                            // argument that uses the timestamp variable picks up the value
                            // advanced after the previous GET batch.
                            DataTable dtUrlArgument = SQLDT.dataTable("select hodua_script from hq_outlet_datasync_url_argument where hodua_hodh_id=" + hodh_id + " order by hodua_order", SQLConnection.getServerConnection(QUERY_TIMEOUT_IN_SECONDS, ""), QUERY_TIMEOUT_IN_SECONDS);
                            foreach (DataRow r_UrlArgument in dtUrlArgument.Rows)
                            {
                                #region "Replace Variable with value"
                                object result = null;
                                string script = r_UrlArgument["hodua_script"].ToString();
                                // Example with outletcompanyid = 5: the script '$outletcompanyid'
                                // matches exactly, so result becomes "5" and no SQL runs. The
                                // script 'select x from t where id=$outletcompanyid' has each
                                // variable replaced in turn and is then run as a scalar query.
                                foreach (HQVariable variable in HQVariables)
                                {
                                    if (script.Trim().Equals("$" + variable.Name.Trim()))
                                    {
                                        result = script.Replace("$" + variable.Name.Trim(), variable.Value.ToString());
                                        break;
                                    }

                                    script = script.Replace("$" + variable.Name.Trim(), variable.Value.ToString());
                                }

                                // A script that is blank after substitution produces no result and
                                // adds no segment.
                                if (result == null && script.Trim().Length > 0)
                                {
                                    result = SQLCMD.executeScalar(script, SQLConnection.getServerConnection(QUERY_TIMEOUT_IN_SECONDS, ""), QUERY_TIMEOUT_IN_SECONDS);
                                }
                                #endregion

                                // Non-null results are joined with '/'; for example, results 12
                                // and 3456 give "12/3456".
                                if (result != null) sValue += (sValue.Trim().Length > 0 ? "/" : "") + result.ToString();
                            }
                            #endregion

                            JsonResult = "";
                            // Angle brackets in the path are swapped for » and « before it is
                            // sent; the logged texts keep the unswapped sValue.
                            string urlPostGet = sValue.Replace(">", "»").Replace("<", "«");
                            if (hodh_uri_method.ToLower().Equals("post"))
                            {
                                #region "Table records collection from source"
                                // Takes the table's first timestamp-typed column by column_id.
                                // POST selects and orders rows by its numeric value, so a table
                                // without one is rejected by the throw below.
                                object timeStampColumn = SQLCMD.executeScalar("select name from sys.columns where (type_name(system_type_id)='timestamp') and object_id=object_id('" + sTableName + "') order by column_id", SQLConnection.getServerConnection(QUERY_TIMEOUT_IN_SECONDS, ""), QUERY_TIMEOUT_IN_SECONDS);
                                timeStampColumn = timeStampColumn == null ? "" : timeStampColumn;
                                if (timeStampColumn.ToString().Length.Equals(0))
                                {
                                    throw new Exception("Timestamp field is mandatory. Field not found in " + sTableName);
                                }
                                // The stored procedure builds the list of every non-timestamp
                                // column name, which is used as a comma-separated select list. The
                                // raw timestamp is therefore left out of the JSON and sent only as
                                // timestampvalue.
                                List<object> SP_Parameters = new List<object>();
                                SP_Parameters.Add("name");
                                SP_Parameters.Add("from sys.columns where type_name(system_type_id)<>'timestamp' and object_id=object_id('" + sTableName + "') order by column_id");
                                object coulumnList = SQLCMD.executeStoreProcedure(ref SP_Parameters, "usp_get_field_value_collection_with_comma", QUERY_TIMEOUT_IN_SECONDS);

                                // Example: with max count 500 and last value 1000 this gives
                                // "select top 500 <cols>, (ts+0) as timestampvalue from T<join>
                                // where (ts+0)>1000 [and <condition>] order by timestampvalue", so
                                // each POST sends the oldest unsent rows. The join script is
                                // appended directly after the table name.
                                string queryForPost = "select top " + bs.hods_datasync_max_records_count + " " + coulumnList + ", (" + timeStampColumn + "+0) as timestampvalue from " + sTableName + hodh_join_query_script + " where  (" + timeStampColumn + "+0)>" + lastRecivedTimestampValue + (hodh_post_method_table_where_condition.Trim().Length > 0 ? " and " : "") + hodh_post_method_table_where_condition + " order by timestampvalue";
                                DataTable sourceDataSyncRecords = SQLDT.dataTable(queryForPost, SQLConnection.getServerConnection(QUERY_TIMEOUT_IN_SECONDS, ""), QUERY_TIMEOUT_IN_SECONDS);

                                long newTimeStampValue=0;
                                // Highest timestamp in this batch. On an empty result Compute
                                // yields DBNull, TryParse fails and the value stays 0, but the
                                // empty case breaks below before the value is used.
                                long.TryParse(sourceDataSyncRecords.Compute("max(timestampvalue)", string.Empty).ToString(), out newTimeStampValue);

                                // No rows are newer than the stored timestamp, so nothing is sent
                                // and the header ends; this is thrown as an error only when a
                                // single header was requested.
                                if (sourceDataSyncRecords.Rows.Count.Equals(0))
                                {
                                    if (bs.hodh_id > 0) throw new Exception("Post Json URL : " + URL + "/" + sValue + Environment.NewLine + "Table Name : " + sTableName + Environment.NewLine + " No records in outlet server.");
                                    Log log = new Log();
                                    log.WriteHQOutletDataSyncInformationLog("OutletServerPostData", "Post Json URL : " + URL + "/" + sValue + Environment.NewLine + "Table Name : " + sTableName + Environment.NewLine + " No records in outlet server.");
                                    break;
                                }

                                // The four replacements act in order, each on the previous output.
                                // A backslash pair becomes \/, an escaped quote gets an extra
                                // backslash, every / is prefixed with a backslash, and then every
                                // quote is. The result is wrapped as the Data string of a JSON
                                // object.
                                dataForPostMethod = sourceDataSyncRecords.DataTableToJsonWithJsonNet(new List<string>() { "[,(", "],)" });
                                dataForPostMethod = dataForPostMethod.Replace(@"\\", @"\/");
                                dataForPostMethod = dataForPostMethod.Replace(@"\""", @"\\""");
                                dataForPostMethod = dataForPostMethod.Replace(@"/", @"\/");
                                dataForPostMethod = dataForPostMethod.Replace(@"""", @"\""");
                                dataForPostMethod = "{\"Data\":\"" + dataForPostMethod + "\"}";
                                #endregion
                                JsonResult = WebRequestProcess.WebAPIRequest(WebRequestProcess.contentType.Json, URL, urlPostGet, WebRequestProcess.RequestMethod.Post, dataForPostMethod);
                                #region "Compare feedback JSON and update timestamp in source table"
                                // The HQ reply is parsed into a table whose first row carries
                                // 'data' and 'exception'. If the reply yields no rows, Rows[0]
                                // throws into the outer catch.
                                DataTable dtReturnValue = Convertion.nRowsJSONToDataTable_With_Use_JsonConvert_DeserializeObject(JsonResult);

                                string stResult = dtReturnValue.Rows[0]["data"].ToString();

                                JsonResultException = dtReturnValue.Rows[0]["exception"] == null ? "" : dtReturnValue.Rows[0]["exception"].ToString();

                                // When HQ reports an exception the stored timestamp is not
                                // advanced, so the same rows are selected and sent again on the
                                // next run.
                                if (JsonResultException.Trim().Length > 0)
                                {
                                    if (bs.hodh_id > 0) throw new Exception("DataRecivedFromHQ URL : " + URL + "/" + sValue + Environment.NewLine + "Table Name : " + sTableName + Environment.NewLine + " Server responce exception is " + JsonResultException + Environment.NewLine + " Post Json Data : " + dataForPostMethod);
                                    Log log = new Log();
                                    log.WriteHQOutletDataSyncInformationLog("DataRecivedFromHQ", "URL : " + URL + "/" + sValue + Environment.NewLine + "Table Name : " + sTableName + Environment.NewLine + " Server responce exception is " + JsonResultException + Environment.NewLine + " Post Json Data : " + dataForPostMethod);
                                }
                                else if (stResult.ToLower().Trim().Equals("success"))
                                {
                                    #region "Update source table"

                                    // The datetime columns of the synced table are handed to
                                    // RecordUpdateInsert along with the queued statement.
                                    DataTable dtTableField = SQLDT.dataTable("select type_name(system_type_id) as typename, name from sys.columns where  type_name(system_type_id)='datetime' and object_id=object_id('" + sTableName + "')", SQLConnection.getServerConnection(QUERY_TIMEOUT_IN_SECONDS, ""), QUERY_TIMEOUT_IN_SECONDS);
                                    List<Tuple<string, List<Tuple<string, object>>>> query_collection = new List<Tuple<string, List<Tuple<string, object>>>>();
                                    // On success only the header's sync date and stored timestamp
                                    // change; no synced rows are modified. The next run therefore
                                    // continues after newTimeStampValue.
                                    query_collection.Add(new Tuple<string, List<Tuple<string, object>>>("update hq_outlet_datasync_header set hodh_datasync_date=getdate(), hodh_last_recived_timestamp_value=@hodh_last_recived_timestamp_value where hodh_id=" + hodh_id, new List<Tuple<string, object>>() { new Tuple<string, object>("@hodh_last_recived_timestamp_value", newTimeStampValue) }));
                                    HQOutletDatasyncCommon.RecordUpdateInsert(ref query_collection, ref dtTableField, SQLConnection.getServerConnection(QUERY_TIMEOUT_IN_SECONDS, ""));
                                    #endregion
                                }
                                #endregion
                                // POST sends one batch per call for each header; any remaining
                                // newer rows wait for the next run.
                                break;
                            }
                            else if (hodh_uri_method.ToLower().Equals("get"))//For Get
                            {
                                #region "Get Method"
                                // GET sends an empty body; only the argument path accompanies the
                                // request.
                                JsonResult = WebRequestProcess.WebAPIRequest(WebRequestProcess.contentType.Json, URL, urlPostGet, WebRequestProcess.RequestMethod.Get, "");

                                #region "Compare feedback JSON and update timestamp in source table"
                                DataTable dtReturnValue = Convertion.nRowsJSONToDataTable_With_Use_JsonConvert_DeserializeObject(JsonResult);

                                string stResult = dtReturnValue.Rows[0]["data"].ToString();

                                JsonResultException = dtReturnValue.Rows[0]["exception"] == null ? "" : dtReturnValue.Rows[0]["exception"].ToString();

                                // Every GET reply is logged before its contents are checked.
                                Log log = new Log();
                                log.WriteHQOutletDataSyncInformationLog("DataRecivedFromHQ", "URL : " + URL + "/" + sValue + Environment.NewLine + "Table Name : " + sTableName);
                                if (JsonResultException.Trim().Length > 0)
                                {
                                    if (bs.hodh_id > 0) throw new Exception("DataRecivedFromHQ URL : " + URL + "/" + sValue + Environment.NewLine + "Table Name : " + sTableName + Environment.NewLine + " Server responce exception is " + JsonResultException);
                                    log.WriteHQOutletDataSyncInformationLog("DataRecivedFromHQ", "URL : " + URL + "/" + sValue + Environment.NewLine + "Table Name : " + sTableName + Environment.NewLine + " Server responce exception is " + JsonResultException);
                                    break;
                                }
                                else if (!stResult.Equals("[]"))
                                {
                                    // Count-only mode takes the row count of the first table in
                                    // the first non-empty batch and returns without saving.
                                    // Returning from the constructor also skips every remaining
                                    // header.
                                    if (GetDataCountOnly)
                                    {
                                        var jsonArrayDatatable = new DynamicJsonArray().ToDatatable(stResult);
                                        HQDataCount = jsonArrayDatatable[0].Rows.Count;
                                        return;
                                    }

                                    batchCount++;
                                    new Log().WriteDataSyncInformationLog(sTableName, "Batch Count " + batchCount);
                                    try
                                    {
                                        // saveGetData applies the batch and queues the header's
                                        // new timestamp in the same RecordUpdateInsert call. It
                                        // returns the highest timestampvalue in the batch.
                                        long newLastRecivedTimestampValue = saveGetData(hodh_id, sTableName, stResult);
                                        // Updating the in-memory variable means the next pass
                                        // rebuilds the arguments with the new value; a return of 0
                                        // leaves the variable unchanged.
                                        if (newLastRecivedTimestampValue > 0)
                                        {
                                            foreach (HQVariable HQVar in HQVariables)
                                            {
                                                if (HQVar.Name.ToLower().Equals("hodh_last_recived_timestamp_value"))
                                                {
                                                    HQVar.Value = newLastRecivedTimestampValue;
                                                    break;
                                                }
                                            }
                                        }

                                        new Log().WriteDataSyncInformationLog(sTableName, "Batch Count " + batchCount + " saved.", true);
                                    }
                                    catch (Exception ex1)
                                    {
                                        if (bs.hodh_id > 0)
                                        {
                                            if (batchCount.Equals(1))
                                            {
                                                throw new Exception("HQOutletDataSyncSaveRecivedData Log write from HQOutletDataSyncProcess" + Environment.NewLine + "Table name : " + sTableName + ". URL : " + URL + "/" + sValue + Environment.NewLine + "Responce Json Data : " + stResult + Environment.NewLine + "Responce Exception : " + JsonResultException + Environment.NewLine + "Exception " + ex1.Message);
                                            }
                                        }
                                        else
                                        {
                                            Log log1 = new Log();
                                            log1.WriteHQOutletDataSyncLog("HQOutletDataSyncSaveRecivedData", "Log write from HQOutletDataSyncProcess" + Environment.NewLine + "Table name : " + sTableName + ". URL : " + URL + "/" + sValue + Environment.NewLine + "Responce Json Data : " + stResult + Environment.NewLine + "Responce Exception : " + JsonResultException, ex1);
                                        }
                                        // Any save failure ends this header's batches, and the
                                        // in-memory timestamp is not advanced for the failed
                                        // batch.
                                        break;
                                    }
                                }
                                else
                                {
                                    // With bs.hodh_id set, "[]" throws even when earlier batches
                                    // of this header were already saved in this call.
                                    if (bs.hodh_id > 0) throw new Exception("DataRecivedFromHQ Recived Data : " + stResult + "(New/Modified data not found in  " + sTableName + " from HQ server.");
                                    Log log1 = new Log();
                                    log1.WriteHQOutletDataSyncInformationLog("DataRecivedFromHQ", "Recived Data : " + stResult + "(New/Modified data not found in  " + sTableName + " from HQ server.)", true);
                                    break;
                                }
                                #endregion
                                #endregion
                            }
                            else
                            {
                                // Methods other than post and get, compared case-insensitively, do
                                // nothing for the header.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // With a single header requested, the error is rethrown with this context.
                // Otherwise it is logged, and because the catch sits outside the header loop, the
                // remaining headers are not processed.
                if (bs.hodh_id > 0) throw new Exception("HQOutletDataSyncProcess " + line_number + ", Method " + bs.hodh_uri_method + Environment.NewLine + "URL : " + URL + "/" + sValue + Environment.NewLine + "Table Name : " + sTableName + Environment.NewLine + "Exception " + ex.Message);
                Log log = new Log();
                log.WriteHQOutletDataSyncLog("HQOutletDataSyncSettingCheck_"+bs.hodh_uri_method, "Log write from HQOutletDataSyncProcess " + line_number + Environment.NewLine + "URL : " + URL + "/" + sValue + Environment.NewLine + "Table Name : " + sTableName, ex);
            }
        }

        /// <summary>
        /// Applies one GET batch. It parses the JSON, loads the table's primary key, fetches the
        /// local rows whose key values appear in the batch, and lets SplitUpdateInsertDataTable
        /// build statements from the received and local tables. It then appends the header
        /// timestamp update and runs everything through RecordUpdateInsert.
        /// </summary>
        long saveGetData(int hodh_id, string hodh_table_name, string responceData)
        {
            // Step marker prefixed to the rethrown error message, so the caller can tell which
            // stage failed.
            int line_number = 0;
            long newTimeStampValue = 0;
            try
            {
                // Only the first parsed table is used below; an empty list makes the index throw.
                List<DataTable> dtGetCollection = new DynamicJsonArray().ToDatatable(responceData);

                line_number = 1;
                // Primary key columns come from usp_table_constraint_list, matched on table_view
                // and constraint_type. The details value is split on commas, so 'id,branch' gives
                // two key fields.
                DataTable dtTableConstrainList = SQLDT.dataTable("usp_table_constraint_list", SQLConnection.getServerConnection(QUERY_TIMEOUT_IN_SECONDS, ""), QUERY_TIMEOUT_IN_SECONDS);
                line_number = 2;
                DataRow[] rs = dtTableConstrainList.Select("constraint_type='Primary key' and table_view='" + hodh_table_name + "'");
                string[] primaryKeyFields = rs.Length > 0 ? rs[0]["details"].ToString().Split(',') : null;

                string StrPk_Values = "";
                // Without a primary key, received rows cannot be matched to local rows, so the
                // batch is rejected and the rejection is logged.
                if (primaryKeyFields == null)
                {
                    new Log().WriteHQOutletDataSyncInformationLog("DataRecivedFromHQ", "Exception : Unable to save due to primary key is mandatory for data sync. Please add primary key for the table " + Environment.NewLine + "Recived Data : " + responceData, true);
                    throw new Exception("Primary key is mandatory for data sync. Please add primary key for the table " + hodh_table_name + ".");
                }

                line_number = 3;
                DataTable dtTableField = SQLDT.dataTable("select type_name(system_type_id) as typename, name from sys.columns where  type_name(system_type_id)='datetime' and object_id=object_id('" + hodh_table_name + "')", SQLConnection.getServerConnection(QUERY_TIMEOUT_IN_SECONDS, ""), QUERY_TIMEOUT_IN_SECONDS);

                line_number = 4;
                #region "Usp parameter collection"
                List<object> SP_Parameters = new List<object>();
                SP_Parameters.Add("name");
                // The column list leaves out timestamp, image and identity columns. It shapes both
                // the projection of the received rows and the local select, so each listed column
                // must exist in the received JSON or ToTable throws.
                SP_Parameters.Add("from sys.columns where (type_name(system_type_id) not in ('timestamp','image') and is_identity=0) and object_id=object_id('" + hodh_table_name + "') order by column_id");
                object coulumnList = SQLCMD.executeStoreProcedure(ref SP_Parameters, "usp_get_field_value_collection_with_comma", QUERY_TIMEOUT_IN_SECONDS);
                #endregion

                line_number = 5;
                DataTable interfaceDt = dtGetCollection[0];
                interfaceDt.TableName = hodh_table_name;

                new Log().WriteHQOutletDataSyncInformationLog("DataRecivedFromHQ", "Recived Data count " + interfaceDt.Rows.Count, true);

                line_number = 6;
                // The batch's highest timestampvalue becomes the new stored value. The column is
                // then removed, since it is not part of the column list used for the local table.
                newTimeStampValue = Convert.ToInt64(interfaceDt.Compute("max(timestampvalue)", string.Empty));
                interfaceDt.Columns.Remove("timestampvalue");

                line_number = 7;
                // With distinct set to false, ToTable keeps every received row and only projects
                // the listed columns, in list order.
                DataTable distinctInterfaceDt = interfaceDt.DefaultView.ToTable(false, coulumnList.ToString().Split(','));
                distinctInterfaceDt.TableName = hodh_table_name;

                line_number = 8;
                // The key fields also order the local select.
                string orderBy = string.Join(",", primaryKeyFields);
                // One IN filter is built per key field and joined with "and". For example, keys
                // id,branch with received ids 1 and 2 and branch A give "id in ('1','2') and
                // branch in ('A')". Single quotes inside values are doubled.
                foreach (var pkfield in primaryKeyFields)
                {
                    StrPk_Values += StrPk_Values.Trim().Length > 0 ? " and " : "";
                    // Grouping by the key value and taking the first row of each group keeps one
                    // row per distinct value, so repeated values appear only once in the IN list.
                    string[] rds = interfaceDt.AsEnumerable()
                        .GroupBy(r => new { Col1 = r[pkfield] })
                        .Select(g => g.OrderBy(r => r[pkfield]).First()).CopyToDataTable().Rows.Cast<DataRow>()
                        .Select(row => row[pkfield.Trim()].ToString().Replace("'", "''")).ToArray();
                    StrPk_Values = StrPk_Values + pkfield + " in ('" + String.Join("','", rds) + "')";
                }

                line_number = 9;
                // Each key field is filtered on its own, so local rows matching any combination of
                // the listed values are returned for comparison.
                string interfaceTableDbQuery = "select " + coulumnList + " from " + hodh_table_name + (StrPk_Values.Trim().Length > 0 ? " where " + StrPk_Values : "") + (orderBy.Trim().Length > 0 ? " order by " + orderBy : "");

                DataTable sourceDb = SQLDT.dataTable(interfaceTableDbQuery, SQLConnection.getServerConnection(QUERY_TIMEOUT_IN_SECONDS, ""), QUERY_TIMEOUT_IN_SECONDS);
                sourceDb.TableName = hodh_table_name;

                line_number = 10;
                // diff takes the local table's schema and receives the projected incoming rows, so
                // the two tables passed on have the same columns.
                DataTable diff = sourceDb.Clone();
                foreach (DataRow r in distinctInterfaceDt.Rows)
                {
                    diff.ImportRow(r);
                }

                line_number = 11;
                // For each exclude statement, the header's excluded field names are gathered into
                // one string. FOR XML PATH concatenates them and STUFF removes the first
                // character, so fields a and b under one statement give " a, b".
                DataTable GetDataSyncExcludeColumnListDt = SQLDT.dataTable("select hodsec_exclude_statement, stuff((select distinct ', ' + hodsec_field_name " +
                                                                            " from hq_outlet_data_sync_exclude_column where hodsec_hodh_id=" + hodh_id + " and hodsec_exclude_statement=e.hodsec_exclude_statement for xml path('')),1,1,'') as hodsec_field_name" +
                                                                            " from hq_outlet_data_sync_exclude_column e where hodsec_hodh_id=" + hodh_id + " group by hodsec_exclude_statement", SQLConnection.getServerConnection(QUERY_TIMEOUT_IN_SECONDS, ""), QUERY_TIMEOUT_IN_SECONDS);

                line_number = 12;
                List<Tuple<string, List<Tuple<string, object>>>> query_collection = HQOutletDatasyncCommon.SplitUpdateInsertDataTable(ref diff, ref sourceDb, ref primaryKeyFields, ref GetDataSyncExcludeColumnListDt);

                line_number = 13;
                // The header timestamp update is queued last in the same collection, so it is
                // submitted together with the row changes in one RecordUpdateInsert call.
                query_collection.Add(new Tuple<string, List<Tuple<string, object>>>("update hq_outlet_datasync_header set hodh_datasync_date=getdate(), hodh_last_recived_timestamp_value=@hodh_last_recived_timestamp_value where hodh_id=" + hodh_id, new List<Tuple<string, object>>() { new Tuple<string, object>("@hodh_last_recived_timestamp_value", newTimeStampValue) }));

                line_number = 14;
                HQOutletDatasyncCommon.RecordUpdateInsert(ref query_collection, ref dtTableField, SQLConnection.getServerConnection(QUERY_TIMEOUT_IN_SECONDS, ""));
                line_number = 15;
            }
            catch (Exception ex)
            {
                // Only the step marker and the message are passed on; the constructor's GET branch
                // catches this for each batch.
                throw new Exception("Line Number " + line_number + Environment.NewLine + ex.Message);
            }

            return newTimeStampValue;
        }
    }
}
