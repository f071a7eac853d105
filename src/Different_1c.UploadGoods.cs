/*
 * Sends a goods list to a device through an external library: it opens the device, builds or takes
 * an XML goods table, uploads it with the device ID and package status, then closes the device and
 * marks the command Ok. If the command already carries XML, that text is sent unchanged. Otherwise
 * each goods object becomes a Record element, with one attribute per public field. Later steps run
 * only when CheckError reports no error for the previous call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using static NordeTo.Unit;

namespace NordeTo
{
    internal partial class Different_1c : Unit1c
    {
        public override void UploadGoods(Unit.DataCommand DataCommand, Unit.RezultCommand RezultCommand)
        {
            WriteParametsToUnits();
            object[] outStructure = new object[] { "" };
            // Open returns the device ID through the by-ref array, so the array needs one slot
            // before the call.
            var result = Global.DllManger.ExecuteMethod(DllClass, "Open", ref outStructure);
            if (!CheckError(result, RezultCommand, "Ошибка открытия устройства"))
            {
                DeviceID = (string)outStructure[0];
                string goodsTable = "";
                if (DataCommand.IsXML)
                {
                    goodsTable = DataCommand.XML;
                }
                else
                {
                    // The table starts as an empty Table root that Record elements are appended
                    // to.
                    var stringReader = new StringReader("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Table></Table>");
                    var stringWriter = new StringWriter();
                    var xmlDocument = new XmlDocument();
                    xmlDocument.Load(stringReader);
                    var documentElement = xmlDocument.DocumentElement;
                    foreach (var good in DataCommand.UploadGoods)
                    {
                        var xmlElement = xmlDocument.CreateElement("Record");
                        var allFields = good.GetType().GetFields();
                        foreach (var fieldInfo in allFields)
                        {
                            dynamic value = fieldInfo.GetValue(good);
                            // Null, zero, empty and false values get no attribute. For example,
                            // Price = 0 is omitted, while Name = "Milk" gives Name="Milk".
                            if (value != null && value.ToString() != "0" && value.ToString() != "" && value.ToString() != "False")
                            {
                                if (value.GetType() != typeof(string))
                                {
                                    // With dynamic, the XmlConvert overload is chosen by the
                                    // runtime type, so numbers and booleans are written in XML
                                    // form, such as 12.5 as "12.5" and true as "true".
                                    xmlElement.SetAttribute(fieldInfo.Name, XmlConvert.ToString(value));
                                }
                                else
                                {
                                    xmlElement.SetAttribute(fieldInfo.Name, value);
                                }
                            }
                        }
                        documentElement.AppendChild(xmlElement);
                    }
                    xmlDocument.Save(stringWriter);
                    goodsTable = stringWriter.ToString();
                    // A StringWriter reports UTF-16, so the saved declaration says utf-16. It is
                    // relabelled to UTF-8.
                    goodsTable = goodsTable.Replace("utf-16", "UTF-8");
                }
                var writingDictionary = new Dictionary<string, object>
                {
                    { "DeviceID", DeviceID },
                    { "GoodsTable", goodsTable },
                    { "PackageStatus", DataCommand.PackageStatus }
                };
                result = Global.DllManger.ExecuteMethod(DllClass, "UploadGoods", writingDictionary);
                if (!CheckError(result, RezultCommand, "Ошибка выгрузки данных в терминал"))
                {
                    // After a failed upload CheckError has closed the device; after a successful
                    // one it is closed here.
                    Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
                    RezultCommand.Status = ExecuteStatus.Ok;
                }
            }
        }
    }
}
