/*
 * Builds a label package and sends it to a printer through methods called by name on DllClass via
 * Global.DllManger. Open, PrintLabels and Close must run in that order, because the device id that
 * Open returns is needed by the other two. The package is the caller's own XML when
 * DataCommand.IsXML is set. Otherwise it is generated from LabelFormattings and Labels. The id is
 * kept in the DeviceID member.
 */
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System;

namespace NordeTo
{
    partial class Different_1c
    {
        /// <summary>
        /// Opens the device, uploads one label package and closes the device. A failed Open or a
        /// failed upload returns early with the error set on RezultCommand, and in both cases
        /// CheckError calls Close.
        /// </summary>
        public override void PrintLabels(Unit.DataCommand DataCommand, Unit.RezultCommand RezultCommand)
        {
            WriteParametsToUnits();
            
            // Open receives this one-slot array by ref and writes the device id into slot 0, which
            // is read only after the error check passes.
            dynamic[] ParmMass = new dynamic[1]{""};
            dynamic Rez = Global.DllManger.ExecuteMethod(DllClass, "Open", ref ParmMass);
            
            if (CheckError(Rez, RezultCommand, "Ошибка открытия устройства"))
                return;
            
            DeviceID = (string)ParmMass[0];
            
            string LabelsTable = "";
            
            // Caller-supplied XML is forwarded unchanged and skips all the building below.
            if (DataCommand.IsXML)
                LabelsTable = DataCommand.XML;
            else
            {
                // The document starts as an empty Data root. Formatting and then Labels are
                // appended to it, each only when its source is non-null.
                StringReader sr = new StringReader("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Data></Data>");
                StringWriter sw = new StringWriter();
                
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(sr);
                
                XmlNode oRootNode = xDoc.DocumentElement;
                
                if (DataCommand.LabelFormattings !=null)
                {
                    XmlElement oElementF = xDoc.CreateElement("Formatting");
                    // XmlConvert formats the numbers culture-invariantly, so the decimal separator
                    // does not depend on the machine's locale.
                    oElementF.SetAttribute("Width", XmlConvert.ToString(DataCommand.LabelFormattings.Width));
                    oElementF.SetAttribute("Height", XmlConvert.ToString(DataCommand.LabelFormattings.Height));
                    
                    // Each formatting field becomes an element named after its Type value. Its
                    // attributes are copied from the field object's public fields by reflection.
                    foreach (DataCommand.Formattings.Field Field in DataCommand.LabelFormattings.Fields)
                    {
                        XmlElement oElementFs = xDoc.CreateElement(Field.Type);
                        
                        // GetFields() returns public fields only, so values held in properties
                        // never become attributes.
                        System.Reflection.FieldInfo[] fields = Field.GetType().GetFields();
                        
                        foreach(System.Reflection.FieldInfo fi in fields)
                        {
                            String StrParam = fi.Name;
                            
                            // Type is skipped because it already serves as the element name.
                            if (StrParam.ToUpper() == "Type".ToUpper())
                                continue;
                            
                            // TypeBarCode is renamed to a Type attribute, and only on Barcode
                            // elements. A Barcode field therefore yields <Barcode Type="...">
                            // while other elements drop it.
                            if (StrParam.ToUpper() == "TypeBarCode".ToUpper())
                            {
                                if (Field.Type.ToUpper() != "Barcode".ToUpper())
                                    continue;
                                
                                StrParam = "Type";
                            }
                            
                            // All name checks compare upper-cased strings, so matching ignores
                            // case in both the field names and the Type value.
                            if ((StrParam.ToUpper() == "PrintHRI".ToUpper() || StrParam.ToUpper() == "CheckSymbol".ToUpper())
                                && Field.Type.ToUpper() != "Barcode".ToUpper())
                                continue;
                            
                            // Border settings and Multiline are left off barcodes, and
                            // Align/VAlign below are kept only for Text.
                            if ((StrParam.ToUpper() == "Border".ToUpper() || StrParam.ToUpper() == "BorderWidth".ToUpper()
                                 || StrParam.ToUpper() == "BorderStyle".ToUpper() || StrParam.ToUpper() == "Multiline".ToUpper())
                                && Field.Type.ToUpper() == "Barcode".ToUpper())
                                continue;
                            
                            if ((StrParam.ToUpper() == "Align".ToUpper() || StrParam.ToUpper() == "VAlign".ToUpper())
                                && Field.Type.ToUpper() != "Text".ToUpper())
                                continue;
                            
                            dynamic Atr = fi.GetValue(Field);
                            
                            // Null, "0", empty and "False" values are omitted, so unset numbers
                            // and false flags write no attribute. For example, a Border of 0
                            // produces nothing.
                            if (Atr != null && Atr.ToString() != "0" && Atr.ToString() != "" && Atr.ToString() != "False")
                            {
                                // Strings are set as they are. Other values go through XmlConvert,
                                // whose overload is chosen from the value's runtime type by
                                // dynamic dispatch, so true becomes "true".
                                if (Atr.GetType() == typeof(string))
                                    oElementFs.SetAttribute(StrParam, Atr);
                                else
                                    oElementFs.SetAttribute(StrParam, XmlConvert.ToString(Atr));
                            }
                        }
                        
                        oElementF.AppendChild(oElementFs);
                    }
                    
                    oRootNode.AppendChild(oElementF);
                }

                if (DataCommand.Labels !=null)
                {
                    XmlElement oElementL = xDoc.CreateElement("Labels");
                    
                    foreach (DataCommand.Label Label in DataCommand.Labels)
                    {
                        XmlElement oElementLs = xDoc.CreateElement("Label");
                        
                        // A zero Quantity writes no attribute.
                        if (Label.Quantity != 0)
                            oElementLs.SetAttribute("Quantity", XmlConvert.ToString(Label.Quantity));
                        
                        foreach (DataCommand.Label.Field Field in Label.Fields)
                        {
                            // Each label field becomes a Record whose FieldName and Value
                            // attributes carry the data for that label.
                            XmlElement oElementLf = xDoc.CreateElement("Record");
                            
                            oElementLf.SetAttribute("FieldName", Field.FieldName);
                            oElementLf.SetAttribute("Value", Field.Value);
                            
                            oElementLs.AppendChild(oElementLf);
                        }
                        
                        oElementL.AppendChild(oElementLs);
                    }
                    
                    oRootNode.AppendChild(oElementL);
                }
                
                xDoc.Save(sw);
                
                LabelsTable = sw.ToString();
            }
            
            // These keys name the parameters of the DLL's PrintLabels method, so they must match
            // it exactly.
            Dictionary<string, object> param = new Dictionary<string, object>()
            {
                { "DeviceID", DeviceID },
                { "LabelsTable", LabelsTable },
                { "PackageStatus", DataCommand.PackageStatus}
            };
            
            Rez = Global.DllManger.ExecuteMethod(DllClass, "PrintLabels", param);
            
            if (CheckError(Rez, RezultCommand, "Ошибка выгрузки данных в принтер этикеток"))
                return;
            
            // Close is reached only on success, and its result is not checked before Status is set
            // to Ok.
            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }
    }
}
