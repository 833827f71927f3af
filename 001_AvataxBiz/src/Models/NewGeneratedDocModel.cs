/*
 * Identifies a document created in SAP by entry, number, date and document type.
 */
using Valrabex.AvataxLogic.Models.Enums;

using System;

namespace Avatax.Biz.Models
{
    public class NewGeneratedDocModel
    {
        public int DocEntry { get; set; }
        public int DocNum { get; set; }
        public DateTime DocDate { get; set; }
        public SapDocType DocType { get; set; }
    }
}
