/*
 * Holds the values that one sync run carries from its setup to its worker thread, plus a simple
 * name and value pair.
 */
using System;
using Calleria.Activation;

namespace Calleria.HQOutletDataSyncService
{
    /// <summary>
    /// The Get and Post starters fill this from the database, the license data and the stored
    /// settings before passing it to the sync process. They set hods_datasync_max_records_count to
    /// 1000 before the settings rows overwrite it.
    /// </summary>
    public class BaseSetting
    {
        public objActivationResponce oar = new objActivationResponce();
        public long RegistrationMaster_CRMCustomerId = 0;
        public long CompanyMaster_CompanyId = 0;
        public long CompanyMaster_CRMCustomerId = 0;
        public long HQServer_CRMCustomerId = 0;
        public string hods_base_url = "";
        public int hods_datasync_max_records_count = 0;
        public bool hods_active = false;
        public int hods_interval_hour = 0;
        public int hods_interval_minute = 0;
        public int hods_interval_seconds = 0;
        public decimal DatabaseVersion = 0;
        public string license_secureid = "";
        public int hodh_id = 0;
        public string hodh_uri_method = "";
    }

    public class HQVariable
    {
        private string HQVariableName;
        private Object HQVariableValue;
        public string Name 
        {
            get { return HQVariableName; }
            set { HQVariableName = value; }
        }
        public Object Value
        {
            get { return HQVariableValue; }
            set { HQVariableValue = value; }
        }
    }
}
