/*
 * Calls the landscape processor from managed code: one load gives an entry count, then each index
 * is queried with pinned byte buffers that receive zero-terminated ASCII fields or an error text.
 */
using System;
using System.Text;
using CrtImplementationDetails;
using SAP.Middleware.Connector;

namespace Example
{
    // Does the native caller's part: loads the landscape and prints each entry's connection parameters.
    internal static class Program
    {
        private static unsafe int Main()
        {
            // Per the uninitializer test, handlers run when their domain unloads, not when they
            // are registered, so this message prints after the entries.
            ModuleUninitializer._ModuleUninitializer.AddHandler((sender, e) => Console.WriteLine("Cleanup handler ran."));

            StringBuilder root = new StringBuilder();
            // A return of -1 means failure and leaves the message in root; otherwise root receives
            // the located landscape file's path.
            int count = SAPUILandscapeXMLProcessor.loadConfig("Software\\", root);
            if (count == -1)
            {
                Console.WriteLine(root);
                return 1;
            }
            Console.WriteLine(count + " entries in " + root);

            for (int index = 0; index < count; index++)
            {
                // Each field is cut to fit its buffer with a terminating zero; a 1500-character
                // name, for instance, comes back as 1023 characters.
                byte[] name = new byte[1024], host = new byte[1024], sysNo = new byte[16], group = new byte[16];
                byte[] router = new byte[1024], codepage = new byte[5], sncQop = new byte[2], sncName = new byte[256];
                byte[] sncMode = new byte[2], sncNoSSO = new byte[2], error = new byte[4096];
                int result;
                // Pinning keeps the arrays from moving while the processor writes through the raw
                // pointers.
                fixed (byte* pName = name, pHost = host, pSysNo = sysNo, pGroup = group, pRouter = router, pCodepage = codepage,
                    pSncQop = sncQop, pSncName = sncName, pSncMode = sncMode, pSncNoSSO = sncNoSSO, pError = error)
                {
                    result = SAPUILandscapeXMLProcessor.getIniValues(index, pName, pHost, pSysNo, pGroup, pRouter, pCodepage,
                        pSncQop, pSncName, pSncMode, pSncNoSSO, pError);
                }
                // On -1 only the error buffer is printed, and the loop goes on with the next
                // index.
                if (result == -1)
                {
                    Console.WriteLine(index + ": " + Text(error));
                    continue;
                }
                Console.WriteLine(index + ": " + Text(name) + " host=" + Text(host) + " sysnr/service=" + Text(sysNo) +
                    " group=" + Text(group) + " router=" + Text(router) + " codepage=" + Text(codepage) +
                    " snc_qop=" + Text(sncQop) + " snc_partnername=" + Text(sncName) + " snc_mode=" + Text(sncMode) +
                    " snc_sso=" + Text(sncNoSSO));
            }
            return 0;
        }

        /// <summary>
        /// Decodes up to the first zero byte, where the processor ends each field.
        /// </summary>
        private static string Text(byte[] buffer)
        {
            return Encoding.ASCII.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
        }
    }
}
