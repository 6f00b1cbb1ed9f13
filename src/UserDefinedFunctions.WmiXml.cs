/*
 * Runs a WMI select query against a scope with the given connection options and turns each
 * returned object into XML under a WMI root. Each object's MOF text is split into lines, and every
 * line holding '=' becomes one child element of a Data element. An exception stops the query and
 * appends error elements to the same root, after any Data already added, instead of propagating.
 */
using System;
using System.Data.SqlTypes;
using System.Management;
using System.Xml;
public partial class UserDefinedFunctions
{
    private static XmlDocument XMI(string scopeStr, string queryString,ConnectionOptions options)
    {
        XmlDocument doc = new XmlDocument();
        XmlElement wmi = doc.CreateElement("WMI");
        doc.AppendChild(wmi);
        try
        {
            
            ManagementScope scope = new ManagementScope(scopeStr, options);
            // Connecting explicitly makes a bad server name or rejected credentials fail here,
            // before any query runs, and land in the catch block.
            scope.Connect(); 
            SelectQuery query = new SelectQuery(queryString);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    XmlElement data = doc.CreateElement("Data");
                    string[] mofSeparators = new string[] { "\n","\t"};
                    // Splitting on newlines and tabs with empty entries dropped removes the
                    // indentation, leaving each property assignment as one entry.
                    string[] mofLines = queryObj.GetText(TextFormat.Mof).Split(mofSeparators, StringSplitOptions.RemoveEmptyEntries);
                    // The bound stops one short of the last entry, which is never examined.
                    for (int i = 0; i < mofLines.Length-1; i++)
                    {
                        // Only lines containing '=' are property assignments; a value keeps any '='
                        // and ';' in it.
                        if (mofLines[i].Split(new char[] { '=' }).Length > 1)
                        {
                            // For the entry Name = "abc"; the key becomes Name once spaces are
                            // removed, and the value becomes abc once quotes, outer whitespace and
                            // the trailing ';' are stripped, giving <Name>abc</Name>.
                            string[] keyValue = mofLines[i].Split(new char[] { '=' }, 2);
                            keyValue[1] = keyValue[1].Replace("\"", "");
                            keyValue[1] = keyValue[1].Trim().TrimEnd(';');
                            keyValue[0] = keyValue[0].Replace("\"", "");
                            keyValue[0] = keyValue[0].Replace(";", "");
                            keyValue[0] = keyValue[0].Replace(" ", "");
                            // A key that is not a valid XML name makes CreateElement throw, which
                            // ends the query through the catch block.
                            XmlElement newChild = doc.CreateElement(keyValue[0].Trim());
                            newChild.InnerText = keyValue[1].Trim();
                            data.AppendChild(newChild);
                        }
                    }
                    wmi.AppendChild(data);
                }
            }
        }
        catch (Exception E)
        {
            XmlElement ErrorMessage = doc.CreateElement("ErrorMessage");
            ErrorMessage.InnerText = E.Message;
            wmi.AppendChild(ErrorMessage);
            if (E is ManagementException)
            {
                ManagementException errObject =(ManagementException) E;
               
                // Each WMI-specific detail has its own try, so a failure reading one skips only
                // that element.
                try
                {
                    ErrorMessage = doc.CreateElement("WMIErrorCode");
                    ErrorMessage.InnerText = errObject.ErrorCode.ToString();
                    wmi.AppendChild(ErrorMessage);
                }
                catch(Exception)
                { }
                try
                {
                    ErrorMessage = doc.CreateElement("WMIErrorInfo");
                    ErrorMessage.InnerText = errObject.ErrorInformation.ToString();
                    wmi.AppendChild(ErrorMessage);
                }
                catch(Exception)
                { }
            }
            ErrorMessage = doc.CreateElement("Target");
            ErrorMessage.InnerText = E.TargetSite.ToString();
            wmi.AppendChild(ErrorMessage);
            ErrorMessage = doc.CreateElement("Exception");
            ErrorMessage.InnerText = E.ToString();
            wmi.AppendChild(ErrorMessage);
        }
        return doc;
    }

}
