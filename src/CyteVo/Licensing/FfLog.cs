using System;

namespace CyteVo.Licensing
{
    // The usage log: one line on standard output that names the driver.
    internal static class FfLog
    {
        // Never throws, since its callers don't guard it.
        internal static void Write(int productCode, string driverName, string message)
        {
            try { Console.WriteLine(driverName + " (product " + productCode + "): " + message); }
            catch (Exception) { }
        }
    }
}
