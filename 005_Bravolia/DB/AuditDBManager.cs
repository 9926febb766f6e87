/*
 * Provides the PostgreSQL data access for audit logging: the registry of numbered event log
 * tables, the per-number share access tables and detection tables, the PGroonga full-text indexes,
 * attack detection records, warnings and logon logs. Most methods build SQL text and a matching
 * parameter list, then pass them to execCommand or execQuery from the base class; some open their
 * own command through getConnection. Several searches start a transaction and run "set local
 * enable_seqscan=false" before the query, because that setting lasts only until the transaction
 * ends. The static drop and truncate helpers open separate AuditDBManager instances on background
 * tasks, so cancelling autovacuum can run alongside the drop. Searching and detection share one
 * WHERE builder, so a rule finds the same rows as an equivalent search.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Bravolia.Audit.DB {

	/// <summary>
	/// このクラスは、Auditの永続化層のためのインターフェースを提供する。
	/// DBの各テーブルに対する操作（SELECT、INSERT、UPDATE、DELETE）に関わるメソッドを提供する。
	/// </summary>
	public class AuditDBManager : Common.DBManagerBase {
		/// <summary>
		/// ロガー
		/// </summary>
		private static readonly Common.ILogger logger = Common.LogManager.GetLogger();
		/// <summary>
		/// Starts from the audit column list with the "audit." alias and repoints id and
		/// time_created to the "monitor" alias. In serchDetectShareContentAccess the detection rows
		/// are left outer joined to the audit table, so these two columns still come from the
		/// detection row when no audit row matches.
		/// </summary>
		private static string _serchDetectShareContentAccessCols = QueryAuditShare.getColStr("audit.").Replace( "audit.id","monitor.id" ).Replace( "audit.time_created","monitor.time_created" );

		#region 共通メソッド

		/// <summary>
		/// デフォルトコンストラクタ
		/// </summary>
		public AuditDBManager() {
		}
		/// <summary>
		/// DB接続クラスを指定して、DB接続を生成する。
		/// </summary>
		/// <param name="setting">DBSetting型のDB設定情報</param>
		public AuditDBManager(DBSetting setting)
			: base(createConnection(setting.createConnectionStr())) {
		}
		/// <summary>
		/// コネクションに接続するDB接続の情報。
		/// </summary>
		/// <param name="mgr">DBManager型のDB設定情報</param>
		public AuditDBManager(Common.DBManagerBase mgr)
			: base(mgr) {
		}

		/// <summary>
		/// キャンセルトークンを設定する
		/// </summary>
		/// <param name="cts">CancellationTokenSource型のトークン</param>
		public void setCancel(CancellationTokenSource cts) {
			this.CurrentCTS = cts;
		}

		/// <summary>
		/// DBインスタンスにデータベースレコードを追加する
		/// </summary>
		/// <param name="obj">IBean型のビーンインターフェースインスタンス</param>
		/// <returns>int型の影響を受けた行数</returns>
		public int addRecord(object obj) {
			// Reads the table metadata for the bean's runtime type and builds "insert into T(a, b)
			// values (@a, @b);" one property at a time. Serial columns are skipped so the database
			// assigns them. Null properties are skipped so the column default applies. Example: a
			// bean with a serial id, name "x" and note null gives "insert into T(name) values
			// (@name);" with a single parameter.
			DBQueryUtil.Table tab = DBQueryUtil.getTable(obj.GetType());
			StringBuilder sb = (new StringBuilder("insert into ")).Append(DBQueryUtil.getTableName(obj, tab)).Append("(");
			StringBuilder sb_val = new StringBuilder(") values (");
			var cmd = getConnection().CreateCommand();
			cmd.CommandType = System.Data.CommandType.Text;
			foreach (var col in tab.cols.Values) {
				if (col.cattr.IsSerial) { continue; } // serialカラムは飛ばす
				var val = col.pinf.GetValue(obj);
				if (val == null) { continue; }
				sb.Append(col.cattr.Name).Append(", ");
				sb_val.Append("@").Append(col.cattr.Name).Append(", ");
				cmd.Parameters.Add(createDbParameter(col.cattr.ColumnType, col.cattr.Name, val));
			}
			// Both builders end in ", ", so two characters are cut from each before they are
			// joined and ");" is added. For the example above, "insert into T(name, " and ")
			// values (@name, " become "insert into T(name) values (@name);".
			cmd.CommandText = sb.Remove(sb.Length - 2, 2).Append(sb_val.Remove(sb_val.Length - 2, 2)).Append(");").ToString();
			try {
				return execCommand(cmd);
			}
			catch (System.FormatException fe) {
				throw new System.InvalidOperationException("テーブル定義がDBと異なっている可能性が有ります：" + tab.cls.FullName, fe);
			}
		}

		/// <summary>
		/// データベースレコードを追加する(SQL専用)
		/// </summary>
		/// <param name="sql">SQL文</param>
		/// <param name="param_name">変数名</param>
		/// <param name="param">変数</param>
		/// <returns></returns>
		public int addRecord(string sql, string param_name, object param) {
			// Runs caller-written SQL with at most one parameter, typed DbType.Object so that the
			// provider infers its type. A null param_name adds no parameter, so the SQL must then
			// contain no placeholders.
			var cmd = getConnection().CreateCommand();
			cmd.CommandType = System.Data.CommandType.Text;
			if (param_name != null) {
				cmd.Parameters.Add(createDbParameter(System.Data.DbType.Object, param_name, param));
			}
			cmd.CommandText = sql;
			return execCommand(cmd);
		}

		/// <summary>
		/// DBをクエリする。
		/// </summary>
		/// <typeparam name="T">IBeanから継承したビーンの方</typeparam>
		/// <param name="sql">queryのSQL文</param>
		/// <param name="prms">パラメータ</param>
		/// <returns></returns>
		protected IEnumerator<T> execQuery<T>(string sql, params System.Data.Common.DbParameter[] prms) where T : new() {
			// Returns a lazy enumerator that maps rows from the reader that execQueryST opens. The
			// caller must dispose it to release that reader, as the list overload does with its
			// using block.
			return (DBQueryUtil.getDataEnumrator<T>(execQueryST(sql, prms)));
		}

		/// <summary>
		/// DBをクエリする。
		/// </summary>
		/// <typeparam name="T">IBeanから継承したビーンの方</typeparam>
		/// <param name="sql">queryのSQL文</param>
		/// <param name="limit">limitパラメータ</param>
		/// <param name="offset">offsetパラメータ</param>
		/// <param name="prms">パラメータ</param>
		/// <exception cref="Bravolia.Common.FailDBControleException"></exception>
		/// <returns></returns>
		protected List<T> execQuery<T>(string sql, int limit, int offset, params System.Data.Common.DbParameter[] prms) where T : new() {
			// Appends LIMIT and OFFSET only when they are positive, so 0 means "no limit" and "no
			// offset". Example: limit 1, offset 0 appends " LIMIT 1" only. Rows are read fully
			// into the list before the reader is disposed. Database errors are wrapped in
			// FailDBControleException.
			List<T> ret = new List<T>();
			StringBuilder sb = new StringBuilder(sql);
			if (limit > 0) { sb.Append(" LIMIT ").Append(limit); }
			if (offset > 0) { sb.Append(" OFFSET ").Append(offset); }
			try {
				using (var en = execQuery<T>(sb.ToString(), prms)) {
					while (en.MoveNext()) { ret.Add(en.Current); }
				}
			}
			catch (System.Data.Common.DbException e) {
				throw new Common.FailDBControleException("クエリエラー", e);
			}
			return ret;
		}
		#endregion

		#region イベントログテーブル

		/// <summary>
		/// 新しいイベントログテーブルビーンを追加する
		/// </summary>
		public EventLogTableBean addELTBean(Type table_type, DateTime table_date) {
			// Creates a registry row for a new event log table. Its table number is derived from
			// table_date, and start, end and last access are all set to table_date. The status is
			// DuringRecording. table_type stores the full type name so that createAuditTable can
			// resolve it later with Type.GetType. The row is inserted through addRecord and the
			// same bean is returned.
			var tab = new EventLogTableBean();
			tab.table_type = table_type.FullName;
			tab.table_number = QueryEventLogTable.createTableNumberCurrent(table_date);
			tab.start_date = table_date;
			tab.end_date = table_date;
			tab.DataStatus = EventLogTableDataStatus.DuringRecording;
			tab.last_access_date = table_date;
			addRecord(tab);
			return tab;
		}
		#endregion

		/// <summary>
		/// テーブルをフラッシュする。
		/// </summary>
		/// <param name="table_name"></param>
		public void flushPGIO( string table_name ) {
			// Flushes the PGroonga index of each name pattern in FTSIndexName, after filling in
			// table_name. It then issues io_flush, which runs even when table_name is null or
			// empty; dropFTSIndex and DropAuditTable call it that way. The outer catch logs every
			// failure and swallows it, so a caller never sees a flush error.
			try {
				if ( !string.IsNullOrEmpty( table_name ) ) {
					try {
						foreach ( var indexName in QueryAuditShare.FTSIndexName ) {
							var name = string.Format( indexName , table_name );
							logger.DebugFormat( "PGROONGA IO確定：{0}" , name );
							// Each pattern from FTSIndexName has a {0} slot for the table name.
							// The resulting index name is written straight into the SQL text.
							this.execCommand( "SELECT pgroonga.flush('" + name + "');" , null );
						}
					}
					catch ( Common.FailDBControleException fe ) {
						// A missing index (TABLE_NOT_FOUND) is logged as already deleted and ends
						// the per-index loop. Any other error is rethrown to the outer catch,
						// which only logs it.
						if ( Common.FailDBControleException.TABLE_NOT_FOUND.Equals( fe.ErrorCode ) ) {
							logger.Warn( "PGROONGAのインデックスが削除されています：" + table_name );
						}
						else {
							throw;
						}
					}
				}
				this.execCommand( "SELECT pgroonga.command('io_flush --recursive no');" , null );
			}
			catch ( Exception e ) {
				logger.Warn( "PGROONGAのIO確定処理でエラー" , e );
			}
		}


		/// <summary>
		/// 監査ログのテーブルを作成する。
		/// </summary>
		/// <param name="tab">対象のビ－ン</param>
		public void createAuditTable( EventLogTableBean tab , int indexType ) {
			// Resolves the bean class from the stored full type name to read its table attributes.
			// The CreateSQL text and the full-text index SQL chosen by indexType are concatenated
			// before formatting, so the {0} slots in both receive the same table name. A table
			// that already exists is tolerated, so the call can be repeated.
			var tattr = DBQueryUtil.getTable( Type.GetType( tab.table_type ) );
			var fsindex = "";
			if ( tattr.tattr.CreateFTSindex != null ) { fsindex = tattr.tattr.CreateFTSindex[indexType]; }
			var cmd_sql = string.Format( tattr.tattr.CreateSQL + fsindex , tab.getTableName() );
			try {
				this.execCommand( cmd_sql , null );
			}
			catch ( Common.FailDBControleException e ) {
				// Every failed create is passed to IsNeedGarbage before the error code decides
				// whether it is rethrown.
				PGROONGAException.IsNeedGarbage( e );
				if ( !e.ErrorCode.Equals( Common.FailDBControleException.TABLE_ALREADY_EXISTS ) ) {
					throw;
				}
			}

			// アクセス監視テーブルを作成する
			var amTable = DBQueryUtil.getTable( typeof( MonitoringDetection ) );
			// The detection table's name is the Name attribute of MonitoringDetection followed by
			// the table number. For table number 12 it is that name plus "12". It is created in
			// the same call, so each audit table gets a detection table with the same number.
			var amSql = string.Format( amTable.tattr.CreateSQL , amTable.tattr.Name + tab.table_number.ToString() );
			try {
				this.execCommand( amSql , null );
			}
			catch ( Common.FailDBControleException e ) {
				if ( !e.ErrorCode.Equals( Common.FailDBControleException.TABLE_ALREADY_EXISTS ) ) {
					throw;
				}
			}

			// SSDに書き込んで後は知らない
			if ( indexType == 1 ) { this.flushPGIO( tab.getTableName() ); }
		}

		/// <summary>
		/// アーカイブ済みの監査ログのインデックスを作成する。
		/// </summary>
		/// <param name="tab">対象のビ－ン</param>
		public void createFTSIndex( EventLogTableBean tab , int commandTimeout , int indexType ) {
			// Builds the full-text index statements for an existing table. It returns early with a
			// warning when the bean class defines no index SQL.
			var tattr = DBQueryUtil.getTable( Type.GetType( tab.table_type ) );
			if ( tattr.tattr.CreateFTSindex == null ) {
				logger.Warn( "全文検索インデックスの追加SQLがセットされていません:" + tab.table_type );
				return;
			}
			// Splits the formatted SQL on ';', drops blank pieces and adds ';' back, so each
			// statement runs as its own command. Example: "create index a ...;create index b ...;"
			// becomes two commands. A statement that fails with "already exists" therefore does
			// not stop the ones after it.
			var sqls = string.Format( tattr.tattr.CreateFTSindex[indexType] , tab.getTableName() ).Split( new char[] { ';' } ).Where( ( sql ) => ! string.IsNullOrWhiteSpace( sql ) ).Select( ( sql ) => sql + ";" );
			foreach ( var cmd_sql in sqls ) {
				try {
					// A timeout of zero or less uses the base execCommand with its default
					// timeout. A positive value needs a hand-built command so that CommandTimeout
					// can be set for long index builds.
					if ( commandTimeout <= 0 ) {
						this.execCommand( cmd_sql , null );
					}
					else {
						var cmd = this.getConnection().CreateCommand();
						cmd.CommandTimeout = commandTimeout;
						cmd.CommandType = System.Data.CommandType.Text;
						cmd.CommandText = cmd_sql;
						this.execCommand( cmd );
					}
				}
				catch ( Common.FailDBControleException e ) {
					// Both TABLE_ALREADY_EXISTS and OBJECT_ALREADY_EXISTS count as success, so a
					// partly built index set can be completed by calling again.
					if ( !e.ErrorCode.Equals( Common.FailDBControleException.TABLE_ALREADY_EXISTS ) && !e.ErrorCode.Equals( Common.FailDBControleException.OBJECT_ALREADY_EXISTS ) ) {
						throw;
					}
				}
			}

			// Only indexType 1 triggers a PGroonga flush of this table's indexes, as in
			// createAuditTable.
			if ( indexType == 1 ) { this.flushPGIO( tab.getTableName() ); }
		}

		/// <summary>
		/// アーカイブ済みの監査ログのインデックスを削除する。
		/// </summary>
		/// <param name="tab">対象のビ－ン</param>
		public void dropFTSIndex( EventLogTableBean tab ) {
			// Mirrors createFTSIndex but uses DropFTSindex. Each statement is run separately, and
			// "not found" errors on tables or objects are ignored.
			var tattr = DBQueryUtil.getTable( Type.GetType( tab.table_type ) );
			if ( tattr.tattr.DropFTSindex == null ) {
				logger.Warn( "全文検索インデックスの削除SQLがセットされていません:" + tab.table_type );
				return;
			}
			var sqls = string.Format( tattr.tattr.DropFTSindex , tab.getTableName() ).Split( new char[] { ';' } );
			foreach ( var cmd_sql in sqls ) {
				try {
					this.execCommand( cmd_sql , null );
				}
				catch ( Common.FailDBControleException e ) {
					if ( !e.ErrorCode.Equals( Common.FailDBControleException.TABLE_NOT_FOUND ) && !e.ErrorCode.Equals( Common.FailDBControleException.OBJECT_NOT_FOUND ) ) {
						throw;
					}
				}
			}
			// With null, flushPGIO skips the per-index flush and runs only io_flush, since the
			// indexes of this table have just been dropped.
			this.flushPGIO( null );
		}


		/// <summary>
		/// アクティブイベントログテーブルをロールオーバーする
		/// </summary>
		public void rotateELTBean(EventLogTableBean eltb) {
			// Runs the registry update that getUpdateStatusToRecEndSQL builds for this table's
			// type and number.
			this.execCommand(QueryEventLogTable.getUpdateStatusToRecEndSQL(eltb.table_type, eltb.table_number));
		}

		#region ドロップ

		/// <summary>
		/// 監査ログのテーブルをドロップする。
		/// </summary>
		/// <param name="tab">対象のビ－ン</param>
		public static void DropAuditTable( EventLogTableBean tab ) {
			// Drops an audit table in three stages. First, PGroonga's own tables and columns for
			// its indexes are removed on a separate connection, and any error there is ignored.
			// Next, the drop and the cancellation of autovacuum on that table run in parallel.
			// Finally, io_flush is run.
			var tattr = DBQueryUtil.getTable( Type.GetType( tab.table_type ) );
			var table_name = tab.getTableName();

			// pgrn を消しておく
			try {
				using ( var db = new AuditDBManager() ) {
					db.dropPGROONGAIndex( table_name );
				}
			}
			catch ( Exception ) {
			}

			// 1000*60*10 ms is ten minutes. A token passed to Task.Run only prevents a task that
			// has not started from starting; it does not interrupt a running one.
			var cts = new CancellationTokenSource( 1000 * 60 * 10 );
			var drop_sql = string.Format( tattr.tattr.DropSQL , table_name );
			try {
				// Both tasks are started before either is awaited. Each opens its own connection,
				// so the drop and the cancel can proceed at the same time.
				var dropTask = AsyncDropTable( drop_sql , cts.Token );
				var stopTask = AsyncStopAutoVacuum( table_name , cts.Token );
				// Each wait lasts up to five minutes (1000*60*5 ms). A timeout throws a plain
				// Exception naming the table, even though the task may still be running in the
				// background.
				if ( !stopTask.Wait( 1000 * 60 * 5 ) ) {
					throw new Exception( "AutoVacuumの強制終了がタイムアウトしました：" + table_name );
				}
				if ( !dropTask.Wait( 1000 * 60 * 5 ) ) {
					throw new Exception( "テーブルの削除がタイムアウトしました：" + table_name );
				}
			}
			catch ( AggregateException e ) {
				// Task.Wait wraps task failures in AggregateException. The first inner exception
				// is rethrown with its original stack, so callers can catch
				// FailDBControleException or InvalidOperationException directly.
				ExceptionDispatchInfo.Capture( e.InnerException ).Throw();
			}
			catch ( Exception ) {
				throw;
			}
			// After a successful drop, a fresh manager runs the global io_flush. This step is not
			// reached when the drop throws.
			using ( var db = new AuditDBManager() ) {
				db.flushPGIO( null );
			}
		}

		/// <summary>
		/// アクセス監視のテーブルをドロップする。
		/// </summary>
		/// <param name="tab">対象のビ－ン</param>
		public static void DropMonitoringTable(EventLogTableBean tab) {
			// Same drop sequence as DropAuditTable, applied to the detection table named by
			// getTableNameAM. It has no PGroonga cleanup and no flush.
			var tattr = DBQueryUtil.getTable(typeof(MonitoringDetection));
			var table_name = tab.getTableNameAM();
			var drop_sql = string.Format(tattr.tattr.DropSQL, table_name);

			var cts = new CancellationTokenSource(1000 * 60 * 10);
			try {
				var dropTask = AsyncDropTable(drop_sql, cts.Token);
				var stopTask = AsyncStopAutoVacuum(table_name, cts.Token);
				if (!stopTask.Wait(1000 * 60 * 5)) {
					throw new Exception("AutoVacuumの強制終了がタイムアウトしました：" + table_name);
				}
				if (!dropTask.Wait(1000 * 60 * 5)) {
					throw new Exception("テーブルの削除がタイムアウトしました：" + table_name);
				}
			}
			catch (AggregateException e) {
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			}
			catch (Exception) {
				throw;
			}
		}

		/// <summary>
		/// テーブルをドロップする
		/// </summary>
		/// <param name="drop_sql"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		protected static async Task AsyncDropTable(string drop_sql, CancellationToken ct) {
			// Runs the drop on its own AuditDBManager, so it does not share a connection with the
			// caller or with AsyncStopAutoVacuum. A missing table counts as dropped, which lets
			// repeated drops succeed.
			await Task.Run(() => {
				try {
					using (var db = new AuditDBManager()) {
						db.execCommand(drop_sql);
					}
				}
				catch (Common.FailDBControleException e) {
					if (!e.ErrorCode.Equals(Common.FailDBControleException.TABLE_NOT_FOUND)) {
						throw;
					}
				}
			}, ct);
		}

		/// <summary>
		/// テーブルを空にする
		/// </summary>
		/// <param name="table_name"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		protected static async Task AsyncTruncateTable( string table_name , CancellationToken ct ) {
			// Empties the table and then resets every sequence (relkind 'S') whose name starts
			// with the table name. setval(name, 1, false) makes the next nextval return 1, so ids
			// restart after truncation.
			await Task.Run( () => {
				using ( var db = new AuditDBManager() ) {
					db.execCommand( string.Format( "TRUNCATE table {0};" , table_name ) );
					var sql = "select relname from pg_class where relname like @pattern and relkind = 'S'";
					var lst = new List<string>();
					// The LIKE pattern is the table name followed by "%", so sequences such as
					// "<table>_id_seq" are matched by prefix. Their names are collected before the
					// reader closes, because the same connection then runs setval.
					using ( var re = db.execQueryST( sql , new[] { db.createDbParameter( DbType.String , "pattern" , table_name + "%" ) } ) ) {
						while ( re.Read() ) {
							lst.Add( re.GetString( 0 ) );
						}
					}
					foreach ( var name in lst ) {
						db.execCommand( "SELECT SETVAL('" + name + "', 1, false)" );
					}
				}
			} , ct );
		}

		/// <summary>
		/// テーブルを空にする
		/// </summary>
		/// <param name="table_name"></param>
		public static void TruncateTable( string table_name ) {
			// Same parallel pattern as DropAuditTable: truncation and autovacuum cancellation
			// start together. Each is waited for up to five minutes, and a timeout throws.
			// Failures arrive wrapped in AggregateException, because this method has no unwrapping
			// catch.
			var cts = new CancellationTokenSource( 1000 * 60 * 10 );
			var truncTask = AsyncTruncateTable( table_name , cts.Token );
			var stopTask = AsyncStopAutoVacuum( table_name , cts.Token );
			if ( !stopTask.Wait( 1000 * 60 * 5 ) ) {
				throw new Exception( "AutoVacuumの強制終了がタイムアウトしました：" + table_name );
			}
			if ( !truncTask.Wait( 1000 * 60 * 5 ) ) {
				throw new Exception( "テーブルデータの一括削除がタイムアウトしました：" + table_name );
			}
		}


		/// <summary>
		/// pgrnを削除する
		/// </summary>
		/// <param name="table_name"></param>
		private void dropPGROONGAIndex( string table_name ) {
			// For each full-text index of the table, finds PGroonga's internal ID table and
			// removes the Groonga columns and then the tables that hold them. When an ID table
			// cannot be found, the method returns, and later index names in FTSIndexName are not
			// processed either.
			foreach ( var col_name in QueryAuditShare.FTSIndexName ) {
				var index_name = string.Format( col_name , table_name );
				var id_table_name = this.getPGROONGAIdTableName( index_name );
				if ( id_table_name == null ) {
					return; // IDテーブルが取得できなかったときは消しようがないので、抜ける
				}
				var filelist = this.getPGROONGAFileList( id_table_name ); // ファイル一覧を取得する

				// Keys in the column dictionary are "table\ncolumn" (with "\nc" added for index
				// columns). Splitting on "\n" gives the table in pk[0] and the column in pk[1] for
				// column_remove.
				foreach ( var key in filelist[1].Keys ) { // カラムを削除する
					var pk = key.Split( new string[] { "\n" } , StringSplitOptions.RemoveEmptyEntries );
					this.execSQL( string.Format( "SELECT * FROM pgroonga.command('column_remove {0} {1}')" , pk[0] , pk[1] ) , null );
				}
				foreach ( var table_name_pgs in filelist[0].Keys ) { // テーブルを削除する
					this.execSQL( string.Format( "SELECT * FROM pgroonga.command('table_remove {0}')" , table_name_pgs ) , null );
				}
			}
		}
		#endregion

		#region アクティブテーブルイベントログテーブル

		/// <summary>
		/// 現在アクティブである全てのイベントログテーブルの一覧を返す
		/// </summary>
		/// <returns></returns>
		public List<EventLogTableBean> getAllActiveEventTable() {
			// Passes null as the params array, so no parameters are added. Limit and offset 0
			// return every active row.
			return (this.execQuery<EventLogTableBean>(QueryEventLogTable.SelectByActive, 0, 0, null));
		}
		/// <summary>
		/// 現在アクティブである全てのイベントログテーブルの一覧を返す
		/// </summary>
		/// <returns></returns>
		public List<EventLogTableBean> getAllActiveEventTable(string table_type) {
			var prm_type = createDbParameter(DbType.String, "table_type", table_type);
			return (this.execQuery<EventLogTableBean>(QueryEventLogTable.SelectByActiveTableType, 0, 0, prm_type));
		}
		#endregion

		#region イベントログテーブル
		/// <summary>
		/// 指定したイベントログテーブルを返す
		/// </summary>
		/// <returns></returns>
		public EventLogTableBean getEventTable(string table_type, int table_number) {
			// The parameter names match the placeholders in SelectByPrimaryKey. First() throws
			// InvalidOperationException when no row has this type and number.
			var prms = new System.Data.Common.DbParameter[]{
				createDbParameter(DbType.String, "table_type", table_type),
				createDbParameter(DbType.Int32, "table_number", table_number)
			};
			return (this.execQuery<EventLogTableBean>(QueryEventLogTable.SelectByPrimaryKey, 0, 0, prms).First());
		}

		/// <summary>
		/// 全てのイベントログテーブルの一覧を返す
		/// </summary>
		/// <param name="table_number_max">対象番号の上限</param>
		/// <param name="status">データステータス</param>
		/// <param name="isSortDesc">true のとき降順。false のとき昇順</param>
		/// <returns></returns>
		public List<EventLogTableBean> getEventTableList(int table_number_max, EventLogTableDataStatus status, bool isSortDesc) {
			// Calls the full overload with no arc_flag and no last_access_date filter.
			return (getEventTableList(table_number_max, status, null, null, isSortDesc));
		}
		/// <summary>
		/// 全てのイベントログテーブルの一覧を返す
		/// </summary>
		/// <param name="table_number_max">対象番号の上限</param>
		/// <param name="status">データステータス</param>
		/// <param name="arc_flag">アーカイブフラグ</param>
		/// <param name="last_access_date">最終アクセス日時</param>
		/// <param name="isSortDesc">true のとき降順。false のとき昇順</param>
		/// <returns></returns>
		public List<EventLogTableBean> getEventTableList(int table_number_max, EventLogTableDataStatus status, EventLogTableArcFlag? arc_flag, DateTime? last_access_date, bool isSortDesc) {
			// Builds "where data_status=..." and adds "arc_flag<=" and "last_access_date<" only
			// when those values are given. It always caps table_number and orders by it. Example:
			// status S, no flag, date D, max 30, descending gives "... where
			// data_status=@data_status and last_access_date<@last_access_date and
			// table_number<=@table_number order by table_number desc".
			var sql = new StringBuilder(QueryEventLogTable.SelectAll);
			var prms = new List<System.Data.Common.DbParameter>();

			sql.Append(" where data_status=@data_status");
			prms.Add(createDbParameter(DbType.Int32, "data_status", status));
			if (arc_flag.HasValue) {
				sql.Append(" and arc_flag<=@arc_flag");
				prms.Add(createDbParameter(DbType.Int32, "arc_flag", arc_flag.Value));
			}
			if (last_access_date.HasValue) {
				sql.Append(" and last_access_date<@last_access_date");
				prms.Add(createDbParameter(DbType.DateTime, "last_access_date", last_access_date.Value));
			}
			sql.Append(" and table_number<=@table_number order by table_number");
			prms.Add(createDbParameter(DbType.Int32, "table_number", table_number_max));
			if (isSortDesc) {
				sql.Append(" desc");
			}
			return (this.execQuery<EventLogTableBean>(sql.ToString(), 0, 0, prms.ToArray()));
		}

		/// <summary>
		/// 親テーブルをのうち最後のイベントログテーブルを返す
		/// </summary>
		/// <returns></returns>
		public EventLogTableBean getLastEventTable() {
			// Orders all registry rows by table number, highest first, and reads one row with
			// LIMIT 1. It returns null for an empty registry instead of throwing.
			var sql = new StringBuilder(QueryEventLogTable.SelectAll);

			sql.Append(" order by table_number desc");
			var lst = this.execQuery<EventLogTableBean>(sql.ToString(), 1, 0, null);
			if (0 == lst.Count) {
				return (null);
			}
			return (lst.First());
		}

		/// <summary>
		/// 全てのイベントログテーブルの一覧を返す
		/// </summary>
		/// <param name="table_number_max">対象番号の上限</param>
		/// <param name="status">データステータス</param>
		/// <param name="arc_flag">アーカイブフラグ</param>
		/// <param name="isSortDesc">true のとき降順。false のとき昇順</param>
		/// <returns></returns>
		public List<EventLogTableBean> getEventTableListAM( int table_number_max , EventLogTableDataStatus status , EventLogTableArcFlag? arc_flag , bool isSortDesc ) {
			// The same shape as getEventTableList but over the monitoring_ status and archive flag
			// columns. It has no last access filter.
			var sql = new StringBuilder( QueryEventLogTable.SelectAll );
			var prms = new List<System.Data.Common.DbParameter>();

			sql.Append( " where monitoring_data_status=@monitoring_data_status" );
			prms.Add( createDbParameter( DbType.Int32 , "monitoring_data_status" , status ) );
			if ( arc_flag.HasValue ) {
				sql.Append( " and monitoring_arc_flag<=@monitoring_arc_flag" );
				prms.Add( createDbParameter( DbType.Int32 , "monitoring_arc_flag" , arc_flag.Value ) );
			}
			sql.Append( " and table_number<=@table_number order by table_number" );
			prms.Add( createDbParameter( DbType.Int32 , "table_number" , table_number_max ) );
			if ( isSortDesc ) {
				sql.Append( " desc" );
			}
			return ( this.execQuery<EventLogTableBean>( sql.ToString() , 0 , 0 , prms.ToArray() ) );
		}

		/// <summary>
		/// 指定したテーブルタイプかつ指定したステータスのEventTableの一覧を取得
		/// </summary>
		public List<EventLogTableBean> getEventTableList(string table_type, EventLogTableDataStatus data_status) {
			// Filters by status and table type and returns rows in ascending table-number order.
			var sql = new StringBuilder(QueryEventLogTable.SelectAll);
			var prms = new List<System.Data.Common.DbParameter>();
			sql.Append(" where data_status=@data_status");
			prms.Add(createDbParameter(DbType.Int32, "data_status", data_status));
			sql.Append(" and table_type=@table_type order by table_number");
			prms.Add(createDbParameter(DbType.String, "table_type", table_type));
			return this.execQuery<EventLogTableBean>(sql.ToString(), 0, 0, prms.ToArray());
		}

		/// <summary>
		/// イベントログテーブルビーンのデータステータスを更新する
		/// </summary>
		public int updateEventLogTableStatus(string table_type, int table_number, EventLogTableDataStatus data_status) {
			// Changes only data_status; null flag and hash leave those columns as they are.
			return (updateEventLogTableStatus(table_type, table_number, data_status, null, null));
		}

		public int updateEventLogTableStatus(string table_type, int table_number, EventLogTableDataStatus? data_status, EventLogTableArcFlag? arc_flag, string arc_hash) {
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("update ");
			sql.Append(QueryEventLogTable.TableName).Append(" set ");
			if (data_status.HasValue) {
				sql.Append(" data_status=@data_status,");
				prms.Add(createDbParameter(DbType.Int32, "data_status", (int)data_status));
			}
			if (arc_flag.HasValue) {
				sql.Append(" arc_flag=@arc_flag,");
				prms.Add(createDbParameter(DbType.Int32, "arc_flag", (int)arc_flag));
			}
			if (arc_hash != null) {
				if (arc_hash.Equals("")) {
					sql.Append(" arc_hash=null,");
				}
				else {
					sql.Append(" arc_hash=@arc_hash,");
					prms.Add(createDbParameter(DbType.String, "arc_hash", arc_hash));
				}
			}
			// Removes the comma after the last assignment before the WHERE clause is added.
			sql.Remove(sql.Length - 1, 1);
			sql.Append(" where table_type=@table_type and table_number=@table_number");
			prms.Add(createDbParameter(DbType.String, "table_type", table_type));
			prms.Add(createDbParameter(DbType.Int32, "table_number", table_number));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		/// <summary>
		/// テーブルデータステータスが一致する全てのイベントログテーブルビーンを取得する
		/// </summary>
		public int updateEventLogTableStatus( EventLogTableDataStatus data_status_from, EventLogTableDataStatus data_status_to ) {
			// Moves every registry row with data_status_from to data_status_to in one statement
			// and returns the number of rows changed.
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("update ");
			sql.Append(QueryEventLogTable.TableName).Append( " set data_status=@data_status_to" );
			prms.Add(createDbParameter(DbType.Int32, "data_status_to", (int)data_status_to));
			sql.Append(" where data_status=@data_status_from");
			prms.Add(createDbParameter(DbType.Int32, "data_status_from", (int)data_status_from));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		/// <summary>
		/// 監視テーブルデータステータスが一致する全てのイベントログテーブルビーンを取得する
		/// </summary>
		public int updateEventLogTableMonitoringStatus( EventLogTableDataStatus data_status_from , EventLogTableDataStatus data_status_to ) {
			// Bulk status move, like the method above, applied to monitoring_data_status.
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder( "update " );
			sql.Append( QueryEventLogTable.TableName ).Append( " set monitoring_data_status=@data_status_to" );
			prms.Add( createDbParameter( DbType.Int32 , "data_status_to" , ( int )data_status_to ) );
			sql.Append( " where monitoring_data_status=@data_status_from" );
			prms.Add( createDbParameter( DbType.Int32 , "data_status_from" , ( int )data_status_from ) );
			return ( execCommand( sql.ToString() , prms.ToArray() ) );
		}

		/// <summary>
		/// イベントログテーブルビ－ンのデータステータスを更新する
		/// </summary>
		public int updateEventLogTableMonitoringStatus(EventLogTableBean bean, EventLogTableDataStatus monitoring_data_status) {
			return (updateEventLogTableMonitoringStatus(bean, monitoring_data_status, null, null));
		}

		/// <summary>
		/// Same optional-assignment scheme as updateEventLogTableStatus, over the monitoring_
		/// columns and keyed by the bean's type and number. "" for the hash writes NULL.
		/// </summary>
		public int updateEventLogTableMonitoringStatus(EventLogTableBean bean, EventLogTableDataStatus? monitoring_data_status, EventLogTableArcFlag? monitoring_arc_flag, string monitoring_arc_hash) {
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("update ");
			sql.Append(QueryEventLogTable.TableName).Append(" set ");
			if (monitoring_data_status.HasValue) {
				sql.Append(" monitoring_data_status=@monitoring_data_status,");
				prms.Add(createDbParameter(DbType.Int32, "monitoring_data_status", (int)monitoring_data_status.Value));
			}
			if (monitoring_arc_flag.HasValue) {
				sql.Append(" monitoring_arc_flag=@monitoring_arc_flag,");
				prms.Add(createDbParameter(DbType.Int32, "monitoring_arc_flag", (int)monitoring_arc_flag.Value));
			}
			if (monitoring_arc_hash != null) {
				if (monitoring_arc_hash.Equals("")) {
					sql.Append(" monitoring_arc_hash=null,");
				}
				else {
					sql.Append(" monitoring_arc_hash=@monitoring_arc_hash,");
					prms.Add(createDbParameter(DbType.String, "monitoring_arc_hash", monitoring_arc_hash));
				}
			}
			sql.Remove(sql.Length - 1, 1);
			sql.Append(" where table_type=@table_type and table_number=@table_number");
			prms.Add(createDbParameter(DbType.String, "table_type", bean.table_type));
			prms.Add(createDbParameter(DbType.Int32, "table_number", bean.table_number));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}
		#endregion

		#region 共有アクセスログ
		/// <summary>
		/// クエリ
		/// </summary>
		public List<ShareContentAccess> serchShareContentAccess(DateTime start, DateTime end, string ip_address, List<string> user_domain_name, string share_path, List<Common.eventlog.FilesystemAccessList> access_list, long keywords, long id, bool id_after, int table_number, bool sortDesc, int limit) {
			var sql = new StringBuilder(string.Format(QueryAuditShare.SelectAll, DBQueryUtil.getTableName(new ShareContentAccess() { table_number = table_number })));
			var sqlWhere = new StringBuilder();
			var prms = new List<System.Data.Common.DbParameter>();

			sqlWhere.Append("and (time_created >= @time_created_start ");
			prms.Add(createDbParameter(DbType.DateTime, "time_created_start", start));
			sqlWhere.Append("and time_created <= @time_created_end) ");
			prms.Add(createDbParameter(DbType.DateTime, "time_created_end", end));

			if (!string.IsNullOrEmpty(ip_address)) {
				sqlWhere.Append("and (lower(ip_address)) %% (lower(@ip_address)) ");
				prms.Add(createDbParameter(DbType.String, "ip_address", ip_address));
			}

			// ユーザーとドメインは (userA and domainB) or (userC and domainD)のような条件にしたい
			if (user_domain_name != null && user_domain_name.Count > 0) {
				// Each entry is split into user and domain. Conditions for one entry are grouped
				// in parentheses, and groups are joined with " or " for every entry after index 0.
				// The entry index goes into the parameter names. Example: ("alice","CORP") at 0
				// and ("", "LAB") at 1 give "(user %% @subject_user_name0 and domain =
				// @subject_domain_name0) or (domain = @subject_domain_name1)".
				var userdomainBuf = new StringBuilder();
				for (var ii = 0; ii < user_domain_name.Count; ii++) {
					var userdomain = Common.Utility.splitUserDomain(user_domain_name[ii]);
					var user = userdomain[0];
					var domain = userdomain[1];

					if (!string.IsNullOrEmpty(user) || !string.IsNullOrEmpty(domain)) {
						// 初回はorを入れない
						if (ii != 0) {
							userdomainBuf.Append(" or ");
						}

						userdomainBuf.Append("(");
						if (!string.IsNullOrEmpty(user)) {
							userdomainBuf.AppendFormat("lower(subject_user_name)  %%  lower(@subject_user_name{0})", ii);
							prms.Add(createDbParameter(DbType.String, "subject_user_name" + ii.ToString(), user));
						}
						if (!string.IsNullOrEmpty(domain)) {
							if (!string.IsNullOrEmpty(user)) {
								userdomainBuf.Append("and ");
							}
							userdomainBuf.AppendFormat("lower(subject_domain_name) = lower(@subject_domain_name{0}) ", ii);
							prms.Add(createDbParameter(DbType.String, "subject_domain_name" + ii.ToString(), domain));
						}
						userdomainBuf.Append(")");
					}
				}
				if (userdomainBuf.Length > 0) {
					// 何かしらの条件を指定的
					sqlWhere.Append("and (");
					sqlWhere.Append(userdomainBuf.ToString());
					sqlWhere.Append(")");
				}
			}

			//ファイル・フォルダ
			if (!string.IsNullOrEmpty(share_path)) {
				sqlWhere.Append("and lower(pathcombine(share_name, relative_target_name)) %% lower(@share_path) ");
				prms.Add(createDbParameter(DbType.String, "share_path", share_path));
			}

			// アクセス操作
			if (access_list != null && access_list.Count > 0) {
				// Builds a tsquery from the numeric enum values, each prefixed "%%" and joined
				// with '|'. Example: values 1 and 2 give "%%1|%%2", matched against
				// splitAL(access_list).
				sqlWhere.Append("and to_tsquery(@access_list) @@ splitAL(access_list) ");
				var buff = new System.Text.StringBuilder();
				foreach (var acc in access_list) {
					buff.Append("%%").Append(((int)acc).ToString()).Append("|");
				}
				buff.Remove(buff.Length - 1, 1);
				prms.Add(createDbParameter(DbType.String, "access_list", buff.ToString()));
			}

			//キーワード
			if (keywords != 0) {
				// The keyword mask is passed as its decimal text and matched as a tsquery against
				// auditFS(keywords). A value of 0 adds no filter.
				sqlWhere.Append("and to_tsquery(@keywords) @@ auditFS(keywords) ");
				prms.Add(createDbParameter(DbType.String, "keywords", keywords.ToString()));
			}

			// ページ読み込み用
			if (id >= 0) {
				sqlWhere.Append("and id ");
				if (id_after) {
					sqlWhere.Append(">");
				}
				else {
					sqlWhere.Append("<");
				}
				sqlWhere.Append(" @id ");
				prms.Add(createDbParameter(DbType.Int64, "id", id));
			}

			// ソート方向
			sqlWhere.Append("order by time_created");
			if (sortDesc) {
				sqlWhere.Append(" desc");
			}
			sqlWhere.Append(", id");
			if (sortDesc) {
				sqlWhere.Append(" desc");
			}

			//SQLの実行
			this.beginTransaction();
			this.execCommand("set local enable_seqscan=false;");
			// Remove(0, 3) drops the "and" that starts the first clause, leaving " where
			// (time_created >= ...".
			return this.execQuery<ShareContentAccess>(sql.Append(" where ").Append(sqlWhere.Remove(0, 3)).ToString(), limit, 0, prms.ToArray());
		}


		/// <summary>
		/// クエリ条件のSQL文暗生成
		/// </summary>
		private string createDetailConditionSQL(string column_sql, string param_name, string[] param_val, DetailCondition cond, List<System.Data.Common.DbParameter> prms, int indexType) {
			// Turns one condition over a list of values into a parenthesised SQL fragment.
			// Parameters are named param_name followed by the value index and are added to prms.
			// Example: Match, indexType 1, values ["a_b","c"], name p gives "(col like lower(@p0)
			// OR col like lower(@p1))" with "a\_b" and "c", escaped so that '_' and '%' match
			// literally.
			var sql = new System.Text.StringBuilder("(");
			switch (cond) {
			case DetailCondition.Match:
				// Match is an exact LIKE: backslash, '_' and '%' are escaped and no wildcard is
				// added. Other indexType values wrap the parameter in conv_for_bigm.
				if (indexType == 1) {
					for (var i = 0; i < param_val.Count() ; i++) {
						sql.Append(column_sql).Append(" like lower(@").Append(param_name + i).Append(")");
						prms.Add(createDbParameter(DbType.String, param_name + i, param_val[i].Replace("\\", "\\\\").Replace("_", "\\_").Replace("%", "\\%")));
						sql.Append(" OR ");
					}
				}
				else {
					for (var i = 0; i < param_val.Count() ; i++) {
						sql.Append(column_sql).Append(" like conv_for_bigm(lower(@").Append(param_name + i).Append("))");
						prms.Add(createDbParameter(DbType.String, param_name + i, param_val[i].Replace("\\", "\\\\").Replace("_", "\\_").Replace("%", "\\%")));
						sql.Append(" OR ");
					}
				}
				// Cuts the trailing " OR " (four characters) left by the loop.
				sql.Remove(sql.Length - 4, 4);
				break;
			case DetailCondition.Include:
				// indexType 1 builds a single PGroonga &@~ query. Values are double-quoted and
				// concatenated with '%1$s' between them, and format() replaces each '%1$s' with '
				// OR '. Example: values x and y give the query text "\"x\" OR \"y\"". Backslashes
				// are doubled, and '%' is doubled so that format() leaves it as a literal.
				if (indexType == 1) {
					sql.Append(column_sql).Append(" &@~ format(lower(");
					for (var i = 0; i < param_val.Count() ; i++) {
						sql.Append("@").Append(param_name + i);
						prms.Add(createDbParameter(DbType.String, param_name + i, "\"" + param_val[i].Replace("\\", "\\\\").Replace("%", "%%") + "\""));
						sql.Append("||'%1$s'||");
					}
					// Ten characters is the length of "||'%1$s'||", the separator left after the
					// last value.
					sql.Remove(sql.Length - 10, 10);

					sql.Append("),' OR ')");
				}
				else {
					// For other indexType values, Include is a contains test: the escaped value is
					// wrapped as "%value%" inside conv_for_bigm.
					for (var i = 0; i < param_val.Count() ; i++) {
						sql.Append(column_sql).Append(" like conv_for_bigm(lower(@").Append(param_name + i).Append("))");
						prms.Add(createDbParameter(DbType.String, param_name + i, "%" + param_val[i].Replace("\\", "\\\\").Replace("_", "\\_").Replace("%", "\\%") + "%"));
						sql.Append(" OR ");
					}
					sql.Remove(sql.Length - 4, 4);
				}
				break;
			// StartFrom escapes the value and adds a trailing '%', so it matches by prefix.
			// Example: "share\\dir" becomes "share\\\\dir%".
			case DetailCondition.StartFrom:
				if (indexType == 1) {
					for (var i = 0; i < param_val.Count() ; i++) {
						sql.Append(column_sql).Append(" like lower(@").Append(param_name + i).Append(")");
						prms.Add(createDbParameter(DbType.String, param_name + i, param_val[i].Replace(@"\", @"\\").Replace("_", "\\_").Replace("%", "\\%") + "%"));
						sql.Append(" OR ");
					}
				}
				else {
					for (var i = 0; i < param_val.Count() ; i++) {
						sql.Append(column_sql).Append(" like conv_for_bigm(lower(@").Append(param_name + i).Append("))");
						prms.Add(createDbParameter(DbType.String, param_name + i, param_val[i].Replace(@"\", @"\\").Replace("_", "\\_").Replace("%", "\\%") + "%"));
						sql.Append(" OR ");
					}
				}
				sql.Remove(sql.Length - 4, 4);
				break;
			// NotInclude negates the Include form. With indexType 1 it is "NOT (col &@~ ...)",
			// otherwise "NOT (col like ... OR ...)", so a row is kept only when it contains none
			// of the values.
			case DetailCondition.NotInclude:
				if (indexType == 1) {
					sql.Append("NOT (").Append(column_sql).Append(" &@~ format(lower(");
					for (var i = 0; i < param_val.Count() ; i++) {
						sql.Append("@").Append(param_name + i);
						prms.Add(createDbParameter(DbType.String, param_name + i, "\""+param_val[i].Replace("\\", "\\\\").Replace("%", "%%") + "\""));
						sql.Append("||'%1$s'||");
					}
					sql.Remove(sql.Length - 10, 10);
					sql.Append("),' OR '))");
				}
				else {
					sql.Append("NOT (");
					for (var i = 0; i < param_val.Count() ; i++) {
						sql.Append(column_sql).Append(" like conv_for_bigm(lower(@").Append(param_name + i).Append("))");
						prms.Add(createDbParameter(DbType.String, param_name + i, "%" + param_val[i].Replace("\\", "\\\\").Replace("_", "\\_").Replace("%", "\\%") + "%"));
						sql.Append(" OR ");
					}
					sql.Remove(sql.Length - 4, 4);
					sql.Append(")");
				}
				break;
			// Except negates the exact Match form, so a row is kept only when it equals none of
			// the values.
			case DetailCondition.Except:
				sql.Append("NOT (");
				if (indexType == 1) {
					for (var i = 0; i < param_val.Count() ; i++) {
						sql.Append(column_sql).Append(" like lower(@").Append(param_name + i).Append(")");
						prms.Add(createDbParameter(DbType.String, param_name + i, param_val[i].Replace("\\", "\\\\").Replace("_", "\\_").Replace("%", "\\%")));
						sql.Append(" OR ");
					}
				}
				else {
					for (var i = 0; i < param_val.Count() ; i++) {
						sql.Append(column_sql).Append(" like conv_for_bigm(lower(@").Append(param_name + i).Append("))");
						prms.Add(createDbParameter(DbType.String, param_name + i, param_val[i].Replace("\\", "\\\\").Replace("_", "\\_").Replace("%", "\\%")));
						sql.Append(" OR ");
					}
				}
				sql.Remove(sql.Length - 4, 4);
				sql.Append(")");
				break;
			}
			// Closes the parenthesis opened at the start, so each fragment can be joined safely
			// with "and".
			sql.Append(")");
			return sql.ToString();
		}

		/// <summary>
		/// クエリ
		/// </summary>
		public List<ShareContentAccess> serchShareContentAccess(DateTime start, DateTime end, string[] ip_address, DetailCondition ip_address_detail_condition, string[] user_domain_name, DetailCondition user_domain_name_detail_condition, string share_path, string[] path_keyword, DetailCondition path_keyword_detail_condition, string[] group_name, DetailCondition group_names_detail_condition, List<Common.eventlog.FilesystemAccessList> access_list, long keywords, long id, bool id_after, int table_number, bool sortDesc, int limit, int indexType) {
			// Shares the WHERE builder with detectShareContent. Sorting, the transaction,
			// enable_seqscan and the limit are then applied the same way as in the list-based
			// overload.
			var sql = new StringBuilder(string.Format(QueryAuditShare.SelectAll, DBQueryUtil.getTableName(new ShareContentAccess() { table_number = table_number })));
			var prms = new List<System.Data.Common.DbParameter>();

			serchShareContentAccessWhere(ref sql, ref prms, start, end, ip_address, ip_address_detail_condition, user_domain_name, user_domain_name_detail_condition, share_path, path_keyword, path_keyword_detail_condition, group_name, group_names_detail_condition, access_list, keywords, id, id_after, indexType);

			// ソート方向
			sql.Append("order by time_created");
			if (sortDesc) {
				sql.Append(" desc");
			}
			sql.Append(", id");
			if (sortDesc) {
				sql.Append(" desc");
			}

			//SQLの実行
			this.beginTransaction();
			this.execCommand("set local enable_seqscan=false;");
			return this.execQuery<ShareContentAccess>(sql.ToString(), limit, 0, prms.ToArray());
		}

		/// <summary>
		/// Appends " where ..." with every filter to sql and adds the matching parameters to prms.
		/// Callers add further clauses after it, so the last clause ends without a trailing "and".
		/// Null arrays and an empty share_path skip their filters.
		/// </summary>
		private void serchShareContentAccessWhere(ref StringBuilder sql, ref List<System.Data.Common.DbParameter> prms, DateTime start, DateTime end, string[] ip_address, DetailCondition ip_address_detail_condition, string[] user_domain_name, DetailCondition user_domain_name_detail_condition, string share_path, string[] path_keyword, DetailCondition path_keyword_detail_condition, string[] group_name, DetailCondition group_names_detail_condition, List<Common.eventlog.FilesystemAccessList> access_list, long keywords, long id, bool id_after, int indexType) {
			var sqlWhere = new StringBuilder();

			sqlWhere.Append("and (time_created >= @time_created_start ");
			prms.Add(createDbParameter(DbType.DateTime, "time_created_start", start));
			sqlWhere.Append("and time_created <= @time_created_end) ");
			prms.Add(createDbParameter(DbType.DateTime, "time_created_end", end));

			if (ip_address != null) {
				sqlWhere.Append("and ");
				sqlWhere.Append(createDetailConditionSQL("(lower(ip_address))", "ip_address", ip_address, ip_address_detail_condition, prms, indexType));
			}

			// ユーザーとドメインは (userA and domainB) or (userC and domainD)のような条件にしたい
			if (user_domain_name != null && user_domain_name.Count() > 0) {
				var userdomainBuf = new StringBuilder();
				for (var ii = 0; ii < user_domain_name.Count() ; ii++) {
					var userdomain = Common.Utility.splitUserDomain(user_domain_name[ii]);
					var user = userdomain[0];
					var domain = userdomain[1];

					if (!string.IsNullOrEmpty(user) || !string.IsNullOrEmpty(domain)) {
						// 初回はorを入れない
						if (ii != 0) {
							// Positive conditions (Match, StartFrom, Include) join per-entry
							// groups with " or ". Negated ones (Except, NotInclude) join them with
							// " and ", so that no entry may match. Each entry passes
							// "subject_user_name"+ii as the name prefix, and the helper adds its
							// own index, giving for example @subject_user_name10 for entry 1.
							switch (user_domain_name_detail_condition) {
							// OR検索系
							case DetailCondition.Match:
							case DetailCondition.StartFrom:
							case DetailCondition.Include:
								userdomainBuf.Append(" or ");
								break;
							// AND系
							case DetailCondition.Except:
							case DetailCondition.NotInclude:
								userdomainBuf.Append(" and ");
								break;
							}
						}

						userdomainBuf.Append("(");
						if (!string.IsNullOrEmpty(user)) {
							userdomainBuf.Append(createDetailConditionSQL("(lower(subject_user_name))", "subject_user_name" + ii, new string[] { user }, user_domain_name_detail_condition, prms, indexType));
						}
						if (!string.IsNullOrEmpty(domain)) {
							if (!string.IsNullOrEmpty(user)) {
								userdomainBuf.Append("and ");
							}
							userdomainBuf.Append(createDetailConditionSQL("(lower(subject_domain_name))", "subject_domain_name" + ii, new string[] { domain }, user_domain_name_detail_condition, prms, indexType));
						}
						userdomainBuf.Append(")");
					}
				}
				if (userdomainBuf.Length > 0) {
					// 何かしらの条件を指定的
					sqlWhere.Append("and (");
					sqlWhere.Append(userdomainBuf.ToString());
					sqlWhere.Append(")");
				}
			}

			//ファイル・フォルダ
			var pathConText = "";
			// Only indexType 0 applies conv_for_bigm to the combined share path. Every other value
			// uses the plain lowered path, matching how createDetailConditionSQL shapes the
			// parameter side.
			switch (indexType) {
				case 0:
					pathConText = "lower(conv_for_bigm(pathcombine(share_name, relative_target_name)))";
					break;
				case 1:
					pathConText = "lower(pathcombine(share_name, relative_target_name))";
					break;
				case 2:
					pathConText = "lower(pathcombine(share_name, relative_target_name))";
					break;
				default:
					pathConText = "lower(pathcombine(share_name, relative_target_name))";
					break;
			}
			// share_path always matches as a prefix (StartFrom), whatever condition the other
			// filters use.
			if (!string.IsNullOrEmpty(share_path)) {
				sqlWhere.Append("and ");
				sqlWhere.Append(createDetailConditionSQL(pathConText, "share_path", new string[] { share_path }, DetailCondition.StartFrom, prms, indexType));
			}
			//ファイル・フォルダキーワード
			if (path_keyword != null) {
				sqlWhere.Append("and ");
				sqlWhere.Append(createDetailConditionSQL(pathConText, "path_keyword", path_keyword, path_keyword_detail_condition, prms, indexType));

			}

			//グループ
			if (group_name != null) {
				// subject_group_names is searched as text, so group names are given commas around
				// them to match whole items. Match and Except become Include and NotInclude of
				// ",name,"; StartFrom becomes Include of ",name". The elements of the caller's
				// array are rewritten in place. Example: " admins" becomes ",admins,".
				switch (group_names_detail_condition) {
				case DetailCondition.Match:
				case DetailCondition.Except:
					for (var ii = 0; ii < group_name.Count() ; ii++) {
						// 前後に、をつけて ",ggg,"を検索する。
						group_name[ii] = "," + group_name[ii].Trim() + ",";
					}
					group_names_detail_condition = group_names_detail_condition == DetailCondition.Match ? DetailCondition.Include : DetailCondition.NotInclude;
					break;
				case DetailCondition.StartFrom:
					for (var ii = 0; ii < group_name.Count() ; ii++) {
						// 前に、をつけて ",ggg"を検索する。
						group_name[ii] = "," + group_name[ii].Trim();
					}
					group_names_detail_condition = DetailCondition.Include;
					break;
				}
				sqlWhere.Append("and ");
				sqlWhere.Append(createDetailConditionSQL("lower(subject_group_names)", "group_name", group_name, group_names_detail_condition, prms, indexType));


			}

			// アクセス操作
			if (access_list != null && access_list.Count > 0) {
				sqlWhere.Append("and to_tsquery(@access_list) @@ splitAL(access_list) ");
				var buff = new System.Text.StringBuilder();
				foreach (var acc in access_list) {
					buff.Append("%%").Append(((int)acc).ToString()).Append("|");
				}
				buff.Remove(buff.Length - 1, 1);
				prms.Add(createDbParameter(DbType.String, "access_list", buff.ToString()));
			}

			//キーワード
			if (keywords != 0) {
				sqlWhere.Append("and to_tsquery(@keywords) @@ auditFS(keywords) ");
				prms.Add(createDbParameter(DbType.String, "keywords", keywords.ToString()));
			}

			// ページ読み込み用
			if (id >= 0) {
				sqlWhere.Append("and id ");
				if (id_after) {
					sqlWhere.Append(">");
				}
				else {
					sqlWhere.Append("<");
				}
				sqlWhere.Append(" @id ");
				prms.Add(createDbParameter(DbType.Int64, "id", id));
			}
			// Drops the leading "and" with Remove(0, 3) and adds the clauses to the caller's
			// builder after " where".
			sql.Append(" where ").Append(sqlWhere.Remove(0, 3));
		}

		/// <summary>
		/// クエリ
		/// </summary>
		public int detectShareContent(string rule_id, long history_id, DateTime start, DateTime end, string[] ip_address, DetailCondition ip_address_detail_condition, string[] user_domain_name, DetailCondition user_domain_name_detail_condition, string share_path, string[] path_keyword, DetailCondition path_keyword_detail_condition, string[] group_name, DetailCondition group_names_detail_condition, List<Common.eventlog.FilesystemAccessList> access_list, long keywords, long id_from, long id_to, int table_number, int indexType) {
			// Copies matching audit rows into the detection table with the same number in a single
			// INSERT ... SELECT. Each copied row keeps its audit id and time_created and is tagged
			// with the type name, history_id and rule_id.
			var sql = new StringBuilder("insert into " + DBQueryUtil.getTableName(new MonitoringDetection() { table_number = table_number }));
			sql.Append("(table_type, id, history_id, rule_id, time_created) ");
			sql.AppendFormat("select @table_type, id, @history_id, @rule_id, time_created from {0}", DBQueryUtil.getTableName(new ShareContentAccess() { table_number = table_number }));
			var prms = new List<System.Data.Common.DbParameter>();
			prms.Add(createDbParameter(DbType.String, "table_type", typeof(ShareContentAccess).ToString()));
			prms.Add(createDbParameter(DbType.Int64, "history_id", history_id));
			prms.Add(createDbParameter(DbType.String, "rule_id", rule_id));
			prms.Add(createDbParameter(DbType.DateTime, "time_created", DateTime.Now));

			serchShareContentAccessWhere(ref sql, ref prms, start, end, ip_address, ip_address_detail_condition, user_domain_name, user_domain_name_detail_condition, share_path, path_keyword, path_keyword_detail_condition, group_name, group_names_detail_condition, access_list, keywords, id_from, true, indexType);
			sql.Append(" and id <= @id_to");
			prms.Add(createDbParameter(DbType.Int64, "id_to", id_to));

			//SQLの実行
			this.execCommand("set local enable_seqscan=false;");
			return this.execCommand(sql.ToString(), prms.ToArray());
		}
		#endregion

		#region 攻撃さん
		/// <summary>
		/// 一定時間間隔の間のアクセス監査を確認し、失敗しているものがあるか確認する。
		/// </summary>
		/// <param name="start">検索開始時間</param>
		/// <param name="end">検索終了時間</param>
		/// <param name="limit_count">失敗回数</param>
		/// <returns>攻撃検知ビュー</returns>
		public IEnumerator<AttackDetectionView> detectAttack(DateTime start, DateTime end, DayOfWeek dow, Common.eventlog.FilesystemAccessList aclist, int limit_count) {
			// Table numbers are derived from the start and end times. When they differ, the same
			// filter runs on both tables and the results are combined with UNION ALL. Rows are
			// grouped by user, domain and address, and groups with at least limit_count accesses
			// of the given kind are kept.
			var table_from = QueryEventLogTable.createTableNumber(start, dow);
			var table_to = QueryEventLogTable.createTableNumber(end, dow);
			var sql = "select subject_user_name,subject_domain_name,ip_address from {0} where (time_created >= @time_created_start and time_created <= @time_created_end)  and to_tsquery(@access_list) @@ splitAL(access_list) ";
			var prms = new List<System.Data.Common.DbParameter>();
			prms.Add(createDbParameter(DbType.DateTime, "time_created_start", start));
			prms.Add(createDbParameter(DbType.DateTime, "time_created_end", end));
			// A single access kind gives a tsquery with one term, for example "%%3" for enum value
			// 3.
			prms.Add(createDbParameter(DbType.String, "access_list", "%%" + ((int)aclist).ToString()));

			StringBuilder subsql = new StringBuilder("select subject_user_name,subject_domain_name,ip_address, count(subject_user_name) limit_count from(");
			subsql.AppendFormat(sql, DBQueryUtil.getTableName(new ShareContentAccess() { table_number = table_from }));
			if (table_from != table_to) {
				subsql.Append(" union all ").AppendFormat(sql, DBQueryUtil.getTableName(new ShareContentAccess() { table_number = table_to }));
			}
			subsql.Append(") tmp group by subject_user_name,subject_domain_name,ip_address having count(subject_user_name) >= @limit_count");
			prms.Add(createDbParameter(DbType.Int32, "limit_count", limit_count));

			//SQLの実行
			this.execCommand("set local enable_seqscan=false;");
			// Returns a lazy enumerator; the caller must dispose it to close the reader.
			return this.execQuery<AttackDetectionView>(subsql.ToString(), prms.ToArray());
		}
		#endregion

		#region アクセス監視

		/// <summary>
		/// 発生一覧
		/// </summary>
		public AttackDetectionBean getAttackDetectionOccur(string account_id, string address) {
			// Returns the first record for the account and address pair. When none exists it
			// throws InvalidOperationException.
			var sql = new StringBuilder(QueryAttackDetection.select);
			sql.Append(" where account_id=@account_id and address=@address");
			var prms = new List<System.Data.Common.DbParameter>();
			prms.Add(createDbParameter(DbType.String, "account_id", account_id));
			prms.Add(createDbParameter(DbType.String, "address", address));
			using (var it = this.execQuery<AttackDetectionBean>(sql.ToString(), prms.ToArray())) {
				if (it.MoveNext()) { return it.Current; }
			}
			throw new InvalidOperationException("指定された攻撃検知レコードが見つかりません：" + account_id + " , " + address);
		}

		/// <summary>
		/// 発生一覧
		/// </summary>
		public int deleteAttackDetectionOccurOld(DateTime detect_date_to) {
			// Removes every occurrence whose detect_date_to is earlier than the given time and
			// returns the number of rows deleted.
			var sql = new StringBuilder("delete from " + QueryAttackDetection.TableName);
			sql.Append(" where detect_date_to<@detect_date_to");
			var prms = new List<System.Data.Common.DbParameter>();
			prms.Add(createDbParameter(DbType.DateTime, "detect_date_to", detect_date_to));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		/// <summary>
		/// 発生一覧
		/// </summary>
		public List<AttackDetectionBean> getAttackDetectionOccurAll(int limit, int offset) {
			// Pages through occurrences ordered by detect_date_from. A limit or offset of 0 means
			// none.
			var sql = new StringBuilder(QueryAttackDetection.select);
			sql.Append(" order by detect_date_from");
			return (execQuery<AttackDetectionBean>(sql.ToString(), limit, offset, null));
		}

		/// <summary>
		/// Because this is an iterator, the query runs only when enumeration begins, and it yields
		/// rows in the order the database returns them.
		/// </summary>
		public IEnumerable<AttackDetectionBean> getAttackDetectionOccurAll() {
			var sql = new StringBuilder(QueryAttackDetection.select);
			var it = this.execQuery<AttackDetectionBean>(sql.ToString(), null);
			while (it.MoveNext()) {
				yield return it.Current;
			}
		}

		/// <summary>
		/// 発生一覧
		/// </summary>
		public List<AttackDetectionBean> getAttackDetectionOccurCount(int count_num) {
			// Filters on the cont_num column and returns every match.
			var sql = new StringBuilder(QueryAttackDetection.select);
			sql.Append(" where cont_num=@cont_num");
			var prms = new List<System.Data.Common.DbParameter>();
			prms.Add(createDbParameter(DbType.Int32, "cont_num", count_num));

			return (execQuery<AttackDetectionBean>(sql.ToString(), 0, 0, prms.ToArray()));
		}

		/// <summary>
		/// 発生件数
		/// </summary>
		public long getAttackDetectionOccurCount() {
			// Reads a single scalar from QueryAttackDetection.count. A SQL count is bigint, hence
			// GetInt64.
			var cmd = getConnection().CreateCommand();
			cmd.CommandText = QueryAttackDetection.count;
			cmd.CommandType = System.Data.CommandType.Text;
			try {
				using (var reader = cmd.ExecuteReader()) {
					reader.Read();
					return reader.GetInt64(0);
				}
			}
			catch (System.Data.Common.DbException e) {
				throw new Common.FailDBControleException("クエリエラー", e);
			}
		}

		/// <summary>
		/// 一覧(ログ)
		/// </summary>
		public List<AttackDetectionBean> getAttackDetectionLogAll(int limit, int offset) {
			var sql = new StringBuilder(QueryAttackDetectionLog.select);
			sql.Append(" order by detect_date_to");
			return (execQuery<AttackDetectionBean>(sql.ToString(), limit, offset, null));
		}

		/// <summary>
		/// 件数(ログ)
		/// </summary>
		public long getAttackDetectionLogCount(int limit) {
			var cmd = getConnection().CreateCommand();
			// A positive limit fills the countLimit template. Zero or less uses the plain count.
			var query = limit > 0 ? string.Format(QueryAttackDetectionLog.countLimit, limit) : QueryAttackDetectionLog.count;
			cmd.CommandText = query;
			cmd.CommandType = System.Data.CommandType.Text;
			try {
				using (var reader = cmd.ExecuteReader()) {
					reader.Read();
					return reader.GetInt64(0);
				}
			}
			catch (System.Data.Common.DbException e) {
				throw new Common.FailDBControleException("クエリエラー", e);
			}
		}

		/// <summary>
		/// 詳細一覧
		/// </summary>
		public List<AttackDetectionDetailsBean> getAttackDetectionDetailAll(string detect_id, int limit, int offset) {
			// Details for one detection, ordered by detect_date and paged by limit and offset.
			var sql = new StringBuilder(QueryAttackDetectionDetails.select);
			sql.Append(" where detect_id=@detect_id");
			var prms = new List<System.Data.Common.DbParameter>();
			prms.Add(createDbParameter(DbType.String, "detect_id", detect_id));

			sql.Append(" order by detect_date");
			return (execQuery<AttackDetectionDetailsBean>(sql.ToString(), limit, offset, prms.ToArray()));
		}

		/// <summary>
		/// 詳細一覧(ログ)
		/// </summary>
		public List<AttackDetectionDetailsBean> getAttackDetectionDetailLogAll(string detect_id, int limit, int offset) {
			// The same query against the log copy of the details table.
			var sql = new StringBuilder(QueryAttackDetectionDetailsLog.select);
			sql.Append(" where detect_id=@detect_id");
			var prms = new List<System.Data.Common.DbParameter>();
			prms.Add(createDbParameter(DbType.String, "detect_id", detect_id));

			sql.Append(" order by detect_date");
			return (execQuery<AttackDetectionDetailsBean>(sql.ToString(), limit, offset, prms.ToArray()));
		}

		/// <summary>
		/// ログのクリア
		/// </summary>
		public void clearAttackDetectionLog() {
			// Loads the whole list of logs first, then deletes each log and its details in their
			// own transaction, so that a log is never left without its details or the other way
			// round.
			foreach (AttackDetectionLogBean log in this.execQuery<AttackDetectionLogBean>(QueryAttackDetectionLog.selectNotBlock, 0, 0, null)) {
				this.beginTransaction();
				this.execCommand(QueryAttackDetectionLog.delete, new System.Data.Common.DbParameter[] { createDbParameter(DbType.String, "detect_id", log.detect_id) });
				this.execCommand(QueryAttackDetectionDetailsLog.delete, new System.Data.Common.DbParameter[] { createDbParameter(DbType.String, "detect_id", log.detect_id) });
				this.commitTransaction();
			}
		}

		/// <summary>
		/// ブロック通知一覧
		/// </summary>
		public IEnumerable<AttackDetectionNotBlockBean> getAttackDetectionNotBlockAll() {
			// Deferred like getAttackDetectionOccurAll: the query runs when enumeration starts.
			var it = this.execQuery<AttackDetectionNotBlockBean>(QueryAttackDetectionNotBlock.select);
			while (it.MoveNext()) {
				yield return it.Current;
			}
		}

		/// <summary>
		/// ブロック通知有無
		/// </summary>
		public bool existsAttackDetectionNotBlock(string ip_address) {
			// Counts entries with operation_status 1 for the address. Having no row or a count of
			// 0 both give false.
			var sql = new StringBuilder(QueryAttackDetectionNotBlock.count);
			sql.Append(" where operation_status=1");
			sql.Append(" and   ip_address=@ip_address");
			var prms = new List<System.Data.Common.DbParameter>();
			prms.Add(createDbParameter(DbType.String, "ip_address", ip_address));

			var cmd = getConnection().CreateCommand();
			cmd.CommandText = sql.ToString();
			cmd.CommandType = System.Data.CommandType.Text;
			cmd.Parameters.AddRange(prms.ToArray());
			try {
				using (var reader = cmd.ExecuteReader()) {
					return (reader.Read() ? reader.GetInt64(0) > 0L : false);
				}
			}
			catch (System.Data.Common.DbException e) {
				throw new Common.FailDBControleException("クエリエラー", e);
			}
		}

		/// <summary>
		/// ブロック通知一覧 削除
		/// </summary>
		public int deleteAttackDetectionNotBlockAll() {
			// Deletes every row in the table, with no condition.
			return (execCommand("delete from " + QueryAttackDetectionNotBlock.TableName));
		}

		/// <summary>
		/// ブロック状態の更新
		/// </summary>
		private int updateAttackDetectonBlockStatus(string tableName, AttackDetectionBean source, AttackDetectionBlockStatus block_status, DateTime? block_date = null) {
			// Writes the status and date by detect_id, then copies them onto the source bean, so
			// the caller's object matches the row. A null block_date writes NULL. If the update
			// throws, the bean keeps its old values.
			var sql = new StringBuilder("update " + tableName);
			sql.Append(" set ");
			sql.Append(" block_status=@block_status");
			sql.Append(",block_date=@block_date");
			sql.Append(" where detect_id=@detect_id");
			var prms = new List<System.Data.Common.DbParameter>();
			prms.Add(createDbParameter(DbType.Int32, "block_status", (int)block_status));
			prms.Add(createDbParameter(DbType.DateTime, "block_date", block_date));
			prms.Add(createDbParameter(DbType.String, "detect_id", source.detect_id));

			var count = execCommand(sql.ToString(), prms.ToArray());

			source.block_status = block_status;
			source.block_date = block_date;

			return count;
		}
		public int updateAttackDetectonOccurBlockStatus(AttackDetectionBean source, AttackDetectionBlockStatus block_status, DateTime? block_date = null) {
			return (updateAttackDetectonBlockStatus(QueryAttackDetection.TableName, source, block_status, block_date));
		}
		public int updateAttackDetectonLogBlockStatus(AttackDetectionBean source, AttackDetectionBlockStatus block_status, DateTime? block_date = null) {
			return (updateAttackDetectonBlockStatus(QueryAttackDetectionLog.TableName, source, block_status, block_date));
		}

		/// <summary>
		/// ステータス
		/// </summary>
		public AttackDetectionStatus getAttackDetectionStatus(string detect_id) {
			// Returns 1 when detect_id is in the occurrence table and 2 when it is in the log
			// table. Only the first row read counts. No row gives 0, cast to
			// AttackDetectionStatus.
			var sql = new StringBuilder();
			sql.Append(" select 1 as status from " + QueryAttackDetection.TableName + " where detect_id=@detect_id");
			sql.Append(" union");
			sql.Append(" select 2 as status from " + QueryAttackDetectionLog.TableName + " where detect_id=@detect_id");
			var prms = new List<System.Data.Common.DbParameter>();
			prms.Add(createDbParameter(DbType.String, "detect_id", detect_id));

			var cmd = getConnection().CreateCommand();
			cmd.CommandText = sql.ToString();
			cmd.Parameters.AddRange(prms.ToArray());
			try {
				using (var reader = cmd.ExecuteReader()) {
					return (AttackDetectionStatus)(reader.Read() ? reader.GetInt32(0) : 0);
				}
			}
			catch (Exception e) {
				throw new Common.FailDBControleException("クエリエラー", e);
			}
		}

		/// <summary>
		/// ブロック状態件数
		/// </summary>
		public long getAttackDetectionBlockStatusCount(AttackDetectionBlockStatus status) {
			// Adds two scalar subqueries, one per table, with the status formatted into the SQL as
			// its integer value. The sum is read as bigint.
			var sql = new StringBuilder("select");
			sql.Append("   (").AppendFormat(QueryAttackDetection.CountOfBlockStatus, (int)status).Append(")");
			sql.Append(" + (").AppendFormat(QueryAttackDetectionLog.CountOfBlockStatus, (int)status).Append(")");

			var cmd = getConnection().CreateCommand();
			cmd.CommandText = sql.ToString();
			try {
				using (var reader = cmd.ExecuteReader()) {
					return (reader.Read() ? reader.GetInt64(0) : 0L);
				}
			}
			catch (Exception e) {
				throw new Common.FailDBControleException("クエリエラー", e);
			}
		}

		/// <summary>
		/// ブロック時刻超過確認
		/// </summary>
		public bool existAttackDetectionExceedBlockDate(AttackDetectionBean source, DayOfWeek dow) {
			// Looks in the audit table for the current time's table number. It returns true when
			// the address has any access at or after the bean's block_date.
			var sql = new StringBuilder("select count(ip_address) from ");
			sql.Append(DBQueryUtil.getTableName(new ShareContentAccess() { table_number = QueryEventLogTable.createTableNumber(DateTime.Now, dow) }));
			sql.Append(" where ip_address    = @address");
			sql.Append(" and   time_created >= @block_date");
			var prms = new List<System.Data.Common.DbParameter>();
			prms.Add(createDbParameter(DbType.String, "address", source.address));
			prms.Add(createDbParameter(DbType.DateTime, "block_date", source.block_date));

			var cmd = getConnection().CreateCommand();
			cmd.CommandText = sql.ToString();
			cmd.Parameters.AddRange(prms.ToArray());
			try {
				using (var reader = cmd.ExecuteReader()) {
					return (reader.Read() ? reader.GetInt64(0) > 0L : false);
				}
			}
			catch (Exception e) {
				throw new Common.FailDBControleException("クエリエラー", e);
			}
		}

		/// <summary>
		/// 詳細一覧 ブロック状態の更新
		/// </summary>
		public int updateAttackDetectionDetailBlockState(string detect_id, DateTime detect_date, AttackDetectionBlockStatus block_status) {
			// Updates only the detail row with this detect_id and detect_date.
			var sql = new StringBuilder("update " + QueryAttackDetectionDetails.TableName);
			sql.Append(" set ");
			sql.Append(" block_status=@block_status");
			sql.Append(" where detect_id=@detect_id");
			sql.Append(" and   detect_date=@detect_date");
			var prms = new List<System.Data.Common.DbParameter>();
			prms.Add(createDbParameter(DbType.Int32, "block_status", (int)block_status));
			prms.Add(createDbParameter(DbType.String, "detect_id", detect_id));
			prms.Add(createDbParameter(DbType.DateTime, "detect_date", detect_date));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		#endregion

		#region 状態
		/// <summary>
		/// ログの現在値
		/// </summary>
		public long getSerialCurrentValue(string beanClsPass, object futter, string propName) {
			// Resolves the sequence name for the bean class, the suffix and the property, then
			// reads its last_value.
			var serialName = DBQueryUtil.getSerialName(beanClsPass, futter, propName);
			return (this.getSerialCurrentValue(serialName));
		}

		/// <summary>
		/// ログの現在値
		/// </summary>
		public long getSerialCurrentValue(string serialName) {
			// last_value is the sequence's most recent value. The name is inserted into the SQL
			// text without quoting.
			var cmd = getConnection().CreateCommand();
			cmd.CommandText = "select last_value from " + serialName;
			cmd.CommandType = System.Data.CommandType.Text;
			try {
				using (var reader = cmd.ExecuteReader()) {
					reader.Read();
					return reader.GetInt64(0);
				}
			}
			catch (System.Data.Common.DbException e) {
				throw new Common.FailDBControleException("クエリエラー", e);
			}
		}

		/// <summary>
		/// ログの現在件数
		/// </summary>
		public long getAuditRecordCount(string beanClsPass, object futter, bool isSuccess, long id_from, long id_to, DateTime date) {
			// Counts rows whose keywords bitmask shares a bit with AuditSuccess or AuditFailure,
			// within an inclusive id range and one calendar day. Example: a date of 14:30 gives
			// the range from midnight of that day up to, but excluding, the next midnight.
			var table_name = DBQueryUtil.getTableName(beanClsPass, futter.ToString());
			var key = isSuccess ? System.Diagnostics.Eventing.Reader.StandardEventKeywords.AuditSuccess : System.Diagnostics.Eventing.Reader.StandardEventKeywords.AuditFailure;

			var cmd = getConnection().CreateCommand();
			var sql = "select count(id) from " + table_name + " where (keywords & @keywords) != 0";
			cmd.Parameters.Add(createDbParameter(DbType.Int64, "keywords", (long)key));
			sql += " and id between @id_from and @id_to";
			cmd.Parameters.Add(createDbParameter(DbType.Int64, "id_from", id_from));
			cmd.Parameters.Add(createDbParameter(DbType.Int64, "id_to", id_to));
			DateTime start_time = date.Date;
			sql += " and time_created >= @date_from and time_created < @date_to";
			cmd.Parameters.Add(createDbParameter(DbType.DateTime, "date_from", start_time));
			cmd.Parameters.Add(createDbParameter(DbType.DateTime, "date_to", start_time.AddDays(1)));
			cmd.CommandText = sql;
			cmd.CommandType = System.Data.CommandType.Text;
			try {
				using (var reader = cmd.ExecuteReader()) {
					reader.Read();
					return reader.GetInt64(0);
				}
			}
			catch (System.Data.Common.DbException e) {
				throw new Common.FailDBControleException("クエリエラー", e);
			}
		}

		/// <summary>
		/// ログの現在件数(日付指定)
		/// </summary>
		public long getAuditRecordCount(string beanClsPass, object futter, bool isSuccess, System.DateTime date_from, System.DateTime date_to ) {
			// Same count over an explicit [date_from, date_to) range with no id filter. A missing
			// table returns 0 instead of an error.
			var table_name = DBQueryUtil.getTableName( beanClsPass , futter.ToString() );
			var key = isSuccess ? System.Diagnostics.Eventing.Reader.StandardEventKeywords.AuditSuccess : System.Diagnostics.Eventing.Reader.StandardEventKeywords.AuditFailure;

			var cmd = getConnection().CreateCommand();
			var sql = "select count(id) from " + table_name + " where (keywords & @keywords) != 0";
			cmd.Parameters.Add( createDbParameter( DbType.Int64 , "keywords" , ( long )key ) );
			sql += " and time_created >= @date_from and time_created < @date_to";
			cmd.Parameters.Add( createDbParameter( DbType.DateTime , "date_from" , date_from ) );
			cmd.Parameters.Add( createDbParameter( DbType.DateTime , "date_to" , date_to ) );
			cmd.CommandText = sql;
			cmd.CommandType = System.Data.CommandType.Text;
			try {
				using ( var reader = cmd.ExecuteReader() ) {
					reader.Read();
					return reader.GetInt64( 0 );
				}
			}
			catch ( System.Data.Common.DbException e ) {
				// The wrapper is built first so that its ErrorCode can be checked for
				// TABLE_NOT_FOUND before deciding whether to throw.
				Common.FailDBControleException fe = new Common.FailDBControleException( "クエリエラー" , e );
				if ( fe.ErrorCode.Equals( Common.FailDBControleException.TABLE_NOT_FOUND ) ) {
					return 0;
				}
				else {
					throw fe;
				}
			}
		}

		/// <summary>
		/// テーブルの大きさを取得する
		/// </summary>
		public AnalyzeTableSize getAnalyzeTableSize(string table_name, bool exec_analyze) {
			// ANALYZE refreshes reltuples before it is read. A failed ANALYZE is only logged, so
			// stale statistics can still be returned.
			if (exec_analyze) {
				try {
					this.execCommand("ANALYZE " + table_name);
				}
				catch (Exception e) {
					logger.Warn("統計情報の更新に失敗::" + table_name,e);
				}
			}
			// Reads the estimated row count and the heap and index sizes of a public-schema table
			// or toast table with exactly this name. First() throws when no such relation exists.
			var sql = "SELECT relname as table_name, reltuples as record_num, pg_table_size(oid) as table_size, pg_indexes_size(oid) as index_size FROM pg_class WHERE relnamespace = (SELECT oid FROM pg_namespace WHERE nspname='public') and relkind in ('r', 't') and relname=@table_name";
			var prm = new[]{
				createDbParameter(DbType.String, "table_name", table_name)
			};
			return (this.execQuery<AnalyzeTableSize>(sql, 0, 0, prm).First());
		}

		/// <summary>
		/// SQL文を実行する(List<string>で返す)
		/// </summary>
		private List<string> execSQL(string sql, System.Data.Common.DbParameter[] param) {
			// Returns column 0 of every row as a string. Callers use it for single-column results
			// and for statements whose output does not matter.
			var cmd = getConnection().CreateCommand();
			if (param != null) { cmd.Parameters.AddRange(param); }
			cmd.CommandText = sql;
			cmd.CommandType = System.Data.CommandType.Text;

			var lst = new List<string>();
			try {
				using (var reader = cmd.ExecuteReader()) {
					while (reader.Read()) {
						lst.Add(reader.GetString(0));
					}
				}
			}
			catch (System.Data.Common.DbException e) {
				throw new Common.FailDBControleException("クエリエラー", e);
			}
			return lst;
		}

		/// <summary>
		/// pgrnルール。pgrnは $datapath/{base}/{relfilenode}_pgroonga.*.pgrn に存在する。
		/// </summary>
		/// <param name="index_name">インデックス名</param>
		private List<string> getPGROONGAIndexFiles(string index_name) {
			// Collects the file paths of both tables and columns for one index. Every failure,
			// including a null or empty name, is logged and yields an empty list instead of an
			// exception.
			var lst = new List<string>();
			try {
				if (string.IsNullOrEmpty(index_name)) {
					throw new ArgumentNullException("index_name");
				}
				var allFiles = new List<string>();
				var table = this.getPGROONGAIdTableName(index_name);
				if (table != null) {
					var dic = this.getPGROONGAFileList(table);
					allFiles.AddRange(dic[0].Values);
					allFiles.AddRange(dic[1].Values);
				}
				return allFiles;
			}
			catch (Exception e) {
				logger.Warn("統計情報の更新に失敗", e);
			}
			return lst;
		}
		public long getPGROONGAIndexSize(string db_data_path, string table_name) {
			var size = 0L;
			foreach (var col_name in QueryAuditShare.FTSIndexName) {
				var index_name = string.Format(col_name, table_name);
				var list = this.getPGROONGAIndexFiles(index_name);
				var set_list = new List<string>();
				foreach (var file in list) {
					try {
						var fileinfo = new System.IO.FileInfo(System.IO.Path.Combine(db_data_path, file));
						var skey = fileinfo.Name.ToLower();
						if (set_list.Contains(skey)) {
							continue;
						}
						set_list.Add(skey);
						size += fileinfo.Length;

						// べつプロセスがHEAP,HEAP_TOASTのファイルを作るのに備えて、すでに存在しているファイルをサーチする
						var allFiles = fileinfo.Directory.GetFiles(fileinfo.Name + ".*");
						foreach (var file2 in allFiles) {
							var skey2 = file2.Name.ToLower();
							if (!set_list.Contains(skey2)) {
								set_list.Add(skey2);
								size += file2.Length;
							}
						}
					}
					catch (Exception e) {
						logger.Warn("PGRNファイルの取得に失敗 " + file, e);
					}
				}
			}
			return size;
		}

		/// <summary>
		/// 全文検索インデックスに紐づくIDテーブルの名前を取得する
		/// </summary>
		private string getPGROONGAIdTableName(string index_name) {
			// Asks PGroonga for the internal table behind an index. An index that does not exist
			// returns null, and a result with no rows throws ArgumentException, which propagates
			// to the caller.
			List<string> lst = null;
			try {
				lst = execSQL("SELECT pgroonga.table_name('" + index_name + "') :: varchar", null);
				if (lst.Count == 0) {
					throw new ArgumentException("PGROONGAのインデックスではない", "index_name");
				}
			}
			catch (Common.FailDBControleException e) {
				if (e.ErrorCode.Equals(Common.FailDBControleException.TABLE_NOT_FOUND)) {
					return null;
				}
				throw;
			}

			return lst[0];
		}

		/// <summary>
		/// PGROONGAが作成したファイルを取得する Table名（keyはpgroonga形式、Valueはファイル名のカンマ区切り） ：Column名
		/// </summary>
		private Dictionary<string, string>[] getPGROONGAFileList(string pgTableNameS) {
			// Returns two dictionaries. [0] maps each matching Groonga table to its path, and [1]
			// maps "table\ncolumn" to its column path. Paths are lower-cased and use the local
			// directory separator, so they can be combined with the data directory.
			var dic = new Dictionary<string, string>[2];
			var otherColumns = new List<string>();

			// table_list returns a JSON array whose element 1 holds the rows. Its first element is
			// the header row, which is removed. Each row is split on commas, which assumes that no
			// field contains one.
			var pgrntables = this.execSQL("select json_array_elements(pgroonga.command('table_list')::json->1)", null);
			pgrntables.RemoveAt(0); // headerの先頭を飛ばす
			dic[0] = new Dictionary<string, string>();
			foreach (var tab in pgrntables) {
				var td = tab.Split(new char[] { ',' });
				var tableName = td[1].Trim(new char[] { '"' });
				// Keeps tables named exactly like the ID table, tables whose name starts with that
				// name after "Sources" is replaced by "Lexicon", or every table when the name is
				// empty. otherColumns keeps the quoted name, which column_list then receives.
				if (string.IsNullOrEmpty(pgTableNameS) || tableName.Equals(pgTableNameS) || tableName.StartsWith(pgTableNameS.Replace("Sources", "Lexicon"))) {
					otherColumns.Add(td[1]);
					dic[0].Add(tableName, td[2].Trim(new char[] { '"' }).ToLower().Replace('/', System.IO.Path.DirectorySeparatorChar));
				}
			}

			dic[1] = new Dictionary<string, string>();
			foreach (var tab2 in otherColumns) {
				var pgrnVec = this.execSQL("select json_array_elements(pgroonga.command('column_list " + tab2 + "')::json->1);", null);
				foreach (var col in pgrnVec) {
					var td = col.Split(new char[] { ',' });
					var path = td[2].Trim(new char[] { '"' });
					// Keeps columns that belong to this table and have a path. Index columns also
					// get a "\nc" key whose path ends in ".c", so that file is included in size
					// and cleanup.
					if (td[5].Equals(tab2) && !string.IsNullOrEmpty(path)) {
						dic[1].Add(tab2 + "\n" + td[1], path.ToLower().Replace('/', System.IO.Path.DirectorySeparatorChar));
						if (td[4].ToUpper().Contains("COLUMN_INDEX")) {
							dic[1].Add(tab2 + "\n" + td[1] + "\nc", path.ToLower().Replace('/', System.IO.Path.DirectorySeparatorChar) + ".c");
						}
					}
				}
			}
			return (dic);
		}

		/// <summary>
		/// テーブル/全文検索情報の大きさを記録する
		/// </summary>
		public int updateEventLogTableAtDatComp(EventLogTableBean bean, AnalyzeTableSize size, long? data_count_id = null) {
			// Records completion of a table: status, date range and the sizes from
			// getAnalyzeTableSize. data_count_id is written only when given, so a null keeps the
			// stored value.
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("update ");
			sql.Append(QueryEventLogTable.TableName).Append(" set ");

			sql.Append("data_status = @data_status");
			prms.Add(createDbParameter(DbType.Int32, "data_status", bean.data_status));

			sql.Append(",start_date = @start_date");
			prms.Add(createDbParameter(DbType.DateTime, "start_date", bean.start_date));

			sql.Append(",end_date = @end_date");
			prms.Add(createDbParameter(DbType.DateTime, "end_date", bean.end_date));

			sql.Append(",table_size = @table_size");
			prms.Add(createDbParameter(DbType.Int64, "table_size", size.table_size));

			sql.Append(",index_size = @index_size");
			prms.Add(createDbParameter(DbType.Int64, "index_size", size.index_size));

			sql.Append(",record_num = @record_num");
			prms.Add(createDbParameter(DbType.Int32, "record_num", size.record_num));

			if (data_count_id.HasValue) {
				sql.Append(",data_count_id = @data_count_id");
				prms.Add(createDbParameter(DbType.Int64, "data_count_id", data_count_id.Value));
			}

			sql.Append(" where table_type=@table_type and table_number=@table_number");
			prms.Add(createDbParameter(DbType.String, "table_type", bean.table_type));
			prms.Add(createDbParameter(DbType.Int32, "table_number", bean.table_number));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		/// <summary>
		/// テーブル/全文検索情報の大きさを記録する
		/// </summary>
		public int updateEventLogTableAtMonitoringComp(EventLogTableBean bean, AnalyzeTableSize size) {
			// Monitoring counterpart: writes the status and the heap and index sizes of the
			// detection table.
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("update ");
			sql.Append(QueryEventLogTable.TableName).Append(" set ");

			sql.Append("monitoring_data_status = @monitoring_data_status");
			prms.Add(createDbParameter(DbType.Int32, "monitoring_data_status", bean.monitoring_data_status));

			sql.Append(",monitoring_table_size = @monitoring_table_size");
			prms.Add(createDbParameter(DbType.Int64, "monitoring_table_size", size.table_size));

			sql.Append(",monitoring_index_size = @monitoring_index_size");
			prms.Add(createDbParameter(DbType.Int64, "monitoring_index_size", size.index_size));

			sql.Append(" where table_type=@table_type and table_number=@table_number");
			prms.Add(createDbParameter(DbType.String, "table_type", bean.table_type));
			prms.Add(createDbParameter(DbType.Int32, "table_number", bean.table_number));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		/// <summary>
		/// 件数を増減する
		/// </summary>
		/// <param name="dclb"></param>
		/// <returns></returns>
		public int updateDataCountLogDiff(DataCountLogBean dclb) {
			// Adds the bean's counts to the stored totals instead of replacing them, so negative
			// values decrease them. Example: stored 10 success plus a bean with 3 gives 13. Only
			// the row for this type and ymd changes.
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("update ");
			sql.Append(QueryDataLogCount.TableName).Append(" set ");

			sql.Append("count_success = count_success + @count_success_dif");
			prms.Add(createDbParameter(DbType.Int64, "count_success_dif", dclb.count_success));

			sql.Append(",count_failure = count_failure + @count_failure_dif");
			prms.Add(createDbParameter(DbType.Int64, "count_failure_dif", dclb.count_failure));

			sql.Append(" where table_type=@table_type and ymd=@ymd");
			prms.Add(createDbParameter(DbType.String, "table_type", dclb.table_type));
			prms.Add(createDbParameter(DbType.Int32, "ymd", dclb.ymd));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		/// <summary>
		/// 監査データの件数一覧
		/// </summary>
		public DataCountLogBean getDataCountLog(string table_type, int ymd) {
			// First() throws InvalidOperationException when the row does not exist, and that case
			// is returned as null.
			var sql = QueryDataLogCount.SelectByPrimaryKey;
			var prms = new System.Data.Common.DbParameter[]{
				createDbParameter(DbType.String, "table_type", table_type),
				createDbParameter(DbType.Int32, "ymd", ymd)
			};
			try {
				return (this.execQuery<DataCountLogBean>(sql, 0, 0, prms).First());
			}
			catch (InvalidOperationException) {
				return (null);
			}
		}

		/// <summary>
		/// 監査データの件数一覧
		/// </summary>
		public List<DataCountLogBean> getDataCountLogList(int ymd) {
			// The list form returns an empty list when no rows match. The catch covers only
			// InvalidOperationException raised while running the query.
			var sql = QueryDataLogCount.SelectByDate;
			var prms = new System.Data.Common.DbParameter[]{
				createDbParameter(DbType.Int32, "ymd", ymd)
			};
			try {
				return (this.execQuery<DataCountLogBean>(sql, 0, 0, prms));
			}
			catch (InvalidOperationException) {
				return (null);
			}
		}
		#endregion

		#region アクセス監視
		/// <summary>
		/// レコードを更新
		/// </summary>
		/// <returns></returns>
		public int updateAccessMonitoringRule(AccessMonitoringRuleEditOnly monitoringRule) {
			// Every edit draws a new history_id from the "<table>_history_id_seq" sequence, so
			// each saved rule version has its own history number. condition is passed as
			// DbType.Object so that the provider infers its type.
			var table = DBQueryUtil.getTableName(typeof(AccessMonitoringRuleEditOnly));
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("update ");
			sql.Append(table).Append(" set ");

			sql.AppendFormat("history_id=nextval('{0}_history_id_seq'),", table);
			sql.Append("rule_name = @rule_name,");
			prms.Add(createDbParameter(DbType.String, "rule_name", monitoringRule.rule_name));

			sql.Append("operation_status = @operation_status,");
			prms.Add(createDbParameter(DbType.Int32, "operation_status", monitoringRule.operation_status_int));

			sql.Append("condition = @condition,");
			prms.Add(createDbParameter(DbType.Object, "condition", monitoringRule.condition_str));

			sql.Append("trans_kind = @trans_kind,");
			prms.Add(createDbParameter(DbType.Int32, "trans_kind", monitoringRule.trans_kind));

			sql.Append("mail_addrs = @mail_addrs");
			prms.Add(createDbParameter(DbType.String, "mail_addrs", monitoringRule.mail_addrs));

			sql.Append(" where rule_id = @rule_id");
			prms.Add(createDbParameter(DbType.String, "rule_id", monitoringRule.rule_id));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		/// <summary>
		/// 検知イベント情報のみ更新する
		/// </summary>
		/// <param name="rule_id"></param>
		/// <param name="detect_event_table_num"></param>
		/// <param name="detect_event_id"></param>
		/// <returns></returns>
		public int updateAccessMonitoringRule(string rule_id, int detect_event_table_num, long detect_event_id) {
			// Changes only the position of the last checked event for a rule, leaving the rule
			// settings unchanged.
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("update ");
			sql.Append(DBQueryUtil.getTableName(typeof(AccessMonitoringRuleEditOnly))).Append(" set ");
			sql.Append("detect_event_table_num = @detect_event_table_num,");
			prms.Add(createDbParameter(DbType.Int32, "detect_event_table_num", detect_event_table_num));
			sql.Append("detect_event_id = @detect_event_id");
			prms.Add(createDbParameter(DbType.Int64, "detect_event_id", detect_event_id));
			sql.Append(" where rule_id = @rule_id");
			prms.Add(createDbParameter(DbType.String, "rule_id", rule_id));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		/// <summary>
		/// アクセス監視ルールビ－ンを削除する
		/// </summary>
		/// <returns></returns>
		public int deleteMonitoringRule(string ruleID) {
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("delete from ");
			sql.Append(DBQueryUtil.getTableName(typeof(AccessMonitoringRuleEditOnly))).Append(" where ");
			sql.Append("rule_id = @rule_id");
			prms.Add(createDbParameter(DbType.String, "rule_id", ruleID));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		/// <summary>
		/// アクセス監視ルールビ－ンを取得する
		/// </summary>
		/// <param name="rule_id">アクセス監視ルール識別番号</param>
		/// <returns></returns>
		public AccessMonitoringRuleEditOnly getAccessMonitoringRule(string rule_id) {
			var sql = new StringBuilder(QueryAccessMonitoringRule.select);
			sql.Append(" where rule_id = @rule_id");
			var prm = createDbParameter(DbType.String, "rule_id", rule_id);
			return (this.execQuery<AccessMonitoringRuleEditOnly>(sql.ToString(), 0, 0, new[] { prm }).First());
		}

		/// <summary>
		/// 警告を削除する
		/// </summary>
		/// <param name="ret_code"></param>
		/// <returns></returns>
		public int deleteWarnObstacle(WarnObstacleJobType job_type, int? ret_code, string code_ext) {
			// Always filters on job_type. ret_code and code_ext narrow the match only when given,
			// and an empty code_ext counts as absent.
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("delete from ");
			sql.Append(DBQueryUtil.getTableName(typeof(WarnObstacleBean))).Append(" where ");
			sql.Append("job_type = @job_type");
			prms.Add(createDbParameter(DbType.Int32, "job_type", (int)job_type));
			if (ret_code != null) {
				sql.Append(" and ret_code = @ret_code");
				prms.Add(createDbParameter(DbType.Int32, "ret_code", ret_code.Value));
			}
			if (!string.IsNullOrEmpty(code_ext)) {
				sql.Append(" and code_ext=@code_ext");
				prms.Add(createDbParameter(DbType.String, "code_ext", code_ext));
			}

			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		/// <summary>
		/// 警告のログを削除する
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public int deleteWarnObstacleLog(long id) {
			// Deletes a single warning log by id.
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("delete from ");
			sql.Append(DBQueryUtil.getTableName(typeof(WarnObstacleLogBean))).Append(" where ");
			sql.Append("id = @id");
			prms.Add(createDbParameter(DbType.Int32, "id", id));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		/// <summary>
		/// 警告のログを全削除する
		/// </summary>
		/// <returns></returns>
		public int deleteAllWarnObstacleLog() {
			// TRUNCATE empties the whole log table in one statement.
			var sql = new StringBuilder("truncate table ");
			sql.Append(DBQueryUtil.getTableName(typeof(WarnObstacleLogBean)));
			return (execCommand(sql.ToString()));
		}

		/// <summary>
		/// 警告の一覧を取得する。
		/// </summary>
		/// <param name="desc_occurr_date"></param>
		/// <returns></returns>
		public List<WarnObstacleBean> getWarnObstacleList(bool desc_occurr_date) {
			return (getWarnObstacleList(desc_occurr_date, null));
		}

		/// <summary>
		/// Orders by level first when desc_level is given (descending when true), then by
		/// occurrence date. A null desc_level sorts by date only.
		/// </summary>
		public List<WarnObstacleBean> getWarnObstacleList(bool desc_occurr_date, bool? desc_level) {
			var sql = new StringBuilder(QueryWarnObstacle.SelectAll);
			var prms = new List<System.Data.Common.DbParameter>();
			sql.Append(" order by ");
			if (desc_level != null) {
				sql.Append("level");
				if (desc_level.Value) {
					sql.Append(" desc");
				}
				sql.Append(",");
			}
			sql.Append("occurr_date");
			if (desc_occurr_date) {
				sql.Append(" desc");
			}
			return (execQuery<WarnObstacleBean>(sql.ToString(), 0, 0, prms.ToArray()));
		}

		/// <summary>
		/// 警告の一覧を取得する。
		/// </summary>
		/// <returns></returns>
		public List<WarnObstacleLogBean> getWarnObstacleLogList(bool desc_solved_date) {
			// Sorts on solved_date, with no filter.
			var sql = new StringBuilder(QueryWarnObstacleLog.SelectAll);
			var prms = new List<System.Data.Common.DbParameter>();
			// ソートはここでやっておく
			sql.Append(" order by solved_date");
			if (desc_solved_date) {
				sql.Append(" desc");
			}
			return (execQuery<WarnObstacleLogBean>(sql.ToString(), 0, 0, prms.ToArray()));
		}

		/// <summary>
		/// 警告のレベルごとの件数を取得する。
		/// </summary>
		/// <returns></returns>
		public int[][] getWarnObstacleCount() {
			// Each result row becomes a pair: column 0 read as int, and column 1 read as bigint
			// and narrowed to int.
			var cmd = getConnection().CreateCommand();
			cmd.CommandText = QueryWarnObstacleLog.Count;
			cmd.CommandType = System.Data.CommandType.Text;
			var lst = new List<int[]>();
			try {
				using (var reader = cmd.ExecuteReader()) {
					while (reader.Read()) {
						var ret = new int[2];
						ret[0] = reader.GetInt32(0);
						ret[1] = (int)reader.GetInt64(1);
						lst.Add(ret);
					}
				}
			}
			catch (System.Data.Common.DbException e) {
				throw new Common.FailDBControleException("クエリエラー", e);
			}
			return (lst.ToArray());
		}

		/// <summary>
		/// 再利用できなくなった領域の解放を行う。
		/// </summary>
		public void execVacuum() {
			// Runs VACUUM on the whole connected database.
			execCommand("vacuum");
		}

		/// <summary>
		/// 管理DBに最終ログ処理日時を書き込む
		/// </summary>
		/// <param name="table_type"></param>
		/// <param name="table_number"></param>
		/// <param name="last_access_date"></param>
		/// <returns></returns>
		public int setEventLogTableLastAccess(string table_type, int table_number, DateTime last_access_date) {
			// Updates last_access_date for one registry row and returns the number of rows
			// changed.
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("update ");
			sql.Append(QueryEventLogTable.TableName).Append(" set ");
			sql.Append("last_access_date = @last_access_date");
			prms.Add(createDbParameter(DbType.DateTime, "last_access_date", last_access_date));
			sql.Append(" where table_type=@table_type and table_number=@table_number");
			prms.Add(createDbParameter(DbType.String, "table_type", table_type));
			prms.Add(createDbParameter(DbType.Int32, "table_number", table_number));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		#endregion

		#region ログオン時間
		/// <summary>
		/// ログオン時間を取得する
		/// </summary>
		/// <param name="ip_address">IPアドレス</param>
		/// <param name="time_created">イベントログ作成日時</param>
		/// <param name="limit">取得件数</param>
		/// <param name="flag">逆引き,正引きを行うか指定するフラグ(0:正引きしない,1:逆引きする,2:正引きする 4:eventdataもテーブルデータに存在していない事を確認しない 8:テーブルを検索順序をランダムにする)</param>
		/// <returns>ログオン時間</returns>
		public WinLogon[][] getLogonlog(string ip_address, DateTime time_created, int limit, int flag) {
			// Bit 2 of flag fills ret[1] from SelectAtGetHost, and bit 1 fills ret[0] from
			// SelectAtGetHost2; other bits are not read here. Each array has length limit, and
			// slots past the returned rows stay null. Example: flag 3, limit 5 and two rows give
			// two entries and three nulls in each filled slot.
			WinLogon[][] ret = new WinLogon[2][];
			if ((flag & 2) == 2) {
				System.Data.Common.DbParameter[] param = new System.Data.Common.DbParameter[2];
				param[0] = createDbParameter(DbType.String, "ip_address", ip_address);
				param[1] = createDbParameter(DbType.DateTime, "time_created", time_created);
				List<WinLogon> li = execQuery<WinLogon>(QueryWinLogon.SelectAtGetHost, limit, 0, param);
				ret[1] = new WinLogon[limit];
				li.CopyTo(ret[1]);
			}
			if ((flag & 1) == 1) {
				System.Data.Common.DbParameter[] param = new System.Data.Common.DbParameter[2];
				param[0] = createDbParameter(DbType.String, "ip_address", ip_address);
				param[1] = createDbParameter(DbType.DateTime, "time_created", time_created);
				List<WinLogon> li = execQuery<WinLogon>(QueryWinLogon.SelectAtGetHost2, limit, 0, param);
				ret[0] = new WinLogon[limit];
				li.CopyTo(ret[0]);
			}
			return ret;
		}

		/// <summary>
		/// ログオンログを削除する
		/// </summary>
		/// <param name="del_start_time">削除範囲開始時刻</param>
		/// <param name="del_end_time">削除範囲終了時刻</param>
		/// <returns>削除件数</returns>
		public int deleteLogonlog(DateTime del_start_time, DateTime del_end_time) {

			// コマンド作成
			var cmd = this.getConnection().CreateCommand();
			// Deletes logon rows between the two times that DeleteOldData binds, in a single
			// statement.
			cmd.CommandText = QueryWinLogon.DeleteOldData;
			cmd.CommandType = System.Data.CommandType.Text;
			cmd.Parameters.Add(createDbParameter(DbType.DateTime, "del_start_time", del_start_time));
			cmd.Parameters.Add(createDbParameter(DbType.DateTime, "del_end_time", del_end_time));
			return (execCommand(cmd));
		}

		/// <summary>
		/// ログオンログを指定日時より前を削除する(指定件数ずつ)
		/// </summary>
		/// <param name="d">削除終了時刻</param>
		/// <returns>削除件数</returns>
		public int deleteLogonlog(DateTime d, int limit = 10000) {
			// Repeats the same limited delete until one deletes nothing, keeping each statement
			// small. Example: 25000 old rows with limit 10000 delete 10000, 10000, 5000 and then
			// 0, returning 25000.
			var cmd = this.getConnection().CreateCommand();
			cmd.CommandText = QueryWinLogon.DeleteByDateLimit;
			cmd.CommandType = System.Data.CommandType.Text;
			cmd.Parameters.Add(createDbParameter(DbType.DateTime, "border", d));
			cmd.Parameters.Add(createDbParameter(DbType.Int32, "limit", limit));
			int delcount = 0;
			while (true) {
				var count = this.execCommand(cmd);
				if (count == 0) {
					break;
				}
				delcount += count;
			}
			return delcount;
		}
		#endregion

		#region 検知
		/// <summary>
		/// Updates the last-checked event position of a rule, like the second
		/// updateAccessMonitoringRule.
		/// </summary>
		public int updateMonitoringRule(string rule_id, int detect_event_table_num, long detect_event_id) {
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("update ");
			sql.Append(QueryAccessMonitoringRule.TableName).Append(" set ");
			sql.Append(" detect_event_table_num=@detect_event_table_num,");
			prms.Add(createDbParameter(DbType.Int32, "detect_event_table_num", detect_event_table_num));
			sql.Append(" detect_event_id=@detect_event_id");
			prms.Add(createDbParameter(DbType.Int64, "detect_event_id", detect_event_id));
			sql.Append(" where rule_id=@rule_id");
			prms.Add(createDbParameter(DbType.String, "rule_id", rule_id));
			return (execCommand(sql.ToString(), prms.ToArray()));
		}

		/// <summary>
		/// ルールIDごとの検知件数を取得する
		/// </summary>
		/// <param name="span">過去どれだけの期間を見るか</param>
		/// <returns>Dictionary<ルールID,件数></returns>
		public Dictionary<string, int> getMonitoringDetectCount( TimeSpan span , DayOfWeek dow ) {
			// The span must be between zero and seven days. The window ends now, and its two ends
			// may fall in different detection tables.
			if ( span > new System.TimeSpan( 7 , 0 , 0 , 0 ) || span.TotalMilliseconds < 0 ) {
				throw new ArgumentOutOfRangeException( "1週間を超える範囲は指定できません" );
			}
			var to = DateTime.Now;
			var from = to.Add(-span);

			var table_from = QueryEventLogTable.createTableNumber( to , dow );
			var table_to = QueryEventLogTable.createTableNumber( from , dow );
			var ret = new Dictionary<string, int>();

			// The detection table name is formed here as "monitoring_detection_" followed by the
			// number.
			var sql = "select rule_id, count(time_created) from monitoring_detection_{0} where time_created between @time_created_from and @time_created_to group by rule_id";
			var prms = new List<System.Data.Common.DbParameter>();
			prms.Add( createDbParameter( DbType.DateTime , "time_created_from" , from ) );
			prms.Add( createDbParameter( DbType.DateTime , "time_created_to" , to ) );

			var prms2 = new List<System.Data.Common.DbParameter>();
			prms2.Add( createDbParameter( DbType.DateTime , "time_created_from" , from ) );
			prms2.Add( createDbParameter( DbType.DateTime , "time_created_to" , to ) );

			try {
				// The table for the current time is read first. A missing table is skipped, so an
				// empty or partial dictionary can be returned.
				using ( var reader = this.execQueryST( string.Format( sql , table_from ) , prms.ToArray() ) ) {
					while ( reader.Read() ) {
						ret.Add( reader.GetString( 0 ) , ( int )reader.GetInt64( 1 ) );
					}
				}
			}
			catch ( Common.FailDBControleException e ) {
				// テーブルが存在しない場合がありえるため、その場合は無視する
				if ( !e.ErrorCode.Equals( Common.FailDBControleException.TABLE_NOT_FOUND ) ) {
					throw;
				}
			}

			// When the window crosses into an earlier table, its counts are added per rule_id to
			// those already read. Example: 3 in the current table plus 2 in the earlier one gives
			// 5.
			if ( table_from != table_to ) {
				try {
					using ( var reader = this.execQueryST( string.Format( sql , table_to ) , prms2.ToArray() ) ) {
						while ( reader.Read() ) {
							var key = reader.GetString( 0 );
							if ( ret.ContainsKey( key ) ) {
								ret[key] += ( int )reader.GetInt64( 1 );
							}
							else {
								ret.Add( key , ( int )reader.GetInt64( 1 ) );
							}
						}
					}
				}
				catch ( Common.FailDBControleException e ) {
					// テーブルが存在しない場合がありえるため、その場合は無視する
					if ( !e.ErrorCode.Equals( Common.FailDBControleException.TABLE_NOT_FOUND ) ) {
						throw;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// 共有ログクエリ #検知用
		/// </summary>
		public List<ShareContentAccess> serchDetectShareContentAccess(DateTime start, DateTime end, string rule_id, long id, bool id_after, int table_number, bool sortDesc, int limit) {
			var prms = new List<System.Data.Common.DbParameter>();

			// An inner query selects this rule's detection rows for the given type, time range and
			// id page, sorted and limited, and then left joins them to the audit rows with the
			// same id. The limit is written into the inner query for every value, so 0 gives
			// "limit 0" and returns no rows there.
			var sql = new StringBuilder("SELECT ");
			sql.Append(_serchDetectShareContentAccessCols);
			sql.Append(" FROM (SELECT * FROM ").Append(DBQueryUtil.getTableName(new MonitoringDetection() { table_number = table_number }));
			sql.Append(" WHERE table_type='Bravolia.Audit.ShareContentAccess' and time_created>=@start and time_created<=@end");
			prms.Add(createDbParameter(DbType.DateTime, "start", start));
			prms.Add(createDbParameter(DbType.DateTime, "end", end));

			if(!string.IsNullOrEmpty(rule_id)) {
				sql.Append(" and rule_id=@rule_id");
				prms.Add(createDbParameter(DbType.String, "rule_id", rule_id));
			}
			if (id >= 0) {
				if (id_after) {
					sql.Append(" and id>");
				}
				else {
					sql.Append(" and id<");
				}
				sql.Append("@id");
				prms.Add(createDbParameter(DbType.Int64, "id", id));
			}
			sql.Append(" order by time_created");
			if (sortDesc) {
				sql.Append(" desc");
			}
			sql.Append(", id");
			if (sortDesc) {
				sql.Append(" desc");
			}
			sql.Append(" limit ").Append(limit);

			// The outer query sorts again by the detection time and id, because the join does not
			// keep the order of the subquery.
			sql.Append(") monitor left outer join ").Append(DBQueryUtil.getTableName(new ShareContentAccess() { table_number = table_number })).Append(" audit on (audit.id=monitor.id)");
			sql.Append("order by monitor.time_created");
			if (sortDesc) {
				sql.Append(" desc");
			}
			sql.Append(", monitor.id");
			if (sortDesc) {
				sql.Append(" desc");
			}
			// execQuery adds the same limit again to the outer query when it is positive.
			return this.execQuery<ShareContentAccess>(sql.ToString(), limit, 0, prms.ToArray());
		}

		/// <summary>
		///検知ルールリストを取得する。
		/// </summary>
		public List<AccessMonitoringRuleEditOnly> getMonitoringRuleList() {
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder(QueryAccessMonitoringRule.select);
			sql.Append(" order by rule_name");
			return this.execQuery<AccessMonitoringRuleEditOnly>(sql.ToString(), 0, 0, prms.ToArray());
		}

		/// <summary>
		///有効な検知ルールリストを取得する。
		/// </summary>
		public List<AccessMonitoringRuleEditOnly> getEffectiveMonitoringRuleList() {
			// Only rules with operation_status 1, ordered by their last checked table and event.
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder(QueryAccessMonitoringRule.select);
			sql.Append(" where operation_status=@operation_status order by detect_event_table_num, detect_event_id");
			prms.Add(createDbParameter(DbType.Int32, "operation_status", 1));
			return this.execQuery<AccessMonitoringRuleEditOnly>(sql.ToString(), 0, 0, prms.ToArray());
		}

		/// <summary>
		///全ての検知ルールリストを取得する。
		/// </summary>
		public List<AccessMonitoringRuleEditOnly> getAllMonitoringRuleList() {
			// Same ordering as the effective list but with no status filter.
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder(QueryAccessMonitoringRule.select);
			sql.Append(" order by detect_event_table_num, detect_event_id");
			return this.execQuery<AccessMonitoringRuleEditOnly>(sql.ToString(), 0, 0, prms.ToArray());
		}

		/// <summary>
		///検知ルールリストを取得する。
		/// </summary>
		public List<AccessMonitoringRuleLog> getMonitoringRuleLogList(string table_type, int table_number, long evlog_id) {
			// Joins the rule history log to the detection table on history_id, so the rule
			// versions that produced this detection event are returned.
			var prms = new List<System.Data.Common.DbParameter>();
			var sql = new StringBuilder("SELECT mrl.* from ").Append(QueryAccessMonitoringRuleLog.TableName);
			sql.Append(" mrl join ").Append(DBQueryUtil.getTableName(new MonitoringDetection() { table_number = table_number })).Append(" md on (mrl.history_id = md.history_id) ");
			sql.Append(" WHERE md.table_type=@table_type and md.id=@evlog_id");
			prms.Add(createDbParameter(DbType.String, "table_type", table_type));
			prms.Add(createDbParameter(DbType.Int64, "evlog_id", evlog_id));
			sql.Append(" order by mrl.history_id");
			beginTransaction();
			return this.execQuery<AccessMonitoringRuleLog>(sql.ToString(), 0, 0, prms.ToArray());
		}
		#endregion

		#region リストア
		/// <summary>
		/// データベース外の設定ファイル情報を全て取得する
		/// </summary>
		/// <returns></returns>
		public List<SettingFiles> getAllSettingFiles() {
			// Reads every row from QuerySettingFile.SelectAll.
			return this.execQuery<SettingFiles>(QuerySettingFile.SelectAll, 0, 0, null);
		}

		/// <summary>
		/// Creates an empty marker table named after the current version parts. Example: parts 3, 1
		/// and 0 give "version_3_1_0". A table that already exists is accepted, and the name is
		/// returned in both cases.
		/// </summary>
		public string createVersionTable() {
			string tableName = null;
			var version = Common.Utility.getCurrentVersion();
			try {
				tableName = string.Format("version_{0}_{1}_{2}", version[0], version[1], version[2]);
				var sql = string.Format("create table {0}()", tableName);
				this.execSQL(sql, null);
			}
			catch (Common.FailDBControleException e) {
				if (!e.ErrorCode.Equals(Common.FailDBControleException.TABLE_ALREADY_EXISTS)) {
					throw;
				}
			}
			return tableName;
		}

		/// <summary>
		/// Drops the marker table for the current version. A missing table is accepted.
		/// </summary>
		public void dropVersionTable() {
			var version = Common.Utility.getCurrentVersion();
			try {
				var sql = string.Format("drop table version_{0}_{1}_{2}", version[0], version[1], version[2]);
				this.execSQL(sql, null);
			}
			catch (Common.FailDBControleException e) {
				if (!e.ErrorCode.Equals(Common.FailDBControleException.TABLE_NOT_FOUND)) {
					throw;
				}
			}
		}

		#endregion

		/// <summary>
		/// 監査ログテーブルをCSVへアーカイブします
		/// </summary>
		/// <param name="table"></param>
		/// <param name="date"></param>
		/// <param name="outPath"></param>
		/// <param name="writeHeader"></param>
		/// <param name="isConvert">文字列の変換を行うか</param>
		/// <param name="timeout"></param>
		/// <returns></returns>
		public int copyAuditLogTable(EventLogTableBean table, DateTime date, string outPath, bool writeHeader, bool isConvert, int timeout) {
			// Exports one calendar day, [date, date+1), from an audit table as CSV, newest first.
			// COPY ... TO with a file path is written by the database server, so outPath is a path
			// on the server's file system. FORCE QUOTE * quotes every column. The return value is
			// the row count from execCommand.
			date = date.Date;
			var sql = new StringBuilder();
			if (isConvert) {
				sql.AppendFormat(QueryAuditShare.Copy, table.getTableName());
			}
			else {
				sql.AppendFormat(QueryAuditShare.CopyNoConv, table.getTableName());
			}
			var cmd = this.getConnection().CreateCommand();
			cmd.CommandType = System.Data.CommandType.Text;
			if (timeout > 0) {
				cmd.CommandTimeout = timeout;
			}
			// Both bounds are written as date-only literals formatted yyyy-MM-dd. Because date was
			// truncated above, the range covers that whole day.
			sql.AppendFormat(" WHERE time_created<'{0:yyyy-MM-dd}' and time_created>='{1:yyyy-MM-dd}' ORDER BY time_created DESC, id DESC", date.AddDays(1), date);
			var hd = writeHeader ? "HEADER" : "";
			cmd.CommandText = string.Format("COPY({0}) TO '{1}' CSV {2} FORCE QUOTE *", sql.ToString(), outPath, hd);
			return (this.execCommand(cmd));
		}

		/// <summary>
		/// テーブル削除前に、AutoVacuumを止める。
		/// </summary>
		/// <param name="table_name"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public static async Task AsyncStopAutoVacuum(string table_name, CancellationToken ct) {
			// Finds server processes whose current query text matches "autovacuum%<table>%" and
			// asks each to cancel through pg_cancel_backend. A false result throws and fails the
			// task. It runs on its own connection so it can overlap with a drop or truncate.
			await Task.Run(() => {
				using (var db = new AuditDBManager()) {
					var id_lst = new List<string>();
					using (var reader = db.execQueryST("select pid from pg_stat_activity where query like @pattern", new[] { db.createDbParameter(DbType.String, "pattern", "autovacuum%" + table_name + "%") })) {
						while (reader.Read()) {
							// Process ids are collected before the reader closes, because the same
							// connection then issues the cancel calls.
							id_lst.Add(reader.GetInt32(0).ToString().Trim());
						}
					}
					foreach (var id in id_lst) {
						using (var reader = db.execQueryST(string.Format("SELECT pg_cancel_backend({0});", id))) {
							while (reader.Read()) {
								if (reader.GetBoolean(0)) {
									logger.Info("AUTOVACUUMのプロセスを終了しました：" + id);
								}
								else {
									throw new InvalidOperationException(table_name + " に対するAutoVacuumプロセスの終了に失敗しました：" + id);
								}
							}
						}
					}
				}
			}, ct);
		}

		/// <summary>
		/// Autovacuumを変更する
		/// </summary>
		/// <param name="table_name"></param>
		/// <param name="execute"></param>
		/// <returns></returns>
		public static async Task AsyncSetAutoVacuum(string table_name, bool execute, CancellationToken ct) {
			// Sets autovacuum_enabled on the table and on its toast table together, to the same
			// value.
			await Task.Run(() => {
				var switchStr = (execute) ? "true" : "false";
				using (var db = new AuditDBManager()) {
					db.execCommand(string.Format("alter table {0} set (autovacuum_enabled = {1},toast.autovacuum_enabled = {1});", table_name, switchStr));
				}
			}, ct);
		}

		/// <summary>
		/// reloptionsが未設定のテーブルを確認し、対応するイベントログテーブルの一覧を取得する
		/// </summary>
		/// <param name="tableType"></param>
		/// <returns></returns>
		public List<EventLogTableBean> getOptionNullTables(Type tableType) {
			// Finds plain tables (relkind 'r') whose name starts with this type's prefix and has
			// no reloptions, then parses the number that follows the prefix. Example: prefix P and
			// relation "P12" give 12. Each number is looked up as a ShareContentAccess registry
			// row.
			var table_name = DBQueryUtil.getTableName(tableType.FullName, "");
			var lst = new List<int>();
			var sql = "select relname from pg_class where relkind = 'r' and relname like @pattern and reloptions is null";
			using (var re = this.execQueryST(sql, new[] { createDbParameter(DbType.String, "pattern", table_name + "%") })) {
				while (re.Read()) {
					lst.Add(int.Parse(re.GetString(0).Trim().TrimStart(table_name.ToCharArray())));
				}
			}
			var autovacuumTable = new List<EventLogTableBean>();
			// A second manager performs the registry lookups; the reader on this manager is
			// already closed at this point. getEventTable throws when a number has no registry
			// row.
			using (var db = new AuditDBManager()) {
				foreach (var num in lst) {
					var table = db.getEventTable(typeof(ShareContentAccess).FullName, num);
					autovacuumTable.Add(table);
				}
			}
			return autovacuumTable;
		}
	}
}
