/*
 * Checks that cleanup handlers registered inside a separate application domain wait for that
 * domain's unload and then run newest first, using a temp file as their shared log.
 */
using System;
using System.IO;
using CrtImplementationDetails;
using Xunit;

namespace Connector.Tests
{
    public class ModuleUninitializerTests
    {
        [Fact]
        public void HandlersRunNewestFirstWhenTheirDomainUnloads()
        {
            string log = Path.GetTempFileName();
            AppDomain domain = AppDomain.CreateDomain("cleanup", null, AppDomain.CurrentDomain.SetupInformation);
            // The callback runs in the other domain and is a static method with no captured state,
            // so the log path travels as domain data.
            domain.SetData("log", log);
            domain.DoCallBack(AddHandlers);
            Assert.Equal("", File.ReadAllText(log));

            AppDomain.Unload(domain);

            Assert.Equal("second first ", File.ReadAllText(log));
            File.Delete(log);
        }

        private static void AddHandlers()
        {
            string log = (string)AppDomain.CurrentDomain.GetData("log");
            ModuleUninitializer._ModuleUninitializer.AddHandler((sender, e) => File.AppendAllText(log, "first "));
            ModuleUninitializer._ModuleUninitializer.AddHandler((sender, e) => File.AppendAllText(log, "second "));
        }
    }
}
