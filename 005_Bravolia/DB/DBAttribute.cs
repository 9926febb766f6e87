/*
 * Attributes that map classes and properties to database tables and columns. DBQueryUtil reads
 * DBTable and DBColumn through reflection to build table names, column lists and insert
 * statements. DBFTSIndex pairs an id with SQL text on a class and may be applied several times to
 * the same class.
 */
using System;

namespace Bravolia.Audit.DB
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class DBFTSIndexAttribute : Attribute
    {
        public int Id;
        public String SQL;

        public DBFTSIndexAttribute(int id, String sql)
        {
            Id = id;
            SQL = sql;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class DBTableAttribute : Attribute
    {
        public String Name;
        public String NameFutterProperty;
        public String CreateSQL;
        public String DropSQL;
        public String[] CreateFTSindex;
        public String DropFTSindex;

        /// <summary>
        /// A missing or empty table name is rejected when the attribute is instantiated, which
        /// happens when it is read through reflection.
        /// </summary>
        public DBTableAttribute(String TableName)
        {
            if (string.IsNullOrEmpty(TableName)) throw new ArgumentNullException("TableName");
            Name = TableName;
        }

        /// <summary>
        /// NameFutterProperty names a property of the same class whose value DBQueryUtil appends to
        /// Name, so Name log with a value of 7 gives log7. The SQL strings are only stored here.
        /// </summary>
        public DBTableAttribute(String TableName, String futterProp, String createSQL, String dropSQL
            , String[] createFtsIndex, String dropFtsSQL)
        {
            if (string.IsNullOrEmpty(TableName)) throw new ArgumentNullException("TableName");
            this.Name = TableName;
            this.NameFutterProperty = futterProp;
            this.CreateSQL = createSQL;
            this.DropSQL = dropSQL;
            this.CreateFTSindex = createFtsIndex;
            this.DropFTSindex = dropFtsSQL;
        }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class DBColumnAttribute : Attribute
    {
        public String Name;
        public System.Data.DbType ColumnType;
        public Boolean IsSerial;

        /// <summary>
        /// Name is left null here, and DBQueryUtil fills it with the property name when it is
        /// empty. createInsertSQL skips columns marked IsSerial.
        /// </summary>
        public DBColumnAttribute(System.Data.DbType ColumnType)
        {
            this.ColumnType = ColumnType;
        }
    }
}
