/*
 * Adds a retail delivery fee line to a DI Server sales document held as XML when the document
 * ships to Colorado or Minnesota and that state is enabled in the settings. RetailDeliveryFee
 * loads the business partner named by CardCode and asks RetailDeliveryFeeApplies whether any
 * shipping state qualifies. It then applies the optional header UDF check and has
 * RetailDeliveryFeeItemAdd change the XML in place. Each step returns a FunctionResult, and the
 * caller stops at the first failure. The unchanged document comes back as a success whenever no
 * fee applies, and the partner's shipping addresses map line ship-to codes to states in the last
 * two steps.
 */
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using System;
using System.Linq;
using System.Xml;

namespace Avatax.Biz.DIServer
{
    static class DIServerCustomProcesses
    {
        /// <summary>
        /// Returns the same XmlDocument on success, changed only when a fee is added. A failed
        /// partner lookup or check is passed back unchanged.
        /// </summary>
        public static FunctionResult RetailDeliveryFee(Session DIServerSession, XmlDocument xmlDoc, AvataxSettings avataxSettings)
        {
            var result = new FunctionResult();
            try
            {
                // CardCode is read with a "//" search over the whole document, so the first
                // CardCode element found anywhere is used.
                result = DataDIServer.BusinessPartnerGet(DIServerSession, xmlDoc.SelectSingleNode("//*[local-name()='CardCode']").InnerText, avataxSettings);
                if (!result.succeed) return result;
                var bp = result.returnObject as BusinessPartnerModel;
                result = RetailDeliveryFeeApplies(DIServerSession, xmlDoc, avataxSettings, bp);
                if (!result.succeed) return result;
                // Only Result is read here; the state name in Value is not used by this method.
                var retVal = (RetVal)result.returnObject;
                if (!retVal.Result)
                {
                    result.SetSucceed(xmlDoc);
                    return result;
                }
                XmlNode nodeDocument;
                // Only the UDF mode adds a check; in any other mode that reaches this point the
                // fee is added without one.
                switch (avataxSettings.RetailDeliveryFeeMode)
                {
                    case RetailDeliveryFeeModeType.UDF:
                        {
                            nodeDocument = xmlDoc.SelectSingleNode(".//*[local-name()='Document']");
                            // GetDirectNodeValue returns "" for a missing UDF, so this message is given
                            // only when there is no Document node or the UDF name breaks the XPath.
                            try
                            {
                                // This first call is only a probe, so that an exception can be
                                // turned into a clear configuration message instead of a generic
                                // failure.
                                DataDIServer.GetDirectNodeValue(nodeDocument, avataxSettings.RetailDeliveryFeeUDF);
                            }
                            catch (Exception)
                            {
                                result.SetFailed(string.Format("Retail Delivery Fee configured UDF to check is {0}, but the UDF is not defined as a document header UDF", avataxSettings.RetailDeliveryFeeUDF));
                                return result;
                            }
                            // Any value other than "Y", ignoring case and surrounding spaces,
                            // leaves the document unchanged; " y " counts as yes.
                            if (DataDIServer.GetDirectNodeValue(nodeDocument, avataxSettings.RetailDeliveryFeeUDF).Trim().ToUpper() != "Y")
                            {
                                result.SetSucceed(xmlDoc);
                                return result;
                            }
                            break;
                        }
                }

                result = RetailDeliveryFeeItemAdd(xmlDoc, avataxSettings, bp);
                return result;
            }
            catch (Exception exc)
            {
                Common.Log.Error(exc);
                result.SetFailed(exc);
                return result;
            }
        }
        /// <summary>
        /// Decides whether the fee applies and which state triggered it. It returns a RetVal with
        /// Result true and Value "Colorado" or "Minnesota", or Result false and an empty Value.
        /// Sources are checked in a fixed order and the first match wins: the document ship-to
        /// state, then the AIS state field when that integration is on, then each line's shipping
        /// address. Within each source Colorado is tested before Minnesota.
        /// </summary>
        private static FunctionResult RetailDeliveryFeeApplies(Session DIServerSession, XmlDocument xmlDoc, AvataxSettings avataxSettings, BusinessPartnerModel bp)
        {
            var result = new FunctionResult();
            try
            {
                // Only item documents qualify, and mode None switches the fee off before any state
                // is read.
                if (DataDIServer.GetNodeValue(xmlDoc, "DocType") != "dDocument_Items" || avataxSettings.RetailDeliveryFeeMode == RetailDeliveryFeeModeType.None)
                {
                    result.SetSucceed(new RetVal() { Result = false, Value = "" });
                    return result;
                }
                var addressExtensionNode = xmlDoc.SelectSingleNode("//*[local-name()='AddressExtension']");
                // States are compared in upper case, so "co" also matches; each state counts only
                // when its own setting is enabled.
                if (avataxSettings.RetailDeliveryFeeColoradoEnabled && DataDIServer.GetNodeValue(addressExtensionNode, "ShipToState").ToUpper() == "CO")
                {
                    result.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                    return result;
                }
                if (avataxSettings.RetailDeliveryFeeMinnesotaEnabled && DataDIServer.GetNodeValue(addressExtensionNode, "ShipToState").ToUpper() == "MN")
                {
                    result.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                    return result;
                }
                if (avataxSettings.UseAISintegration)
                {
                    string aisState = DataDIServer.GetNodeValue(xmlDoc, "U_AISState");
                    if (avataxSettings.RetailDeliveryFeeColoradoEnabled && aisState.ToUpper() == "CO")
                    {
                        result.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                        return result;
                    }
                    if (avataxSettings.RetailDeliveryFeeMinnesotaEnabled && aisState.ToUpper() == "MN")
                    {
                        result.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                        return result;
                    }
                }
                // A document with no DocumentLines node has no line addresses to check, so the fee
                // does not apply.
                if (xmlDoc.SelectSingleNode("//*[local-name()='DocumentLines']") == null)
                {
                    result.SetSucceed(new RetVal() { Result = false, Value = "" });
                    return result;
                }
                // The lines are read from a copy, so nothing done here can change the caller's
                // XML.
                var nodeDocumentLines = new XmlDocument().ImportNode(xmlDoc.SelectSingleNode("//*[local-name()='DocumentLines']"), true);
                var documentLineNodes = nodeDocumentLines.SelectNodes(".//*[local-name()='DocumentLine']");
                for (int i = 0; i < documentLineNodes.Count; i++)
                {
                    var shipType = DataDIServer.GetNodeValue(documentLineNodes[i], "U_VALRABEX_SHPTYPE");
                    var shipToCode = DataDIServer.GetNodeValue(documentLineNodes[i], "ShipToCode");
                    // Lines without a ship type value are skipped, and of the ship types only
                    // "address" (any case, trimmed) is checked.
                    if (shipType == null) continue;
                    switch (shipType.Trim().ToLower())
                    {
                        case "address":
                            {
                                // The ShipToCode must name one of the partner's shipping
                                // addresses; a line shipping to a name the partner does not have
                                // is ignored. If two shipping addresses share that name,
                                // SingleOrDefault throws and the catch returns a failed result.
                                if (!string.IsNullOrEmpty(shipToCode) && bp.BPAddresses.Where(x => x.AddressType == SapAddress.AddressTypeEnum.Shipping && x.AddressName == shipToCode).Count() > 0)
                                {

                                    var address = bp.BPAddresses.Where(x => x.AddressType == SapAddress.AddressTypeEnum.Shipping && x.AddressName == shipToCode).SingleOrDefault();
                                    if (avataxSettings.RetailDeliveryFeeColoradoEnabled && address.State.ToUpper() == "CO")
                                    {
                                        result.SetSucceed(new RetVal() { Result = true, Value = "Colorado" });
                                        return result;
                                    }
                                    if (avataxSettings.RetailDeliveryFeeMinnesotaEnabled && address.State.ToUpper() == "MN")
                                    {
                                        result.SetSucceed(new RetVal() { Result = true, Value = "Minnesota" });
                                        return result;
                                    }

                                }

                                break;

                            }
                    }
                }
                result.SetSucceed(new RetVal() { Result = false, Value = "" });
                return result;
            }
            catch (Exception exc)
            {
                Common.Log.Error(exc);
                result.SetFailed(exc);
                return result;
            }
        }
        /// <summary>
        /// Puts the fee item on the document and returns the changed document. It either resets the
        /// fields of a line that already carries the item or appends a new line. A blank fee item
        /// setting fails before the XML is touched.
        /// </summary>
        private static FunctionResult RetailDeliveryFeeItemAdd(XmlDocument xmlDoc, AvataxSettings avataxSettings, BusinessPartnerModel bp)
        {
            var result = new FunctionResult();
            try
            {
                if (string.IsNullOrEmpty(avataxSettings.RetailDeliveryFeeItem))
                {
                    result.SetFailed("Retail Delivery Fee Item is not defined in Avatax Settings. You must configure the item");
                    return result;
                }
                var nodeDocumentLines = xmlDoc.SelectSingleNode("//*[local-name()='DocumentLines']");
                var documentLineNodes = nodeDocumentLines.SelectNodes(".//*[local-name()='DocumentLine']");
                var bFoundRetailDeliveryFeeItem = false;
                XmlNode feeLineNode = null;
                var lineNumber = 0;
                var warehouseCode = "";
                // One pass gathers three things: the last line whose ItemCode matches the fee item
                // ignoring case, the highest LineNum that parses as an integer, and the warehouse
                // of the first line shipping to a partner address in CO or MN.
                for (var i = 0; i < documentLineNodes.Count; i++)
                {
                    if (DataDIServer.GetNodeValue(documentLineNodes[i], "ItemCode").ToLower() == avataxSettings.RetailDeliveryFeeItem.ToLower())
                    {
                        bFoundRetailDeliveryFeeItem = true;
                        feeLineNode = documentLineNodes[i];
                    }
                    if (int.TryParse(DataDIServer.GetNodeValue(documentLineNodes[i], "LineNum"), out int compareLineNum))
                        if (compareLineNum > lineNumber) lineNumber = compareLineNum;
                    var shipType = DataDIServer.GetNodeValue(documentLineNodes[i], "U_VALRABEX_SHPTYPE");
                    var shipToCode = DataDIServer.GetNodeValue(documentLineNodes[i], "ShipToCode");
                    // Once a warehouse is found, the rest of the loop only checks item codes and
                    // line numbers.
                    if (!string.IsNullOrEmpty(warehouseCode) || shipType == null) continue;
                    switch (shipType.Trim().ToLower())
                    {
                        case "address":
                            {
                                if (!string.IsNullOrEmpty(shipToCode) && bp.BPAddresses.Where(x => x.AddressType == SapAddress.AddressTypeEnum.Shipping && x.AddressName == shipToCode).Count() > 0)
                                {
                                    var address = bp.BPAddresses.Where(x => x.AddressType == SapAddress.AddressTypeEnum.Shipping && x.AddressName == shipToCode).SingleOrDefault();
                                    // Here both states count whether or not their settings are
                                    // enabled.
                                    if (address.State.ToUpper() == "CO" || address.State.ToUpper() == "MN")
                                        warehouseCode = DataDIServer.GetNodeValue(documentLineNodes[i], "WarehouseCode");
                                }
                                break;
                            }
                    }
                }
                // With no qualifying line, the first document line's warehouse is used.
                if (string.IsNullOrEmpty(warehouseCode))
                    warehouseCode = DataDIServer.GetNodeValue(documentLineNodes[0], "WarehouseCode");

                // An existing fee line is given quantity 1, no discount, the Avatax tax code and a
                // zero total, but keeps its own LineNum and WarehouseCode.
                if (bFoundRetailDeliveryFeeItem)
                {
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "Quantity", "1");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "InventoryQuantity", "1");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "Factor1", "1");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "Factor2", "1");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "Factor3", "1");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "Factor4", "1");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "DiscountPercent", "0");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "LineType", "dlt_Regular");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "TaxCode", avataxSettings.AvataxTaxCode);
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "LineTotal", "0");

                }
                else
                {
                    // The new line is created in the DocumentLines namespace so it matches its
                    // sibling lines in the DI Server XML.
                    feeLineNode = xmlDoc.CreateElement("DocumentLine", nodeDocumentLines.NamespaceURI);
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "LineNum", (lineNumber + 1).ToString());
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "ItemCode", avataxSettings.RetailDeliveryFeeItem);
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "Quantity", "1");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "InventoryQuantity", "1");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "Factor1", "1");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "Factor2", "1");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "Factor3", "1");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "Factor4", "1");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "WarehouseCode", warehouseCode);
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "DiscountPercent", "0");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "LineType", "dlt_Regular");
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "TaxCode", avataxSettings.AvataxTaxCode);
                    DataDIServer.AppendChildNode(xmlDoc, feeLineNode, "LineTotal", "0");

                    nodeDocumentLines.AppendChild(feeLineNode);
                }
                result.SetSucceed(xmlDoc);
                return result;
            }
            catch (Exception exc)
            {
                Common.Log.Error(exc);
                result.SetFailed(exc);
                return result;
            }
        }
    }
}
