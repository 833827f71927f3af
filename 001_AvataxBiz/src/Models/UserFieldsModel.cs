/*
 * Describes a user-defined field to create in SAP: its table, name, type, subtype, size, default,
 * links and allowed values. The constructor marks the field not mandatory, gives it no subtype,
 * and creates an empty ValidValues list so values can be added without a null check.
 */
using System.Collections.Generic;

using SAPbobsCOM;

namespace Avatax.Biz.Models
{
    public class UserFieldsModel
    {
        public bool IsUserTable { get; set; }
        public string Name { get; set; }
        public BoFieldTypes Type { get; set; }
        public long Size { get; set; }
        public string Description { get; set; }
        public BoFldSubTypes SubType { get; set; }
        public string LinkedTable { get; set; }
        public string DefaultValue { get; set; }
        public string TableName { get; set; }
        public int EditSize { get; set; }
        public BoYesNoEnum Mandatory { get; set; }
        public string LinkedUDO { get; set; }
        public string LinkedSystemObject { get; set; }
        public List<ValidValuesModel> ValidValues { get; set; }

        public UserFieldsModel()
        {
            Mandatory = BoYesNoEnum.tNO;
            SubType = BoFldSubTypes.st_None;
            ValidValues = new List<ValidValuesModel>();
        }
    }
}
