/*
 * Creates one user table and a set of user fields in an SAP Business One company database through
 * the DI Server, then seeds that table with fixed rows. CreateObjects logs in once and passes the
 * resulting Session to a chain of per-table steps, each of which describes what it needs as a
 * UserTablesModel or UserFieldsModel. UDTCheck and UDFCheck count matching objects with a query
 * chosen by database type, and call UDTCreate or UDFCreate only when the count is zero. Those
 * methods build a DI Server XML business-object message and submit it with AddObject. Every step
 * returns a FunctionResult, and the chain stops at the first failure.
 */
using Valrabex.Common;
using Avatax.Biz.Models;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Avatax.Biz.DIServer
{
    /// <summary>
    /// Holds no fields and keeps no state between calls; the DI Server session is created in
    /// CreateObjects and handed explicitly to every helper, so the helpers cannot be called before
    /// a login has produced one.
    /// </summary>
    public class DIServerSAPDbObjects
    {
        /// <summary>
        /// Creates all adon database elements
        /// </summary>
        /// <returns></returns>
        public static FunctionResult CreateObjects()
        {
            // The steps run strictly in sequence and each early return hands back the failing
            // step's result unchanged. Objects created before the failure stay in the database,
            // and because every step checks for existence first, running CreateObjects again skips
            // them and continues from the step that failed.
            FunctionResult res = new FunctionResult();
            try
            {
                // A failed login is returned as is; on success the result's returnObject carries
                // the Session used for every later count, insert and AddObject call.
                res = DIServer.Auth.Login(); // Login to DI Server
                if (!res.succeed)
                    return res;
                // This single session is shared by all the following steps.
                Session session = res.returnObject as Session;

                // The entity use code table has to exist before UdfCRD1 runs, because
                // CRD1.VALRABEX_ENTITYCODE links to it. It must also exist before EUCPopulate inserts
                // rows into it.
                res = UdtEUC(session);
                if (!res.succeed)
                    return res;
                // Item master fields come first among the field steps; their relative order
                // matters only for CRD1, which must follow UdtEUC.
                res = UdfOITM(session);
                if (!res.succeed)
                    return res;
                res = UdfOCRD(session);
                if (!res.succeed)
                    return res;
                res = UdfCRD1(session);
                if (!res.succeed)
                    return res;
                // Warehouse, freight setup and credit memo tables follow; none of them depends on
                // another step.
                res = UdfOWHS(session);
                if (!res.succeed)
                    return res;
                res = UdfOEXD(session);
                if (!res.succeed)
                    return res;
                // ORIN holds the A/R credit memo header, RIN1 its lines and RIN3 its freight rows,
                // so the three calls together add the tax fields to all parts of that document.
                res = UdfORIN(session);
                if (!res.succeed)
                    return res;
                res = UdfRIN1(session);
                if (!res.succeed)
                    return res;
                res = UdfRIN3(session);
                if (!res.succeed)
                    return res;

                // Seeding runs last, after every structure exists, so a failure while inserting
                // codes leaves the table and all fields already in place.
                res = EUCPopulate(session);
                if (!res.succeed)
                    return res;

                // res here is the result of EUCPopulate, marked succeeded again before it is
                // returned to the caller.
                res.SetSucceed();
                return res;
            }
            catch (Exception ex)
            {
                // Exceptions raised inside the try are logged and turned into a failed result
                // rather than propagating; every helper below follows the same pattern.
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }

        #region UDT
        /// <summary>
        /// Describes the entity use code table as a plain user table (bott_NoObject, not tied to a
        /// user-defined object) with archiving switched off, so ArchiveDateField is left empty.
        /// </summary>
        private static FunctionResult UdtEUC(Session session)
        {
            FunctionResult res = new FunctionResult();
            try
            {
                UserTablesModel udt = new UserTablesModel()
                {
                    TableName = "VALRABEX_ATX_EUC",
                    TableDescription = "Avatax Entity Use Code",
                    TableType = SAPbobsCOM.BoUTBTableType.bott_NoObject,
                    Archivable = SAPbobsCOM.BoYesNoEnum.tNO,
                    ArchiveDateField = ""
                };
                // If a table with this name already exists it is left untouched, even if its
                // description or type differ from the model.
                res = UDTCheck(session, udt);
                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }
        #endregion
        #region UDF'S
        /// <summary>
        /// Adds one field to OITM, the item master table; the same name and size are also used on
        /// OEXD and on RIN1 and RIN3.
        /// </summary>
        private static FunctionResult UdfOITM(Session session)
        {
            FunctionResult res = new FunctionResult();
            UserFieldsModel udf;
            string TabName = "OITM";
            try
            {
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_TAXCODE",
                    Description = "AvaTax TaxCode",
                    Size = 25,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                // The extra succeed check before returning has no further effect, because both
                // branches hand back the same res.
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }
        /// <summary>
        /// Adds three text fields to OCRD, the business partner master table; each is checked and
        /// created on its own, so a partner table that already has some of them only gets the
        /// missing ones.
        /// </summary>
        private static FunctionResult UdfOCRD(Session session)
        {
            FunctionResult res = new FunctionResult();
            UserFieldsModel udf;
            string TabName = "OCRD";
            try
            {
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_VATID",
                    Description = "AvaTax VAT ID",
                    Size = 25,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_DFLTCMPNY",
                    Description = "AvaTax Default Company",
                    Size = 25,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                // This field is only 4 characters wide, so any value stored here must fit in 4
                // characters.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_CERT_ID",
                    Description = "CertCapture Customer Id",
                    Size = 4,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }
        /// <summary>
        /// Adds the address-level fields to CRD1, the business partner address table.
        /// </summary>
        private static FunctionResult UdfCRD1(Session session)
        {
            FunctionResult res = new FunctionResult();
            UserFieldsModel udf;
            string TabName = "CRD1";
            try
            {
                // LinkedTable makes this field a choice from VALRABEX_ATX_EUC, which is why UdtEUC
                // runs before this method.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_ENTITYCODE",
                    Description = "Avatax Entity/Use Code",
                    LinkedTable = "VALRABEX_ATX_EUC",
                    Size = 20,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                // Holds a text value of up to 20 characters; unlike VALRABEX_ENTITYCODE it has no
                // LinkedTable, so any text is accepted.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_CODOVERRIDE",
                    Description = "Default Override Taxcode",
                    Size = 20,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                // Date fields set no Size, so UDFCreate sends whatever Size value the model holds
                // by default.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_VALDATE",
                    Description = "AvaTax Validation",
                    Type = SAPbobsCOM.BoFieldTypes.db_Date
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_ADDEXCODE",
                    Description = "AvaTax Exempt Number",
                    Size = 20,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                // The value list limits the field to "No" or "Yes"; with Size 3 the longer value
                // "Yes" fills the field exactly, and new addresses start as "No" through
                // DefaultValue.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_EXEMPT",
                    Description = "AvaTax Address Exempt",
                    Size = 3,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha,
                    DefaultValue = "No",
                    ValidValues = new List<ValidValuesModel>()
                    {
                        new ValidValuesModel
                        {
                            Value = "No",
                            Description = "No"
                        },
                        new ValidValuesModel
                        {
                            Value = "Yes",
                            Description = "Yes"
                        }
                    }
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;
                // Latitude and longitude are stored as text of up to 12 characters, not as
                // numbers; the same pair is also added to OWHS and ORIN.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_LAT",
                    Description = "AvaTax Address Latitude",
                    Size = 12,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_LON",
                    Description = "AvaTax Address Longitude",
                    Size = 12,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;
                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }
        /// <summary>
        /// Gives warehouses the same latitude and longitude text fields as addresses and credit
        /// memos.
        /// </summary>
        private static FunctionResult UdfOWHS(Session session)
        {
            FunctionResult res = new FunctionResult();
            UserFieldsModel udf;
            string TabName = "OWHS";
            try
            {
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_LAT",
                    Description = "AvaTax Address Latitude",
                    Size = 12,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_LON",
                    Description = "AvaTax Address Longitude",
                    Size = 12,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;
                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }

        /// <summary>
        /// Adds the tax code field to OEXD, the freight setup table, with the same name and size
        /// used on items and on lines.
        /// </summary>
        private static FunctionResult UdfOEXD(Session session)
        {
            FunctionResult res = new FunctionResult();
            UserFieldsModel udf;
            string TabName = "OEXD";
            try
            {
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_TAXCODE",
                    Description = "AvaTax TaxCode",
                    Size = 25,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }

        /// <summary>
        /// Adds the header-level tax fields to ORIN: two dates, two amounts, two Y/N flags,
        /// coordinates, a location and an override code.
        /// </summary>
        private static FunctionResult UdfORIN(Session session)
        {
            FunctionResult res = new FunctionResult();
            UserFieldsModel udf;
            string TabName = "ORIN";
            try
            {
                // Like the CRD1 date field, these two dates carry no Size.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_TAXCDAT",
                    Description = "AvaTax Calculation Date",
                    Type = SAPbobsCOM.BoFieldTypes.db_Date
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_TAXODAT",
                    Description = "AvaTax Override Date",
                    Type = SAPbobsCOM.BoFieldTypes.db_Date
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                // Amounts are floats with the price sub type, so they take the company's price
                // precision instead of a text size.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_TAXSATAX",
                    Description = "AvaTax Sales Tax",
                    Type = SAPbobsCOM.BoFieldTypes.db_Float,
                    SubType = SAPbobsCOM.BoFldSubTypes.st_Price
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_FGTCHR",
                    Description = "Freight charge",
                    Type = SAPbobsCOM.BoFieldTypes.db_Float,
                    SubType = SAPbobsCOM.BoFldSubTypes.st_Price
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                // A single-character flag limited to "N" or "Y"; Size 1 fits either value, and
                // DefaultValue makes new documents start as "N".
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_ATCRE",
                    Description = "AvaTax Created",
                    Size = 1,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha,
                    DefaultValue = "N",
                    ValidValues = new List<ValidValuesModel>()
                    {
                        new ValidValuesModel
                        {
                            Value = "N",
                            Description = "No"
                        },
                        new ValidValuesModel
                        {
                            Value = "Y",
                            Description = "Yes"
                        }
                    }
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;
                // A second flag built the same way, with the same two values and default.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_ATCAL",
                    Description = "AvaTax Calculated",
                    Size = 1,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha,
                    DefaultValue = "N",
                    ValidValues = new List<ValidValuesModel>()
                    {
                        new ValidValuesModel
                        {
                            Value = "N",
                            Description = "No"
                        },
                        new ValidValuesModel
                        {
                            Value = "Y",
                            Description = "Yes"
                        }
                    }
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_LAT",
                    Description = "AvaTax Address Latitude",
                    Size = 12,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_LON",
                    Description = "AvaTax Address Longitude",
                    Size = 12,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;
                // The location field is 32 characters wide, the widest text field created here.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_LOCATION",
                    Description = "AvaTax Company Location",
                    Size = 32,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;
                // On the header the override code is 12 characters wide, while the line-level
                // VALRABEX_TAXCODOVER on RIN1 is 25.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_OVERRIDE",
                    Description = "Override Tax Code",
                    Size = 12,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }

        /// <summary>
        /// Adds the line-level tax fields to RIN1, the credit memo line table.
        /// </summary>
        private static FunctionResult UdfRIN1(Session session)
        {
            FunctionResult res = new FunctionResult();
            UserFieldsModel udf;
            string TabName = "RIN1";
            try
            {
                // A float with the rate sub type, unlike the totals on the same table, which use
                // the price sub type.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_TAXRATE",
                    Description = "AvaTax Rate",
                    Type = SAPbobsCOM.BoFieldTypes.db_Float,
                    SubType = SAPbobsCOM.BoFldSubTypes.st_Rate
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                // The field takes one of five values; the longest, "Warehouse", has 9 characters
                // and fits within Size 15.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_SHPTYPE",
                    Description = "AvaTax Ship-To Type",
                    Size = 15,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha,
                    DefaultValue = "",
                    ValidValues = new List<ValidValuesModel>()
                    {
                        new ValidValuesModel
                        {
                            // The empty value is both the first choice and the default, so a line
                            // can be left without a ship-to type.
                            Value = "",
                            Description = ""
                        },
                        new ValidValuesModel
                        {
                            Value = "Document",
                            Description = "Doc. Ship-to Address"
                        },
                        new ValidValuesModel
                        {
                            Value = "Address",
                            Description = "Line Ship-to Address"
                        },
                        new ValidValuesModel
                        {
                            Value = "Branch",
                            Description = "Branch Address"
                        },
                        new ValidValuesModel
                        {
                            Value = "Warehouse",
                            Description = "Warehouse Address"
                        }
                    }
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_TAXTAXT",
                    Description = "AvaTax Tax Total",
                    Type = SAPbobsCOM.BoFieldTypes.db_Float,
                    SubType = SAPbobsCOM.BoFldSubTypes.st_Price
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_TAXCODE",
                    Description = "AvaTax TaxCode",
                    Size = 25,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                // Two tax code fields sit on each line: VALRABEX_TAXCODE above and this override,
                // both 25 characters wide.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_TAXCODOVER",
                    Description = "Override Tax Code",
                    Size = 25,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };

                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;
                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }
        /// <summary>
        /// Adds the tax fields to RIN3, the credit memo freight rows, reusing the rate, total and
        /// tax code definitions used on RIN1.
        /// </summary>
        private static FunctionResult UdfRIN3(Session session)
        {
            FunctionResult res = new FunctionResult();
            UserFieldsModel udf;
            string TabName = "RIN3";
            try
            {
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_TAXRATE",
                    Description = "AvaTax Rate",
                    Type = SAPbobsCOM.BoFieldTypes.db_Float,
                    SubType = SAPbobsCOM.BoFldSubTypes.st_Rate
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_TAXTAXT",
                    Description = "AvaTax Tax Total",
                    Type = SAPbobsCOM.BoFieldTypes.db_Float,
                    SubType = SAPbobsCOM.BoFldSubTypes.st_Price
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_TAXCODE",
                    Description = "AvaTax TaxCode",
                    Size = 25,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };
                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;

                // This field is 23 characters wide and is created like the other text fields.
                udf = new UserFieldsModel()
                {
                    TableName = TabName,
                    Name = "VALRABEX_ORIADDR",
                    Description = "AvaTax Tax Code",
                    Size = 23,
                    Type = SAPbobsCOM.BoFieldTypes.db_Alpha
                };

                res = UDFCheck(session, udf);
                if (!res.succeed)
                    return res;
                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }

        #endregion

        #region EUC
        /// <summary>
        /// Inserts the twelve standard entity use codes A to L into VALRABEX_ATX_EUC. Each code is
        /// checked on its own, so codes that already exist are kept as they are and only missing
        /// ones are added.
        /// </summary>
        private static FunctionResult EUCPopulate(Session session)
        {
            FunctionResult res = new FunctionResult();
            try
            {
                // Each model pairs a one-letter Code with a display Name; the codes A to L are the
                // values the CRD1 entity code field can link to.
                List<AvataxEUCModel> LEuc = new List<AvataxEUCModel>()
                {
                    new AvataxEUCModel() { Code = "A", Name = "Federal Government"},
                    new AvataxEUCModel() { Code = "B", Name = "State or Local Government"},
                    new AvataxEUCModel() { Code = "C", Name = "Tribal Government"},
                    new AvataxEUCModel() { Code = "D", Name = "Foreign Diplomat"},
                    new AvataxEUCModel() { Code = "E", Name = "Charitable Organization"},
                    new AvataxEUCModel() { Code = "F", Name = "Religious or Education Org"},
                    new AvataxEUCModel() { Code = "G", Name = "Resale"},
                    new AvataxEUCModel() { Code = "H", Name = "Agricultural Production"},
                    new AvataxEUCModel() { Code = "I", Name = "Industrial Production/Manu"},
                    new AvataxEUCModel() { Code = "J", Name = "Direct Pay Permit"},
                    new AvataxEUCModel() { Code = "K", Name = "Direct Mail"},
                    new AvataxEUCModel() { Code = "L", Name = "Other"}
                };

                // Each code costs one count query, plus one insert when the code is missing, so a
                // fresh table takes 24 calls and a fully seeded one takes 12.
                foreach (AvataxEUCModel em in LEuc)
                {
                    // The code is placed into the count template as format argument 0; the
                    // template is chosen by database type because the SQL differs between database
                    // engines.
                    string query = string.Format(DbQueries.Get(session.DataBaseType, "EucCount"), em.Code);
                    res = DataDIServer.QueryQty(session, query);
                    if (!res.succeed)
                        return res;
                    // A count above zero means the code is already stored; for example, if A to F
                    // exist, only G to L are inserted, six inserts in total.
                    if (Convert.ToInt32(res.returnObject) > 0)
                        continue; 

                    // The insert template gets the code as argument 0 and the name as argument 1,
                    // and the query runs through the generic DI Server query method.
                    query = string.Format(DbQueries.Get(session.DataBaseType, "EucAdd"), em.Code, em.Name);
                    res = DIServer.Methods.Query(session, query);
                    if (!res.succeed)
                        return res;
                }
                // When every code already exists, res is the last successful count result, so
                // success is reported without any insert.
                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }
        #endregion

        #region GENERIC
        /// <summary>
        /// Makes creating a table safe to repeat: a count of 1 for VALRABEX_ATX_EUC returns a fresh
        /// succeeded result without contacting the DI Server, while 0 leads to UDTCreate.
        /// </summary>
        private static FunctionResult UDTCheck(Session session, UserTablesModel udt)
        {
            FunctionResult res = new FunctionResult();
            try
            {
                // The table name is the only format argument of the UdtCount template.
                string query = string.Format(DbQueries.Get(session.DataBaseType, "UdtCount"), udt.TableName);

                res = DataDIServer.QueryQty(session, query);
                if (!res.succeed)
                    return res;

                // Any count above zero counts as present, so duplicates never cause a second
                // create attempt.
                if (Convert.ToInt32(res.returnObject) > 0)
                    return new FunctionResult(true);

                res = UDTCreate(session, udt);
                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }
        /// <summary>
        /// Checks a field by table and name together, so the same field name, such as VALRABEX_LAT,
        /// is created separately on CRD1, OWHS and ORIN.
        /// </summary>
        private static FunctionResult UDFCheck(Session session, UserFieldsModel udf)
        {
            FunctionResult res = new FunctionResult();
            try
            {
                string TableName;
                // Only the count query uses the "@"-prefixed name for user tables; UDFCreate
                // writes udf.TableName without the prefix.
                if (udf.IsUserTable)
                    TableName = "@" + udf.TableName;
                else
                    TableName = udf.TableName;

                // Table name and field name are format arguments 0 and 1 of the UdfCount template.
                string query = string.Format(DbQueries.Get(session.DataBaseType, "UdfCount"), TableName, udf.Name);

                res = DataDIServer.QueryQty(session, query);
                if (!res.succeed)
                    return res;

                // As in UDTCheck, an existing field is left unchanged even if its size, type or
                // valid values differ from the model.
                if (Convert.ToInt32(res.returnObject) > 0)
                    return new FunctionResult(true);

                res = UDFCreate(session, udf);
                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }

        /// <summary>
        /// Builds an oUserTables add message and sends it to the DI Server; the table name,
        /// description, type, archiving flag and archive date field all come from the model.
        /// </summary>
        private static FunctionResult UDTCreate(Session session, UserTablesModel udt)
        {
            FunctionResult res = new FunctionResult();
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // The template fixes the message layout, with a single row inside UserTablesMD.
                xDoc.LoadXml("<BOM><BO><AdmInfo><Object>oUserTables</Object></AdmInfo>" +
                     "<UserTablesMD><row><TableName /><TableDescription /><TableType /><Archivable />" +
                     "<ArchiveDateField />" +
                     "</row></UserTablesMD></BO></BOM>");

                // local-name() matches the row element whatever namespace it carries.
                XmlNode node = xDoc.SelectSingleNode(".//*[local-name()='row']");
                DataDIServer.AppendChildNode(xDoc, node, "TableName", udt.TableName);
                DataDIServer.AppendChildNode(xDoc, node, "TableDescription", udt.TableDescription);
                // Enum values are written with ToString, which gives their member names, such as
                // bott_NoObject and tNO.
                DataDIServer.AppendChildNode(xDoc, node, "TableType", udt.TableType.ToString());
                DataDIServer.AppendChildNode(xDoc, node, "Archivable", udt.Archivable.ToString());
                DataDIServer.AppendChildNode(xDoc, node, "ArchiveDateField", udt.ArchiveDateField);

                // The result of AddObject is returned unchanged, so a DI Server rejection reaches
                // CreateObjects as a failed result.
                res = DIServer.Methods.AddObject(session, xDoc);
                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }
        /// <summary>
        /// Builds an oUserFields add message: field properties go into the single UserFieldsMD row,
        /// and any value list goes into a separate ValidValuesMD section under BO.
        /// </summary>
        private static FunctionResult UDFCreate(Session session, UserFieldsModel udf)
        {
            FunctionResult res = new FunctionResult();
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // The row starts empty and gets its child elements one at a time below, so
                // optional properties can simply be left out.
                xDoc.LoadXml("<BOM><BO><AdmInfo><Object>oUserFields</Object></AdmInfo>" +
                    "<UserFieldsMD><row></row></UserFieldsMD></BO></BOM>");

                XmlNode node = xDoc.SelectSingleNode(".//*[local-name()='row']");
                DataDIServer.AppendChildNode(xDoc, node, "Name", udf.Name);
                DataDIServer.AppendChildNode(xDoc, node, "Type", udf.Type.ToString());
                DataDIServer.AppendChildNode(xDoc, node, "Description", udf.Description);
                // SubType and Mandatory are always written, using the model's defaults when a
                // field does not set them, such as the text fields here.
                DataDIServer.AppendChildNode(xDoc, node, "SubType", udf.SubType.ToString());
                DataDIServer.AppendChildNode(xDoc, node, "Mandatory", udf.Mandatory.ToString());
                // Size is written whenever its text form is not empty, so date and float fields
                // send the model's default Size.
                if (udf.Size.ToString().Trim() != "")
                    DataDIServer.AppendChildNode(xDoc, node, "Size", udf.Size.ToString());
                // The reference properties (LinkedTable, DefaultValue, TableName, LinkedUDO,
                // LinkedSystemObject) are written only when not null, so the DI Server gets no
                // element for an unset one; an empty DefaultValue such as the one on
                // VALRABEX_SHPTYPE is not null and is still written.
                if (udf.LinkedTable != null)
                    DataDIServer.AppendChildNode(xDoc, node, "LinkedTable", udf.LinkedTable);
                if (udf.DefaultValue != null)
                    DataDIServer.AppendChildNode(xDoc, node, "DefaultValue", udf.DefaultValue);
                if (udf.TableName != null)
                    DataDIServer.AppendChildNode(xDoc, node, "TableName", udf.TableName);

                // EditSize is left out when its text is empty or "0", so only a set display width
                // is sent.
                if (udf.EditSize.ToString().Trim() != "" && udf.EditSize.ToString().Trim() != "0")
                    DataDIServer.AppendChildNode(xDoc, node, "EditSize", udf.EditSize.ToString());
                if (udf.LinkedUDO != null)
                    DataDIServer.AppendChildNode(xDoc, node, "LinkedUDO", udf.LinkedUDO);
                if (udf.LinkedSystemObject != null)
                    DataDIServer.AppendChildNode(xDoc, node, "LinkedSystemObject", udf.LinkedSystemObject);

                // ValidValuesMD is added only when there are values, and is appended to BO after
                // UserFieldsMD; node then points at it so the rows below are placed inside it.
                if (udf.ValidValues.Count > 0)
                {
                    node = xDoc.SelectSingleNode(".//*[local-name()='BO']");
                    // New elements use the namespace of the BO element, so they match the elements
                    // loaded from the template.
                    XmlElement validNode = xDoc.CreateElement("ValidValuesMD", node.NamespaceURI);
                    node.AppendChild(validNode);
                    node = xDoc.SelectSingleNode(".//*[local-name()='ValidValuesMD']");
                }
                // Each valid value becomes a row with Value and Description; VALRABEX_EXEMPT, for
                // example, gets two rows, No and Yes, and an empty list adds nothing.
                foreach (ValidValuesModel vv in udf.ValidValues)
                {
                    XmlElement childNode = xDoc.CreateElement("row", node.NamespaceURI);
                    DataDIServer.AppendChildNode(xDoc, childNode, "Value", vv.Value);
                    DataDIServer.AppendChildNode(xDoc, childNode, "Description", vv.Description);
                    node.AppendChild(childNode);
                }

                // The completed message is submitted once; a rejected field stops the calling step
                // through its failed result.
                res = DIServer.Methods.AddObject(session, xDoc);
                return res;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                res.SetFailed(ex);
                return res;
            }
        }


        #endregion
    }
}
