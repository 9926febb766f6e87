/*
 * Maps row classes to SQL text through reflection. load reads a class's DBTable and DBColumn
 * attributes once and caches the result per Type in a static dictionary shared by all callers.
 * Every other method starts from that cache to produce table names, optionally with a suffix read
 * from a property, comma-joined column lists, quoted value lists and insert statements.
 * DBEnumrator works the other way: it turns each row of a DbDataReader into a new instance of the
 * row class by matching result column names to the cached columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Bravolia.Audit.DB
{
    public static class DBQueryUtil
    {
        /// <summary>
        /// Cached mapping for one row class. cols is keyed by property name, not column name. The
        /// column list, the value list and the insert statement all follow the order of its Values.
        /// </summary>
        public class Table
        {
            internal class Column
            {
                public PropertyInfo pinf;
                public DBColumnAttribute cattr;
            }

            public Type cls { get; internal set; }
            public DBTableAttribute tattr { get; internal set; }
            public PropertyInfo tableNameProp { get; internal set; }

            internal Dictionary<String, Column> cols = new Dictionary<string, Column>();
        }

        /// <summary>
        /// Filled lazily by load and never emptied.
        /// </summary>
        private static readonly Dictionary<Type, Table> cache = new Dictionary<Type, Table>();

        private static Table load(Type type)
        {
            if (type == null) throw new ArgumentNullException("type");
            Table tbl = null;
            // A miss is detected through KeyNotFoundException. Only then is the type inspected and
            // added, so the reflection work happens once per type.
            try
            {
                tbl = cache[type];
            }
            catch (KeyNotFoundException)
            {
                Table t = new Table();
                t.cls = type;
                t.tattr = (DBTableAttribute)Attribute.GetCustomAttribute(type, typeof(DBTableAttribute));
                if (t.tattr == null) throw new ArgumentException("クラスにDBTable属性がセットされていない：" + type.FullName);
                if (!string.IsNullOrEmpty(t.tattr.NameFutterProperty))
                {
                    // Stays null if the class has no public property with that name.
                    t.tableNameProp = type.GetProperty(t.tattr.NameFutterProperty);
                }
                // GetProperties includes inherited public properties, and DBColumn is inheritable,
                // so columns declared on a base class are mapped as well.
                var pis = type.GetProperties();
                var pat = typeof(DBColumnAttribute);
                foreach (var p in pis)
                {
                    if (Attribute.IsDefined(p, pat))
                    {
                        var dbAtr = (DBColumnAttribute)Attribute.GetCustomAttribute(p, typeof(DBColumnAttribute));
                        // An empty column name is filled in on the attribute instance itself, so
                        // every later reader of this cached column sees the property name as the
                        // column name.
                        if (string.IsNullOrEmpty(dbAtr.Name)) dbAtr.Name = p.Name;
                        t.cols.Add(p.Name, new Table.Column() { pinf = p, cattr = dbAtr });
                    }
                }
                cache.Add(type, t);
                tbl = t;
            }
            return tbl;
        }

        /// <summary>
        /// Joins every mapped column name, each prefixed with headder, using ", " as the separator.
        /// For example, headder t. with columns id and name gives t.id, t.name. The last two
        /// characters are always cut, so the type needs at least one mapped column.
        /// </summary>
        public static string getPropertyStr(Type type, String headder)
        {
            StringBuilder sb = new StringBuilder();
            Table tbl = load(type);
            if (headder == null) headder = "";
            foreach (var x in tbl.cols.Values)
            {
                sb.Append(headder).Append(x.cattr.Name).Append(", ");
            }
            return sb.Remove(sb.Length - 2, 2).ToString();
        }

        /// <summary>
        /// Renders the bean's values as one CSV-style line, in the same column order as
        /// getPropertyStr. Each value is wrapped in double quotes, null becomes an empty quoted
        /// value and inner quotes are doubled, so a"b and 3 give "a""b","3".
        /// </summary>
        public static string getValueStr(Object bean)
        {
            StringBuilder sb = new StringBuilder();
            var tbl = load(bean.GetType());
            foreach (var x in tbl.cols.Values)
            {
                object val = x.pinf.GetValue(bean);
                String sval = val == null ? "" : val.ToString();
                // " → ""
                sval = sval.Replace("\"", "\"\"");
                sb.Append("\"").Append(sval).Append("\",");
            }
            return sb.Remove(sb.Length - 1, 1).ToString();
        }

        /// <summary>
        /// 必要があれば、サフィックスが付加されたテーブル名を返す。
        /// </summary>
        /// <param name="bean">バインド文字を付加したい行データ型のインスタンス。</param>
        /// <returns>バインド文字を付加したテーブル名。</returns>
        public static string getTableName(Object bean)
        {
            // Resolves the cached Table from the instance's runtime type and defers to the
            // internal overload.
            var tbl = load(bean.GetType());
            return getTableName(bean, tbl);
        }

        /// <summary>
        /// 必要があれば、サフィックスが付加されたテーブル名を返す。
        /// </summary>
        /// <param name="bean">バインド文字を付加したい行データ型のインスタンス。</param>
        /// <param name="t">型キャッシュ。</param>
        /// <returns>バインド文字を付加したテーブル名。</returns>
        internal static string getTableName(Object bean, Table t)
        {
            // The suffix is whatever getTableFutterProp returns, rendered with ToString. When the
            // class declares no suffix property, the plain name is returned.
            StringBuilder sb = new StringBuilder();
            sb.Append(t.tattr.Name);
            var fv = getTableFutterProp(bean, t);
            if(fv != null) sb.Append(fv.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Takes the suffix explicitly instead of reading it from an instance. Type.GetType must
        /// resolve the string; if it does not, load receives null and throws ArgumentNullException.
        /// An empty futter is allowed and yields the bare name.
        /// </summary>
        public static String getTableName(string beanClsPass, string futter)
        {
            if (string.IsNullOrEmpty(beanClsPass)) throw new ArgumentNullException("beanClsPass");
            if (futter == null) throw new ArgumentNullException("futter");
            return load(Type.GetType(beanClsPass)).tattr.Name + futter;
        }

        /// <summary>
        /// テーブル名後付文字列パラメータ。
        /// </summary>
        /// <param name="bean">行データ型のインスタンス。</param>
        /// <param name="t">型キャッシュ。</param>
        /// <returns>bindがnullでなく、[binded]アノテーションに属性値の場合、バインド値を返す。その他には、null。</returns>
        internal static Object getTableFutterProp(Object bean, Table t)
        {
            // Returns null when the class declares no suffix property. When it does, an unset
            // (null) value throws ArgumentException naming the class and the property.
            Object b = null;
            if (!string.IsNullOrEmpty(t.tattr.NameFutterProperty))
            {
                var prop = t.tableNameProp;
                b = prop.GetValue(bean);
                if (b == null)
                {
                    throw new ArgumentException(t.cls.FullName + "." + prop.Name + "に値がセットされていない");
                }
            }
            return b;
        }

        /// <summary>
        /// Writes futterValue into the suffix property and returns true. When the class declares no
        /// suffix property, it returns false and leaves the bean untouched. The value must be
        /// assignable to the property's type.
        /// </summary>
        public static bool setTableFutterProp(Object bean, Object futterValue)
        {
            var t = load(bean.GetType());
            if (!string.IsNullOrEmpty(t.tattr.NameFutterProperty))
            {
                t.tableNameProp.SetValue(bean, futterValue);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// サフィックスが付加していないテーブル名を返す。
        /// </summary>
        /// <param name="type">行データ型のinstanceof。</param>
        /// <returns>バインド文字を付加していないテーブル名。</returns>
        /// <exception cref="System.InvalidOperationException">テーブル名後付文字列パラメータ指定が不可だが、当メソッドはテーブル名後付型にンスタンス化されている場合</exception>
        public static string getTableName(Type type)
        {
            // Meant for fixed-name tables. A declared suffix property makes this throw
            // InvalidOperationException instead of returning the name without its suffix.
            StringBuilder sb = new StringBuilder();
            var tbl = load(type);
            sb.Append(tbl.tattr.Name);
            if (!string.IsNullOrEmpty(tbl.tattr.NameFutterProperty)) throw new InvalidOperationException("このテーブルの名前にはフッタが定義されています：" + type.FullName);
            return sb.ToString();
        }

        public static String createInsertSQL(Object obj)
        {
            // Builds an insert statement with the values written into the SQL text. Serial columns
            // and null property values are left out. Numeric types are written as they are, String
            // and Object are single-quoted with embedded quotes doubled, and date types become
            // TIMESTAMP literals with microseconds. For example, serial id, name O'Neil (String)
            // and n 3 (Int32) on table T give: insert into T(name, n) values ('O''Neil', 3);
            var tbl = getTable(obj.GetType());
            StringBuilder sb = new StringBuilder("insert into ");
            sb.Append(getTableName(obj, tbl)).Append("(");
            StringBuilder sb2 = new StringBuilder(") values (");
            foreach (var p in tbl.cols.Values)
            {
                if (!p.cattr.IsSerial)
                {
                    Object val = p.pinf.GetValue(obj);
                    if (val != null)
                    {
                        sb.Append(p.cattr.Name).Append(", ");
                        switch (p.cattr.ColumnType)
                        {
                            case System.Data.DbType.Int16:
                            case System.Data.DbType.Int32:
                            case System.Data.DbType.Int64:
                            case System.Data.DbType.UInt16:
                            case System.Data.DbType.UInt32:
                            case System.Data.DbType.UInt64:
                            case System.Data.DbType.Single:
                            case System.Data.DbType.Double:
                                sb2.Append(val).Append(", ");
                                break;
                            case System.Data.DbType.String:
                            case System.Data.DbType.Object:
                                sb2.Append("'").Append(val.ToString().Replace("'", "''")).Append("', ");
                                break;
                            case System.Data.DbType.Date:
                            case System.Data.DbType.DateTime:
                            case System.Data.DbType.DateTime2:
                                // The date types require the property value to be a DateTime; the
                                // cast fails on anything else.
                                DateTime d = (DateTime)val;
                                sb2.Append("TIMESTAMP '").Append(d.ToString("yyyy-MM-dd HH:mm:ss.ffffff")).Append("', ");
                                break;
                            default:
                                // 非サポート
                                sb.Length -= p.cattr.Name.Length + 2;
                                break;
                        }
                    }
                }
            }
            // Both builders end with ", ", which is trimmed before the two halves and the closing
            // ); are joined.
            return sb.Remove(sb.Length - 2, 2).Append(sb2.Remove(sb2.Length - 2, 2)).Append(");").ToString();
        }

        public static Table getTable(Type type)
        {
            return load(type);
        }

        /// <summary>
        /// Disposing the returned enumerator also disposes the reader.
        /// </summary>
        public static IEnumerator<T> getDataEnumrator<T>(System.Data.Common.DbDataReader reader) where T : new()
        {
            return new DBEnumrator<T>(reader);
        }

        /// <summary>
        /// propName is the property name used as the cols key, not the column name. The result
        /// follows PostgreSQL's tablename_column_seq naming for serial sequences: table log, futter
        /// 5 and column id give log5_id_seq. A column that is not serial throws
        /// InvalidOperationException.
        /// </summary>
        public static String getSerialName(string beanClsPass, Object futter, string propName)
        {
            var tbl = load(Type.GetType(beanClsPass));
            DBColumnAttribute d = tbl.cols[propName].cattr;
            if (!d.IsSerial) throw new InvalidOperationException("このカラムはシリアル属性では有りません：" + propName);
            return getTableName(beanClsPass, futter.ToString()) + "_" + d.Name + "_seq";
        }
    }

    /// <summary>
    /// A forward-only enumerator. MoveNext is just reader.Read and Reset is unsupported, so each
    /// row can be visited once.
    /// </summary>
    class DBEnumrator<T> : IDisposable, System.Collections.Generic.IEnumerator<T> where T : new()
    {
        DBQueryUtil.Table.Column[] cols;
        System.Data.Common.DbDataReader reader;

        /// <summary>
        /// Maps reader ordinals to cached columns once, looking each one up by the attribute's
        /// column name. Result columns with no mapped property stay null and are skipped. A mapped
        /// column that is missing from the result makes GetOrdinal throw, so the select list must
        /// use those names or aliases.
        /// </summary>
        public DBEnumrator(System.Data.Common.DbDataReader reader)
        {
            DBQueryUtil.Table tbl = DBQueryUtil.getTable(typeof(T));
            cols = new DBQueryUtil.Table.Column[reader.FieldCount];
            foreach (var x in tbl.cols.Values)
            {
                int idx = reader.GetOrdinal(x.cattr.Name);
                cols[idx] = x;
            }
            this.reader = reader;
        }

        public T Current
        {
            get
            {
                // Each access builds a fresh instance from the current row, so reading Current
                // twice yields two separate objects. A database null leaves the property at its
                // default value.
                T d = new T();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var x = cols[i];

                    try
                    {
                        // GetValue returns the provider's type for the column, which must be
                        // assignable to the property; for example, a float4 column goes into a
                        // float property. Any failure is rethrown with the column name.
                        if (x != null && !reader.IsDBNull(i))
                            x.pinf.SetValue(d, reader.GetValue(i));
                    }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException("フィールド情報の取得に失敗しました：" + reader.GetName(i), e);
                    }
                }
                return d;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }

        public bool MoveNext()
        {
            return reader.Read();
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
