/*
 * Starts one background run of the HQ outlet data sync in "Post" mode. It follows the same checks
 * and steps as the Get starter and differs only in the method marker stored in the settings
 * object. Each call returns early while the previous thread is alive. It then validates the outlet
 * registration, fetches and stores the HQ settings if absent, and derives the interval. A worker
 * is started only when no thread reference was passed in, and every failure is logged with the
 * reference cleared.
 */
using System;
using System.Linq;
using System.Threading;
using System.Data;
using Newtonsoft.Json;
using Calleria.DataSync;
using System.Data.SqlClient;
using Calleria.Activation;

namespace Calleria.HQOutletDataSyncService
{    
    public class HQOutletDataSyncPost
    {
        /// <summary>start process for HQ datasync post</summary>
        /// <param name="hqthreadPost">thread instance that need to process</param>
        /// <param name="Interval">interval set before call next thread</param>
        public void Start(ref Thread hqthreadPost, ref double Interval)
        {
            try
            {
                // This is recorded before the reference changes, and it separates "start a new
                // worker" from "clear the one that finished".
                bool hasNoThread = hqthreadPost == null;
                if (hqthreadPost != null)
                    if (hqthreadPost.IsAlive)
                        return;

                BaseSetting bs = new BaseSetting();
                // This is a default that the max records value from the settings rows replaces
                // below.
                bs.hods_datasync_max_records_count = 1000;

                // The ids used later come from the first company row whose outlet registration id
                // is above zero.
                DataTable dt = Calleria.Tools.Common.SQLDT.dataTable("select cmp_id, cmp_outlet_registered_id from company_master with(nolock) where isnull(cmp_outlet_registered_id,0)>0", Calleria.Tools.Common.SQLConnection.getServerConnection(HQOutletDataSyncProcess.QUERY_TIMEOUT_IN_SECONDS));
                if (dt.Rows.Count.Equals(0))
                    throw new Exception("Company not register to HQ Server.");


                object objRMVersion = Calleria.Tools.Common.SQLCMD.executeScalar("select rm_version from registration_master with(nolock)", Calleria.Tools.Common.SQLConnection.getServerConnection(HQOutletDataSyncProcess.QUERY_TIMEOUT_IN_SECONDS));
                // A null version is replaced by 0, because its text form is sent to the settings
                // download below.
                objRMVersion = (objRMVersion == null ? 0 : objRMVersion);
                decimal.TryParse(objRMVersion.ToString(), out bs.DatabaseVersion);

                object objOptid = Calleria.Tools.Common.SQLCMD.executeScalar("select optid from options with(nolock) where optname='hqoutletdb'", Calleria.Tools.Common.SQLConnection.getServerConnection(HQOutletDataSyncProcess.QUERY_TIMEOUT_IN_SECONDS));
                // A missing option row yields "0", which always fails the id comparison below
                // because the company query only returns positive ids.
                objOptid = (objOptid == null ? "0" : objOptid);
                long optid = 0;
                long.TryParse(objOptid.ToString(), out optid);

                bs.oar = Calleria.Activation.RegistrationLicenseData.getData("");
                bs.hodh_id = 0;
                bs.RegistrationMaster_CRMCustomerId = bs.oar.CustomerId;
                bs.CompanyMaster_CompanyId = Convert.ToInt32(dt.Rows[0]["cmp_id"].ToString());
                bs.CompanyMaster_CRMCustomerId = Convert.ToInt64(dt.Rows[0]["cmp_outlet_registered_id"].ToString());
                bs.license_secureid = bs.oar.SecureId;
                // This marker is the only value set differently from the Get starter.
                bs.hodh_uri_method = "Post";

                // The company's outlet id and the hqoutletdb option must agree, or the run ends
                // with an error.
                if (!bs.CompanyMaster_CRMCustomerId.Equals(optid))
                    throw new Exception("HQ CRM Id mismatched.");

                DataTable dtHQsetting = Calleria.Tools.Common.SQLDT.dataTable("select * from hq_outlet_datasync_setting with(nolock)", Calleria.Tools.Common.SQLConnection.getServerConnection(HQOutletDataSyncProcess.QUERY_TIMEOUT_IN_SECONDS));
                // Settings are fetched only when none are stored. The CRM data must report server
                // type 1, a non-empty HQ URL and a parent id of 0, and the settings table is read
                // again afterwards.
                if (dtHQsetting.Rows.Count.Equals(0))
                {
                    //fetch data
                    objActivationResponce objLicenseData = LicenseVerification.getObjLinceseData(bs.CompanyMaster_CRMCustomerId);
                    if (objLicenseData.Error)
                        throw new Exception(objLicenseData.Message + " in CRM server.");

                    if (!objLicenseData.ServerType.Equals(1))
                        throw new Exception("Server type code not a validate HQ server. Please check in CRM server.");

                    if (objLicenseData.HQServerURL.Trim().Length.Equals(0))
                        throw new Exception("HQ API URL is empty. Please check in CRM server.");

                    if (!objLicenseData.HQParentCustomerId.Equals(0))
                        throw new Exception("Not allowed for outlet registration due to HQ parent customer ID not equal to zero value. Please check CRM server.");

                    new HQOutletDatasyncSettingProcess(objLicenseData.HQServerURL, bs.CompanyMaster_CRMCustomerId.ToString(), bs.RegistrationMaster_CRMCustomerId.ToString(), objRMVersion.ToString(), bs.CompanyMaster_CompanyId.ToString());
                    dtHQsetting = Calleria.Tools.Common.SQLDT.dataTable("select * from hq_outlet_datasync_setting with(nolock)", Calleria.Tools.Common.SQLConnection.getServerConnection(HQOutletDataSyncProcess.QUERY_TIMEOUT_IN_SECONDS));
                }
                // Nothing was stored when the HQ reply carried an exception or no data rows, and
                // the run stops here.
                if (dtHQsetting.Rows.Count.Equals(0))
                    throw new Exception("HQ Outlet Datasync setting no data.");

                // The fields are overwritten for each row, so the last row's values are the ones
                // used.
                foreach (DataRow dr in dtHQsetting.Rows)
                {
                    bs.HQServer_CRMCustomerId = Convert.ToInt64(dr["hods_crm_customer_id"].ToString());
                    bs.hods_base_url = dr["hods_base_url"].ToString();
                    Int32.TryParse(dr["hods_interval_hour"].ToString(), out bs.hods_interval_hour);
                    Int32.TryParse(dr["hods_interval_minute"].ToString(), out bs.hods_interval_minute);
                    Int32.TryParse(dr["hods_interval_seconds"].ToString(), out bs.hods_interval_seconds);
                    bs.hods_active = Convert.ToBoolean(dr["hods_active"].ToString());
                    bs.hods_datasync_max_records_count = Convert.ToInt32(dr["hods_datasync_max_records_count"].ToString());
                    long lngHour = 0, lngMinute = 0, lngTimeSpane = 0;
                    // Hours, minutes and seconds are summed into seconds and then turned into
                    // milliseconds. For example, 0 h 5 min 30 s gives 300 + 30 = 330 seconds, so
                    // 330,000.
                    lngHour = bs.hods_interval_hour * 3600;
                    lngMinute = lngHour + (bs.hods_interval_minute * 60);
                    lngTimeSpane = bs.hods_interval_seconds + lngMinute;
                    Interval = lngTimeSpane * 1000;
                }
                if (bs.hods_active)
                {
                    if (hasNoThread)
                    {
                        long HQDataCount = 0;
                        hqthreadPost = new Thread(delegate()
                        {
                            // The worker captures bs and runs the whole sync in it. HQDataCount is
                            // filled by the process but not used here.
                            HQOutletDataSyncProcess processHQData = new HQOutletDataSyncProcess(ref bs, false, out HQDataCount);
                        });
                        hqthreadPost.Start();
                    }
                    else if (!hqthreadPost.IsAlive)
                    {
                        // A finished thread is only cleared on this call, and the following call
                        // starts a fresh one.
                        hqthreadPost = null;
                    }                        
                }
                else
                    hqthreadPost = null;
            }
            catch (Exception ex)
            {
                // The reference is reset so the next call starts over, and the error is written to
                // the sync log.
                hqthreadPost = null;
                Calleria.Tools.Common.Log log = new Calleria.Tools.Common.Log();
                log.WriteHQOutletDataSyncLog("HQOutletDataSync", "Log write from HQOutletDataSync.Start", ex);
            }
        }
        
    }
}
