/*
 * Tests call GetWMI and GetWMIAuthority against the MOF repository in the wmi folder beside the
 * test binaries, which the static constructor names in WMI_REPOSITORY before any test runs. Each
 * result is parsed as XML: successful queries are read from their Data elements, and failures are
 * checked by the names and order of their child elements.
 */
using System;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class UserDefinedFunctionsTests
{
    private const string Cimv2 = @"\\SRV1\root\cimv2";

    static UserDefinedFunctionsTests()
    {
        Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi"));
    }

    /// <summary>
    /// Joins the named children of each Data element with "|", so Name Spooler and State Running
    /// give "Spooler|Running"; a property missing from a row makes Element return null and throws.
    /// </summary>
    private static string[] Rows(SqlXml result, params string[] properties)
    {
        return XElement.Parse(result.Value).Elements("Data")
            .Select(data => string.Join("|", properties.Select(property => data.Element(property).Value))).ToArray();
    }

    [Fact]
    public void GetWMI_SplitsDomainNameAndPassesPlainNameUnchanged()
    {
        // With no authority the stub's account check compares domain and user separately, so
        // CORP\jsmith must match a CORP line, and wmiuser, having no backslash, only a line with
        // no domain.
        Assert.Equal(new[] { "Spooler|Running", "W32Time|Stopped" },
            Rows(UserDefinedFunctions.GetWMI(Cimv2, @"CORP\jsmith", "Summer2026", "SELECT Name, State FROM Win32_Service"), "Name", "State"));
        Assert.Equal(new[] { "Microsoft Windows Server 2019 Standard|87|Print server; site=B2" },
            Rows(UserDefinedFunctions.GetWMI(Cimv2, "wmiuser", "Winter2026", "SELECT * FROM Win32_OperatingSystem"), "Caption", "NumberOfProcesses", "Description"));
    }

    [Fact]
    public void GetWMIAuthority_UsesTheGivenAuthority()
    {
        // The stub strips ntlmdomain: from the authority, so jsmith with CORP must match the same
        // CORP\jsmith account line as the first test.
        Assert.Equal(new[] { "Windows Time|Manual" },
            Rows(UserDefinedFunctions.GetWMIAuthority(Cimv2, "ntlmdomain:CORP", "jsmith", "Summer2026",
                "SELECT * FROM Win32_Service WHERE Name = 'W32Time'"), "DisplayName", "StartMode"));
    }

    [Fact]
    public void NullUsername_WithoutWindowsIdentity_ComesBackAsError()
    {
        // Here, as for a SQL Server login, SqlContext.WindowsIdentity is null.
        foreach (SqlXml result in new[] { UserDefinedFunctions.GetWMI(Cimv2, null, null, "SELECT * FROM Win32_Service"),
            UserDefinedFunctions.GetWMIAuthority(Cimv2, null, null, null, "SELECT * FROM Win32_Service") })
        {
            Assert.Equal("No Windows identity to impersonate.", XElement.Parse(result.Value).Element("ErrorMessage").Value);
        }
    }

    /// <summary>
    /// In order, the rows give a wrong password, a server folder that does not exist, a class with
    /// no instances, and a SELECT with no property list.
    /// </summary>
    [Theory]
    [InlineData(Cimv2, "wrong", "SELECT * FROM Win32_Service", "Access is denied.", null)]
    [InlineData(@"\\SRV9\root\cimv2", "Summer2026", "SELECT * FROM Win32_Service", "The RPC server is unavailable.", null)]
    [InlineData(Cimv2, "Summer2026", "SELECT * FROM Win32_Printer", "Invalid class", "InvalidClass")]
    [InlineData(Cimv2, "Summer2026", "SELECT FROM Win32_Service", "Invalid query", "InvalidQuery")]
    public void Failures_ComeBackAsErrorElements(string server, string password, string query, string message, string wmiErrorCode)
    {
        XElement wmi = XElement.Parse(UserDefinedFunctions.GetWMI(server, @"CORP\jsmith", password, query).Value);

        // Only failures raised as ManagementException add WMIErrorCode and WMIErrorInfo, which is
        // why the first two rows expect three elements.
        Assert.Equal(wmiErrorCode == null ? new[] { "ErrorMessage", "Target", "Exception" }
            : new[] { "ErrorMessage", "WMIErrorCode", "WMIErrorInfo", "Target", "Exception" },
            wmi.Elements().Select(element => element.Name.LocalName));
        Assert.Equal(message, wmi.Element("ErrorMessage").Value);
        // Casting a missing element to string gives null, which matches the null code in the rows
        // that expect no WMIErrorCode.
        Assert.Equal(wmiErrorCode, (string)wmi.Element("WMIErrorCode"));
        Assert.Contains(message, wmi.Element("Exception").Value);
    }
}
