// Does SQL Server's part and no more: calls the function that the first argument names with the
// rest as its arguments, as a T-SQL SELECT would, and prints the XML it returns.
using System;
using System.Data.SqlTypes;

static class Program
{
    static void Main(string[] args)
    {
        SqlXml result = args[0] == "GetWMI" ? UserDefinedFunctions.GetWMI(args[1], args[2], args[3], args[4])
            : args[0] == "GetWMIAuthority" ? UserDefinedFunctions.GetWMIAuthority(args[1], args[2], args[3], args[4], args[5])
            : throw new ArgumentException("No function " + args[0]);
        Console.WriteLine(result.Value);
    }
}
