/*
 * Three subclasses of AuditDatabaseSchema each give the native type names for integer, date and
 * string columns in one SQL dialect. Each passes the SyntaxProvider it is built with straight to
 * the base constructor. The string type names carry no length, so any size must come from the code
 * that reads StringNativeType.
 */
using ActiveReports.DataModel.SemanticModeling.RelationalModel;

namespace ActiveReports.Server.Share
{
    /// <summary>
    /// SQL Server names: INT, DATETIME and NVARCHAR.
    /// </summary>
    internal class MsSqlAuditDatabaseSchema : AuditDatabaseSchema
    {
        public MsSqlAuditDatabaseSchema(SyntaxProvider syntaxProvider) : base(syntaxProvider)
        {
        }

        protected override string IntNativeType
        {
            get { return "INT"; }
        }

        protected override string DateNativeType
        {
            get { return "DATETIME"; }
        }

        protected override string StringNativeType
        {
            get { return "NVARCHAR"; }
        }
    }
    /// <summary>
    /// Differs from the SQL Server mapping only in the integer name, INTEGER instead of INT.
    /// </summary>
    internal class MySqlAuditDatabaseSchema : AuditDatabaseSchema
    {
        public MySqlAuditDatabaseSchema(SyntaxProvider syntaxProvider) : base(syntaxProvider)
        {
        }

        protected override string IntNativeType
        {
            get { return "INTEGER"; }
        }

        protected override string DateNativeType
        {
            get { return "DATETIME"; }
        }

        protected override string StringNativeType
        {
            get { return "NVARCHAR"; }
        }
    }
    /// <summary>
    /// Uses TIMESTAMP for dates and NVARCHAR2 for strings, so it is the only mapping here whose
    /// date and string names differ from the others.
    /// </summary>
    internal class OracleAuditDatabaseSchema : AuditDatabaseSchema
    {
        public OracleAuditDatabaseSchema(SyntaxProvider syntaxProvider) : base(syntaxProvider)
        {
        }

        protected override string IntNativeType
        {
            get { return "INT"; }
        }

        protected override string DateNativeType
        {
            get { return "TIMESTAMP"; }
        }

        protected override string StringNativeType
        {
            get { return "NVARCHAR2"; }
        }
    }
}
