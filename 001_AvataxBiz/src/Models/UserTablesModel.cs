/*
 * Describes a user-defined table to create in SAP: name, description, type and archiving options.
 */
using SAPbobsCOM;


namespace Avatax.Biz.Models
{
    public class UserTablesModel
    {
        public string TableName { get; set; }
        public string TableDescription { get; set; }
        public BoYesNoEnum Archivable { get; set; }
        public string ArchiveDateField { get; set; }
        public BoUTBTableType TableType { get; set; }
    }
}
