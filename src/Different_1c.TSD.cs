/*
 * Exchanges goods tables with a data-collection terminal through a driver class reached via
 * Global.DllManger.ExecuteMethod, addressed by method name strings. Each operation runs the same
 * sequence: WriteParametsToUnits, "Open" (which yields the DeviceID stored in the shared DeviceID
 * field), the operation call, then "Close", and marks RezultCommand Ok only after that. Uploads
 * send either caller-supplied XML or XML built from DataCommand.GoodsTable. Downloads return the
 * terminal's XML either untouched or parsed into GoodsRecord entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace NordeTo
{
    partial class Different_1c: Unit1c
    {


        public override void UploadTable(Unit.DataCommand DataCommand, Unit.RezultCommandTSD RezultCommand)
        {

            // Called before "Open" in all three operations, so the driver is opened with whatever
            // it writes.
            WriteParametsToUnits();
            // A one-element array passed by ref so the driver can write the opened device's
            // identifier into Params[0], which is read back after the error check.
            dynamic[] Params = { "" };
            dynamic res = Global.DllManger.ExecuteMethod(DllClass, "Open", ref Params);
            if (CheckError(RezultCommand, res, "Ошибка открытия устройства")) { return; }

            DeviceID = Params[0];

            string str = "";


            // With IsXML the caller's XML goes to the driver unchanged, and GoodsTable and
            // FullLoad are not used.
            if (DataCommand.IsXML)
            {
                str = DataCommand.XML;
            }
            else
            {
                // Starts from a template with an empty Table root, so an empty GoodsTable still
                // produces a valid document with only the FullLoad attribute.
                StringReader Stream = new StringReader(@"<?xml version=""1.0"" encoding=""UTF-8""?><Table></Table>");
                StringWriter Writer = new StringWriter();
                var doc = new XmlDocument();
                doc.Load(Stream);
                XmlNode xnRoot = doc.DocumentElement;
                ((XmlElement)xnRoot).SetAttribute("FullLoad", XmlConvert.ToString(DataCommand.FullLoad));

                foreach (Unit.DataCommand.GoodsRecord Record in DataCommand.GoodsTable)
                {
                    XmlElement Node = doc.CreateElement("Record");
                    // BarCode is written for every record, while the text attributes below are
                    // left out when null or empty.
                    Node.SetAttribute("BarCode", Record.BarCode);
                    if (!(Record.Name == null || Record.Name == "")) { Node.SetAttribute("Name", Record.Name); }
                    if (!(Record.Article == null || Record.Article == "")) { Node.SetAttribute("Article", Record.Article); }
                    if (!(Record.UnitOfMeasurement == null || Record.UnitOfMeasurement == "")) { Node.SetAttribute("UnitOfMeasurement", Record.UnitOfMeasurement); }
                    if (!(Record.CharacteristicOfNomenclature == null || Record.CharacteristicOfNomenclature == "")) { Node.SetAttribute("CharacteristicOfNomenclature", Record.CharacteristicOfNomenclature); }
                    if (!(Record.SeriesOfNomenclature == null || Record.SeriesOfNomenclature == "")) { Node.SetAttribute("SeriesOfNomenclature", Record.SeriesOfNomenclature); }
                    if (!(Record.Quality == null || Record.Quality == "")) { Node.SetAttribute("Quality", Record.Quality); }
                    // Zero Price or Quantity is left out, so on the terminal side a zero value
                    // looks the same as an absent one.
                    if (!(Record.Price == 0)) { Node.SetAttribute("Price", XmlConvert.ToString(Record.Price)); }
                    if (!(Record.Quantity == 0)) { Node.SetAttribute("Quantity", XmlConvert.ToString(Record.Quantity)); }
                    xnRoot.AppendChild(Node);
                }

                // Saving through a StringWriter labels the declaration with its UTF-16 encoding;
                // the Replace below puts back the UTF-8 label that the template declared.
                doc.Save(Writer);
                str = Writer.ToString();
                str = str.Replace("utf-16", "UTF-8");

            }

            // PackageStatus is passed through untouched alongside the device and the serialized
            // table.
            var Param = new Dictionary<string, object>
            {
                { "DeviceID", DeviceID },
                { "GoodsTable", str },
                { "PackageStatus", DataCommand.PackageStatus },
            };

            res = Global.DllManger.ExecuteMethod(DllClass, "UploadTable", Param);
            // When the driver reports an error, CheckError closes this DeviceID and the method
            // returns here.
            if (CheckError(RezultCommand, res, "Ошибка выгрузки данных в терминал")) { return; }

            // Reached only when the upload succeeded; the result of "Close" is not checked.
            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);

            RezultCommand.Status = Unit.ExecuteStatus.Ok;

        }


        [System.Reflection.Obfuscation(Feature = "virtualization", Exclude = false)]
        public override void DownloadTable(Unit.DataCommand DataCommand, Unit.RezultCommandTSD RezultCommand)
        {

            // Same Open sequence as the upload, and the DeviceID field is overwritten with the new
            // identifier.
            WriteParametsToUnits();
            dynamic[] Params = { "" };
            dynamic res = Global.DllManger.ExecuteMethod(DllClass, "Open", ref Params);
            if (CheckError(RezultCommand, res, "Ошибка открытия устройства")) { return; }
            DeviceID = Params[0];

            // The empty "DownloadTable" entry is an output slot: after the call its value is read
            // back as the table XML.
            Dictionary<string, dynamic> Param = new Dictionary<string, dynamic>
            {
                { "DeviceID", DeviceID },
                { "DownloadTable", "" },
            };

            res = Global.DllManger.ExecuteMethod(DllClass, "DownloadTable", Param);
            if (CheckError(RezultCommand, res, "Ошибка загрузки данных из терминала")) { return; }

            string TableXml = Param["DownloadTable"];
            // In XML mode the terminal's text is returned as is, without being parsed.
            if (DataCommand.IsXML)
            {
                RezultCommand.IsXML = true;
                RezultCommand.XML = TableXml;
            }
            else
            {
                XmlDocument doc = new XmlDocument();
                // LoadXml throws on malformed text, and nothing here catches it, so the device is
                // not closed in that case.
                doc.LoadXml(TableXml);
                XmlElement xnRoot = (XmlElement)doc.DocumentElement;

                Int32 RecordCount = 0;
                // First pass counts only element children, skipping whitespace and comment nodes,
                // so the array is sized exactly; for example, three Record elements separated by
                // line breaks give RecordCount 3.
                for (Int32 i = 0; i < xnRoot.ChildNodes.Count; i++)
                {
                    if (xnRoot.ChildNodes[i].NodeType == XmlNodeType.Element)
                    {
                        RecordCount++;
                    }
                }

                RezultCommand.GoodsTable = new Unit.RezultCommandTSD.GoodsRecord[RecordCount];

                Int32 iR = 0;
                for (Int32 i = 0; i < xnRoot.ChildNodes.Count; i++)
                {
                    if (xnRoot.ChildNodes[i].NodeType == XmlNodeType.Element)
                    {
                        XmlElement el = (XmlElement)xnRoot.ChildNodes[i];

                        Unit.RezultCommandTSD.GoodsRecord Record = new Unit.RezultCommandTSD.GoodsRecord();
                        // Only BarCode and Quantity are copied, and other attributes are ignored;
                        // a missing attribute leaves that field at its default.
                        if (el.Attributes != null)
                            foreach (XmlAttribute attr in el.Attributes)
                                if (attr.Name == "BarCode")
                                {
                                    Record.BarCode = attr.Value;
                                }
                                else if (attr.Name == "Quantity")
                                {
                                    // Quantity is stored as the raw attribute string, without
                                    // numeric conversion.
                                    Record.Quantity = attr.Value;
                                }

                        RezultCommand.GoodsTable[iR] = Record;
                        iR++;
                    }
                }
            }

            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            // PostCheck runs after the device is closed and before the status is set to Ok.
            ComDevice.PostCheck(RezultCommand, this, false, false, false);
            RezultCommand.Status = Unit.ExecuteStatus.Ok;

        }


        /// <summary>
        /// Clears the terminal's memory. It follows the same Open, operation, Close pattern, and on
        /// an error CheckError closes the device here too.
        /// </summary>
        public override void ClearTable(Unit.DataCommand DataCommand, Unit.RezultCommandTSD RezultCommand)
        {

            WriteParametsToUnits();
            dynamic[] Params = { "" };
            dynamic res = Global.DllManger.ExecuteMethod(DllClass, "Open", ref Params);
            if (CheckError(RezultCommand, res, "Ошибка открытия устройства")) { return; }
            DeviceID = Params[0];


            Dictionary<string, object> Param = new Dictionary<string, object>
            {
                { "DeviceID", DeviceID },
            };

            res = Global.DllManger.ExecuteMethod(DllClass, "ClearTable", Param);
            // On failure the method returns before "Close", relying on CheckError as described
            // above.
            if (CheckError(RezultCommand, res, "Ошибка очисти ТСД")) { return; }


            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }
    }
}
