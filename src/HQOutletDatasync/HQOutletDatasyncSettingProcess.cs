/*
 * Downloads the outlet's sync settings from the HQ server and stores the first returned setting
 * row through the usp_hq_outlet_datasync_setting stored procedure. All the work happens in the
 * constructor, so creating the object performs the web call and the database write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calleria.DataSync;
using System.Data;
using Calleria.Tools.Common;

namespace Calleria.HQOutletDataSyncService
{
    public class HQOutletDatasyncSettingProcess
    {

        public HQOutletDatasyncSettingProcess(string HQServerURL, string HQServerCRMId, string OutletServerCRMId, string outletDatabaseVersion, string HQServerCompanyId)
        {
            string uriString = HQServerURL + "/HQSService.svc/OutletDataSyncSetting";
            // Parameters travel as slash-separated path segments in this fixed order, for example
            // "101/202/3.5/1".
            string data = HQServerCRMId + "/" + OutletServerCRMId + "/" + outletDatabaseVersion + "/" + HQServerCompanyId;
            string HQSetting = WebRequestProcess.WebAPIRequest(WebRequestProcess.contentType.Json, uriString, data, WebRequestProcess.RequestMethod.Get, "");
            DataTable dtException = Convertion.nRowsJSONToDataTable_With_Use_JsonConvert_DeserializeObject(HQSetting);
            // The reply must parse to at least one row with Exception and data columns; otherwise
            // reading row 0 throws to the caller.
            string ExceptionString = dtException.Rows[0]["Exception"].ToString();
            string DataString = dtException.Rows[0]["data"].ToString();
            DataString = (DataString.Trim().Length.Equals(0) ? "[]" : DataString.Trim());
            // A non-empty exception or an empty data array stores nothing, and the caller's
            // re-read of the settings table then finds no rows.
            if (!DataString.Equals("[]") && ExceptionString.Trim().Length.Equals(0))
            {
                DataTable dt = Convertion.nRowsJSONToDataTable_With_Use_JsonConvert_DeserializeObject(DataString);
                
                List<object> listSettingValues = new List<object>();
                DataRow[] drs = dt.Select("");
                foreach (DataRow dr in drs)
                {
                    // Each field must convert to its type, or the exception reaches the caller
                    // before anything is stored.
                    int hods_id = Convert.ToInt32(dr["hods_id"].ToString());
                    long hods_crm_customer_id = Convert.ToInt64(dr["hods_crm_customer_id"].ToString());
                    string hods_base_url = dr["hods_base_url"].ToString();
                    int hods_interval_hour = Convert.ToInt32(dr["hods_interval_hour"].ToString());
                    int hods_interval_minute = Convert.ToInt32(dr["hods_interval_minute"].ToString());
                    int hods_interval_seconds = Convert.ToInt32(dr["hods_interval_seconds"].ToString());
                    int hods_datasync_max_records_count = Convert.ToInt32(dr["hods_datasync_max_records_count"].ToString());
                    bool hods_active = Convert.ToBoolean(dr["hods_active"].ToString());

                    // The eight values are handed to the stored procedure in this order.
                    listSettingValues.Add(hods_id);
                    listSettingValues.Add(hods_crm_customer_id);
                    listSettingValues.Add(hods_base_url);
                    listSettingValues.Add(hods_interval_hour);
                    listSettingValues.Add(hods_interval_minute);
                    listSettingValues.Add(hods_interval_seconds);
                    listSettingValues.Add(hods_datasync_max_records_count);
                    listSettingValues.Add(hods_active);
                    Calleria.Tools.Common.SQLCMD.executeStoreProcedure(ref listSettingValues, "usp_hq_outlet_datasync_setting", HQOutletDataSyncProcess.QUERY_TIMEOUT_IN_SECONDS);                    
                    // Only the first returned row is stored.
                    break; 
                }
            }
        }
    }
}
