/*
 * Loads an XML file once at construction and answers XPath queries for the text of single nodes,
 * returning an empty string when the file was missing, the path was empty, or no node matched.
 */
using System;
using System.IO;
using System.Xml;

namespace ModuleCommon
{
    public class XMLReader
    {
        private XmlDocument currentDocument;
        
        public XMLReader(string documentPath)
        {
            if (!String.IsNullOrEmpty(documentPath) && File.Exists(documentPath))
            {
                using (FileStream fs = new FileStream(documentPath, FileMode.Open))
                {
                    currentDocument = new XmlDocument();
                    // With no resolver, external resources such as DTDs that the file references
                    // are not fetched during Load.
                    currentDocument.XmlResolver = null;
                    currentDocument.Load(fs);
                }
            }
        }

        public string GetNodeText(string nodePath)
        {
            if (currentDocument != null && !String.IsNullOrEmpty(nodePath))
            {
                XmlNode nod = currentDocument.SelectSingleNode(nodePath);

                if (nod != null)
                {
                    if (!string.IsNullOrEmpty(nod.InnerText))
                        return nod.InnerText;
                    else
                        return "";
                }
            }

            return "";
        }
    }  
}
