/*
 * Checks that the debugLogging setting in the configuration file decides whether the connector
 * writes its "Debug: CapURL:" line to standard error. The helper runs Init and a capabilities
 * request with standard error redirected to a buffer. It stores the captured text as AppDomain
 * data named "log", because a callback run through DoCallBack in another domain cannot return a
 * value. The test runs the helper once in the current domain, then in a new domain whose
 * configuration is a copy with debugLogging switched from false to true.
 */
using System;
using System.IO;
using Xunit;

namespace JalviTo.Tests
{
    /// <summary>
    /// Job 11: the debugLogging setting turns logic logging on.
    /// </summary>
    public class DebugLoggingTests
    {
        /// <summary>
        /// Initialises a connection and logs a request's address, as the connector does; keeps
        /// what went to standard error.
        /// </summary>
        private static void initAndRequest()
        {
            TextWriter stderr = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                new QvLanvozaAnalyticsConnection().Init();
                Utils.capabilitiesRequest("http://localhost:" + TestServer.FreePort(), false);
            }
            finally
            {
                // Restored in finally, so a failing request cannot leave standard error pointing
                // at the buffer for later tests.
                Console.SetError(stderr);
            }
            AppDomain.CurrentDomain.SetData("log", log.ToString());
        }

        [Fact]
        public void DebugLinesAreLoggedOnlyWhenTheSettingIsTrue()
        {
            initAndRequest();
            Assert.DoesNotContain("CapURL:", (string)AppDomain.CurrentDomain.GetData("log"));

            string config = Path.GetTempFileName();
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("key=\"debugLogging\" value=\"false\"", "key=\"debugLogging\" value=\"true\""));
            AppDomain debugging = AppDomain.CreateDomain("debugLogging", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                debugging.DoCallBack(initAndRequest);
                Assert.Contains("Debug: CapURL:", (string)debugging.GetData("log"));
            }
            finally
            {
                AppDomain.Unload(debugging);
                File.Delete(config);
            }
        }
    }
}
