/*
 * Two SQL CLR functions run a WMI query and return the result as SqlXml. With a null username each
 * impersonates the caller's Windows identity; otherwise they pass explicit credentials,
 * GetWMIAuthority with a caller-given authority and GetWMI with an NTLM domain taken from a
 * Domain\User name. Both then call XMI and wrap its document in SqlXml before undoing any
 * impersonation.
 */
using System;
using System.Data.SqlTypes;
using System.Management;
using System.Xml;
using Microsoft.SqlServer.Server;

public partial class UserDefinedFunctions
{
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlXml GetWMIAuthority(string servername, string Authority, string username, string password, string queryString)
    {
        XmlDocument wmiXML = new XmlDocument();
        System.Security.Principal.WindowsImpersonationContext impersonationContext = null;
        ConnectionOptions Connect_Options = new ConnectionOptions();
        if (username == null)
        {
            // Returning here comes before any impersonation starts, so nothing has to be undone.
            if (SqlContext.WindowsIdentity == null) { return NoWindowsIdentity(); }
            // Impersonation stays active through XMI, so the connection and query run as the
            // calling Windows user.
            impersonationContext = SqlContext.WindowsIdentity.Impersonate();
            Connect_Options.EnablePrivileges = true;
            Connect_Options.Impersonation = ImpersonationLevel.Impersonate;
        }
        else
        {
            // The authority string is passed through unchanged.
            Connect_Options.Authority = Authority;
            Connect_Options.EnablePrivileges = true;
            Connect_Options.Username = username;
            Connect_Options.Password = password;
        }

        wmiXML = XMI(servername, queryString, Connect_Options);
        XmlNodeReader xreader = new XmlNodeReader(wmiXML);
        using (xreader)
        {
            SqlXml SqlXML = new SqlXml(xreader);

            // Undo runs after the result is built, restoring the original identity before
            // returning to SQL Server.
            if (impersonationContext != null) { impersonationContext.Undo(); }
            return SqlXML;
        }
    }

    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlXml GetWMI(string servername, string username, string password, string queryString)
    {
        XmlDocument wmiXML = new XmlDocument();
        System.Security.Principal.WindowsImpersonationContext impersonationContext = null;
        ConnectionOptions Connect_Options = new ConnectionOptions();
        if (username == null)
        {
            if (SqlContext.WindowsIdentity == null) { return NoWindowsIdentity(); }
            impersonationContext = SqlContext.WindowsIdentity.Impersonate();
            Connect_Options.EnablePrivileges = true;
            Connect_Options.Impersonation = ImpersonationLevel.Impersonate;
        }
        else
        {
            string[] separator = new string[] { "\\" };
            if (username.Split(separator, StringSplitOptions.RemoveEmptyEntries).Length > 1) // SQL幫定義好分隔方式是 Domain\Username
            { 
                // For CORP\alice the authority becomes ntlmdomain:CORP and the username alice;
                // a\b\c drops c, and \alice yields one entry, so no authority is set and the
                // username keeps its backslash.
                string NTLMDomain = "ntlmdomain:" + username.Split(separator, StringSplitOptions.RemoveEmptyEntries)[0];
                username = username.Split(separator, StringSplitOptions.RemoveEmptyEntries)[1];

                Connect_Options.Authority = NTLMDomain;

            }
            
            
            Connect_Options.EnablePrivileges = true;
            Connect_Options.Username = username;
            Connect_Options.Password = password;
        }

        wmiXML = XMI(servername, queryString, Connect_Options);
        XmlNodeReader xreader = new XmlNodeReader(wmiXML);
        using (xreader)
        {
            SqlXml SqlXML = new SqlXml(xreader);

            if (impersonationContext != null) { impersonationContext.Undo(); }
            return SqlXML;
        }
    }

    // A SQL Server login has no Windows identity to impersonate: nothing is queried.
    private static SqlXml NoWindowsIdentity()
    {
        XmlDocument doc = new XmlDocument();
        // Uses the same WMI and ErrorMessage element shape that XMI produces for errors.
        doc.LoadXml("<WMI><ErrorMessage>No Windows identity to impersonate.</ErrorMessage></WMI>");
        return new SqlXml(new XmlNodeReader(doc));
    }
}
