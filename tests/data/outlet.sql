-- Test outlet: registered to HQ CRM id 5001, items from HQ (Get, process 1) and back to HQ (Post, process 2).
insert into company_master values (1, 5001);
insert into registration_master values (1.50);
insert into options values (5001, 'hqoutletdb');
insert into hq_outlet_datasync_setting values (1, 5001, 'http://127.0.0.1:8085', 0, 0, 2, 2, 1);
create table items (
    item_id int primary key,
    item_name nvarchar(100),
    item_price decimal(18,2),
    item_active bit,
    item_updated datetime,
    item_note nvarchar(200),
    item_rowversion timestamp
);
insert into items (item_id, item_name, item_price, item_active, item_updated, item_note) values
    (1, 'Tea', 10.00, 1, '2026-12-01 09:00:00', 'outlet note'),
    (2, 'Coffee', 12.50, 1, '2026-12-01 09:00:00', 'outlet note');
insert into hq_outlet_datasync_header (hodh_id, hodh_name, hodh_hq_server_data_sync_process_id, hodh_process_order,
    hodh_uri, hodh_uri_method, hodh_table_name) values
    (1, 'Items from HQ', 1, 1, 'OutletDataSyncGet', 'Get', 'items'),
    (2, 'Items to HQ', 2, 2, 'OutletDataSyncPost', 'Post', 'items');
insert into hq_outlet_datasync_url_argument values
    (1, 1, '$hodh_hq_server_data_sync_process_id', 1),
    (2, 1, '$hodh_last_recived_timestamp_value', 2),
    (3, 1, '$hods_datasync_max_records_count', 3),
    (4, 1, 'select cmp_id from company_master', 4),
    (5, 2, '$hodh_hq_server_data_sync_process_id', 1),
    (6, 2, '$outletcompanyid', 2);
insert into hq_outlet_data_sync_exclude_column values (1, 1, 'U', 'item_note'), (2, 2, 'I', 'item_name');
