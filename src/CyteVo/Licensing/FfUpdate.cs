/*
 * Sends a version query through FfGate.Ask and logs a notice only when the reply's version and the
 * running version both parse and the reply is strictly newer.
 */
using System;
using GalroRen;

namespace CyteVo.Licensing
{
    // The update notice: asks the licence server for the product's newest version.
    internal static class FfUpdate
    {
        internal static void Check(int productCode, string driverName, string version)
        {
            var reply = MiniJson.AsObject(MiniJson.Parse(FfGate.Ask("version?product=" + productCode + "&driver=" + Uri.EscapeDataString(driverName))));
            Version newest, running;
            // A reply that isn't JSON, or has no version string, ends up as an empty string here
            // and fails TryParse, so nothing is logged.
            if (Version.TryParse(MiniJson.GetString(reply, "version") ?? "", out newest) && Version.TryParse(version, out running) && newest > running)
                FfLog.Write(productCode, driverName, "Update available: version " + newest + " (running " + version + ")");
        }
    }
}
