-- The fixed tables, SQL functions and triggers that the DB layer (AuditDBManager and the beans) expects.
-- The weekly tables audit_share_<yyyyMMdd> and monitoring_detection_<yyyyMMdd> are created by the code.
-- Columns follow the bean properties: int and enums -> integer, long -> bigint, DateTime -> timestamp
-- (without time zone), string -> varchar/text. Load with create-db, after stubs/pg_bigm/pg_bigm.sql.

-- Functions used by the weekly tables' indexes and by the searches and exports.

-- Access list ("%%4416\r\n\t\t%%4417") as a tsvector ('4416' '4417'), for to_tsquery('%%4416|%%1537').
CREATE FUNCTION splitAL(text) RETURNS tsvector LANGUAGE sql IMMUTABLE AS $$
  SELECT to_tsvector('simple', $1)
$$;

-- Keywords as a tsvector of the audit success and failure bits that are set, for to_tsquery('<bit>').
CREATE FUNCTION auditFS(bigint) RETURNS tsvector LANGUAGE sql IMMUTABLE AS $$
  SELECT to_tsvector('simple', concat_ws(' ',
    CASE WHEN $1 & 9007199254740992 <> 0 THEN '9007199254740992' END,
    CASE WHEN $1 & 4503599627370496 <> 0 THEN '4503599627370496' END))
$$;

-- Share name ("\\*\SHARE") and relative path as one path, as in QueryAuditShare.Copy.
CREATE FUNCTION pathcombine(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT substr($1, 4) || '\' || $2
$$;

-- Applied to both the indexed path and the search text: the identity.
CREATE FUNCTION conv_for_bigm(text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT $1
$$;

-- Access list as text, as AuditEventUtil.convertAccessList (002 util.cs).
CREATE FUNCTION code2text(text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT coalesce(string_agg(CASE code
      WHEN '%%1537' THEN '削除'
      WHEN '%%1538' THEN 'セキュリティ情報の読み取り'
      WHEN '%%1539' THEN 'アクセス権の変更'
      WHEN '%%1540' THEN '所有者の変更'
      WHEN '%%1541' THEN '同期'
      WHEN '%%1542' THEN 'アクセス システム セキュリティ'
      WHEN '%%4416' THEN 'データの読み取り（または フォルダー一覧の読み取り）'
      WHEN '%%4417' THEN 'データの書き込み（または ファイルの追加）'
      WHEN '%%4418' THEN 'データの追記（または サブフォルダーの追加 または パイプインスタンスの作成）'
      WHEN '%%4419' THEN '拡張属性の読み取り'
      WHEN '%%4420' THEN '拡張属性の書き込み'
      WHEN '%%4421' THEN '実行/スキャン'
      WHEN '%%4422' THEN '子要素の削除'
      WHEN '%%4423' THEN '属性の読み取り'
      WHEN '%%4424' THEN '属性の書き込み'
      ELSE 'Unknown：' || code END, ', ' ORDER BY n), '')
  FROM regexp_split_to_table($1, '(\r\n|\t| )+') WITH ORDINALITY AS t(code, n)
  WHERE code <> ''
$$;

-- Keywords as text, as AuditEventUtil.convertKeyWords (002 util.cs).
CREATE FUNCTION keywords2text(bigint) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE
    WHEN $1 & 9007199254740992 <> 0 THEN '成功'
    WHEN $1 & 4503599627370496 <> 0 THEN '失敗'
    WHEN $1 = 0 THEN 'None'
    ELSE $1::text END
$$;

-- Weekly table catalogue (EventLogTableBean).
CREATE TABLE event_log_table (
  table_type varchar(128) NOT NULL,
  table_number integer NOT NULL,
  start_date timestamp,
  end_date timestamp,
  data_status integer,
  arc_flag integer,
  arc_hash text,
  table_size bigint,
  index_size bigint,
  record_num integer,
  data_count_id integer,
  last_access_date timestamp,
  monitoring_data_status integer,
  monitoring_arc_flag integer,
  monitoring_arc_hash text,
  monitoring_table_size bigint,
  monitoring_index_size bigint,
  PRIMARY KEY (table_type, table_number)
);

-- Events imported per day (DataCountLogBean).
CREATE TABLE data_count_log (
  table_type varchar(128) NOT NULL,
  ymd integer NOT NULL,
  count_success integer,
  count_failure integer,
  PRIMARY KEY (table_type, ymd)
);

-- Setting files (SettingFiles).
CREATE TABLE setting_files (
  filename text,
  setting_txt text
);

-- Warnings and faults (WarnObstacleBean) and the solved ones (WarnObstacleLogBean).
CREATE TABLE warn_obstacle (
  id bigserial PRIMARY KEY,
  job_type integer,
  ret_code integer,
  code_ext text,
  level integer,
  occurr_date timestamp,
  message text
);

CREATE TABLE warn_obstacle_log (LIKE warn_obstacle, solved_date timestamp, PRIMARY KEY (id));

-- Access-monitoring rules (AccessMonitoringRuleEditOnly); each version is kept in monitoring_rule_log
-- (AccessMonitoringRuleLog, read with mrl.*: exactly the bean's columns).
CREATE TABLE monitoring_rule (
  history_id bigserial,
  rule_id varchar(36) PRIMARY KEY,
  rule_name text NOT NULL UNIQUE,
  operation_status integer,
  condition text,
  trans_kind integer,
  mail_addrs text,
  measure_numbers text,
  detect_event_table_num integer,
  detect_event_id bigint
);

CREATE TABLE monitoring_rule_log (
  history_id bigint PRIMARY KEY,
  rule_id varchar(36),
  rule_name text,
  operation_status integer,
  condition text,
  trans_kind integer,
  mail_addrs text,
  save_date timestamp
);

-- Attacks being detected (AttackDetectionBean, AttackDetectionDetailsBean) and past ones (the *LogBean).
CREATE TABLE attack_detection_occur (
  detect_id varchar(36) PRIMARY KEY,
  detect_date_from timestamp,
  detect_date_to timestamp,
  account_id text,
  address text,
  cont_num integer,
  block_status integer,
  block_date timestamp,
  UNIQUE (account_id, address)
);

CREATE TABLE attack_detection_log (LIKE attack_detection_occur, PRIMARY KEY (detect_id));

CREATE TABLE attack_detection_detail_occur (
  detect_id varchar(36),
  detect_date timestamp,
  detect_range_from timestamp,
  detect_range_to timestamp,
  read_num integer,
  write_num integer,
  delete_num integer,
  block_status integer,
  PRIMARY KEY (detect_id, detect_date)
);

CREATE TABLE attack_detection_detail_log (LIKE attack_detection_detail_occur, PRIMARY KEY (detect_id, detect_date));

-- Addresses never to block (AttackDetectionNotBlockBean); the list is replaced as a whole.
CREATE TABLE attack_detection_not_block (
  ip_address text,
  operation_status integer
);

-- Windows logons (WinLogon); the event columns as in audit_share_<N>.
CREATE TABLE win_logon (
  id bigserial PRIMARY KEY,
  time_created timestamp NOT NULL,
  event_record_id bigint NOT NULL,
  level integer,
  keywords bigint,
  subject_user_sid varchar(128) NOT NULL,
  subject_user_name varchar(256) NOT NULL,
  subject_domain_name varchar(512),
  subject_logon_id varchar(128),
  target_user_sid text,
  target_user_name text,
  target_domain_name text,
  target_logon_id text,
  logon_type integer,
  logon_process_name text,
  authentication_package_name text,
  workstation_name text,
  logon_guid text,
  transmitted_services text,
  lm_package_name text,
  key_length integer,
  process_id text,
  process_name text,
  ip_address varchar(256),
  ip_port varchar(12),
  UNIQUE (time_created, event_record_id)
);

-- Triggers: what no C# writes.

-- A new rule or a new version (history_id from nextval) goes into monitoring_rule_log.
CREATE FUNCTION monitoring_rule_to_log() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_OP = 'INSERT' OR NEW.history_id <> OLD.history_id THEN
    INSERT INTO monitoring_rule_log
      VALUES (NEW.history_id, NEW.rule_id, NEW.rule_name, NEW.operation_status, NEW.condition,
              NEW.trans_kind, NEW.mail_addrs, localtimestamp);
  END IF;
  RETURN NULL;
END
$$;

CREATE TRIGGER monitoring_rule_to_log AFTER INSERT OR UPDATE ON monitoring_rule
  FOR EACH ROW EXECUTE FUNCTION monitoring_rule_to_log();

-- Each detection of an attack extends it and counts it.
CREATE FUNCTION attack_detection_count() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  UPDATE attack_detection_occur SET detect_date_to = NEW.detect_date, cont_num = cont_num + 1
    WHERE detect_id = NEW.detect_id;
  RETURN NULL;
END
$$;

CREATE TRIGGER attack_detection_count AFTER INSERT ON attack_detection_detail_occur
  FOR EACH ROW EXECUTE FUNCTION attack_detection_count();

-- An attack that is over moves, with its details, to the log tables.
CREATE FUNCTION attack_detection_to_log() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  INSERT INTO attack_detection_log VALUES (OLD.*);
  INSERT INTO attack_detection_detail_log
    SELECT * FROM attack_detection_detail_occur WHERE detect_id = OLD.detect_id;
  DELETE FROM attack_detection_detail_occur WHERE detect_id = OLD.detect_id;
  RETURN NULL;
END
$$;

CREATE TRIGGER attack_detection_to_log AFTER DELETE ON attack_detection_occur
  FOR EACH ROW EXECUTE FUNCTION attack_detection_to_log();

-- A warning that is cleared goes into warn_obstacle_log as solved now.
CREATE FUNCTION warn_obstacle_to_log() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  INSERT INTO warn_obstacle_log VALUES (OLD.*, localtimestamp);
  RETURN NULL;
END
$$;

CREATE TRIGGER warn_obstacle_to_log AFTER DELETE ON warn_obstacle
  FOR EACH ROW EXECUTE FUNCTION warn_obstacle_to_log();
