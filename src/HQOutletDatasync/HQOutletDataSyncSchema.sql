-- Outlet database: the tables and procedures the HQ outlet datasync service reads and calls.
create table company_master (
    cmp_id int primary key,
    cmp_outlet_registered_id bigint
);
create table registration_master (
    rm_version decimal(18,2)
);
create table options (
    optid bigint primary key,
    optname nvarchar(100)
);
create table hq_outlet_datasync_setting (
    hods_id int primary key,
    hods_crm_customer_id bigint not null,
    hods_base_url nvarchar(500) not null,
    hods_interval_hour int not null default 0,
    hods_interval_minute int not null default 0,
    hods_interval_seconds int not null default 0,
    hods_datasync_max_records_count int not null default 1000,
    hods_active bit not null default 1
);
create table hq_outlet_datasync_header (
    hodh_id int primary key,
    hodh_name nvarchar(100) not null,
    hodh_hq_server_data_sync_process_id int not null,
    hodh_process_order int not null default 0,
    hodh_uri nvarchar(200) not null,
    hodh_uri_method nvarchar(10) not null,
    hodh_table_name nvarchar(100) not null,
    hodh_post_method_table_where_condition nvarchar(max) not null default '',
    hodh_join_query_script nvarchar(max) not null default '',
    hodh_last_recived_timestamp_value bigint not null default 0,
    hodh_active bit not null default 1,
    hodh_datasync_date datetime
);
create table hq_outlet_datasync_url_argument (
    hodua_id int primary key,
    hodua_hodh_id int not null,
    hodua_script nvarchar(max) not null,
    hodua_order int not null default 0
);
create table hq_outlet_data_sync_exclude_column (
    hodsec_id int primary key,
    hodsec_hodh_id int not null,
    hodsec_exclude_statement nvarchar(1) not null,
    hodsec_field_name nvarchar(100) not null
);
GO
-- store the setting row fetched from HQ
create procedure usp_hq_outlet_datasync_setting
    @hods_id int, @hods_crm_customer_id bigint, @hods_base_url nvarchar(500), @hods_interval_hour int,
    @hods_interval_minute int, @hods_interval_seconds int, @hods_datasync_max_records_count int, @hods_active bit
as
begin
    delete from hq_outlet_datasync_setting
    insert into hq_outlet_datasync_setting (hods_id, hods_crm_customer_id, hods_base_url, hods_interval_hour,
        hods_interval_minute, hods_interval_seconds, hods_datasync_max_records_count, hods_active)
    values (@hods_id, @hods_crm_customer_id, @hods_base_url, @hods_interval_hour,
        @hods_interval_minute, @hods_interval_seconds, @hods_datasync_max_records_count, @hods_active)
end
GO
-- values of a field joined by commas: @field, @from = 'from ... where ... order by ...'
create procedure usp_get_field_value_collection_with_comma @field nvarchar(max), @from nvarchar(max)
as
begin
    declare @sql nvarchar(max) = N'select stuff((select '','' + cast(' + @field + N' as nvarchar(max)) ' + @from
        + N' for xml path('''')), 1, 1, '''') as value'
    exec (@sql)
end
GO
-- primary keys of the tables: table_view and details = the key's columns joined by commas
create procedure usp_table_constraint_list
as
begin
    select 'Primary key' as constraint_type, tc.table_name as table_view,
        stuff((select ',' + kcu.column_name from information_schema.key_column_usage kcu
            where kcu.constraint_name = tc.constraint_name order by kcu.ordinal_position for xml path('')), 1, 1, '') as details
    from information_schema.table_constraints tc
    where tc.constraint_type = 'PRIMARY KEY'
end
GO
