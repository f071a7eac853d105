/*
 * Parses the given XML text into a document and takes its root element.
 */
using System.Xml;
using System.Xml.Serialization;

namespace NordeTo
{
    public class MyXmlSer
    {
        public static void ReadObject(string XmlText, object Obj)
        {
            XmlDocument XmlDoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities.
            XmlDoc.XmlResolver = null;
            XmlDoc.LoadXml(XmlText);
            XmlElement XmlRoot = (XmlElement)XmlDoc.DocumentElement;


        }
    }
}
