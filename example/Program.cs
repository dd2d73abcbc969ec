using System;
using HTTPWebResponse;

namespace HTTPWebResponseExample
{
    /// <summary>
    /// Plays a caller of the library: fetches the URL given as the first argument with the method
    /// given as the second, and prints what each method of HTTPWebInterface returns.
    /// </summary>
    public class clsProgram
    {
        public static int Main(string[] strArgs)
        {
            if (strArgs.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- URL METHOD");
                return 2;
            }

            HTTPWebInterface objHTTPWeb = new clsHTTPWebResponse();
            Console.WriteLine(objHTTPWeb.GetHTTPResponse(strArgs[0], strArgs[1]));
            Console.WriteLine(objHTTPWeb.GetHTTPResponseString(strArgs[0], strArgs[1]));
            return 0;
        }
    }
}
