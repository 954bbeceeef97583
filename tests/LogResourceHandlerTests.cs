/*
 * Registers the log messages and writes two site-analytics audit entries, one enabling and
 * granted, one disabling for 4 hours and denied, then finds both in the host's in-memory log.
 */
using System;
using System.Linq;
using VideoOS.Platform;
using Xunit;

namespace FenriTix.Background.Tests
{
    public class LogResourceHandlerTests
    {
        [Fact]
        public void AuditEntriesForSiteAnalyticsAreWrittenFilledWithTheirResults()
        {
            // A fresh site name picks out this test's lines from the shared log singleton that
            // other tests also write to.
            string site = "Site " + Guid.NewGuid();

            LogResourceHandler.RegisterMyMessages();
            LogResourceHandler.AuditLogSiteAnalytics(true, site, true, 3, "S-1-5-21-100");
            LogResourceHandler.AuditLogSiteAnalytics(false, site, false, 4, "S-1-5-21-200");

            string[] lines = EnvironmentManager.Instance.LogLines.Where(line => line.Contains(site)).ToArray();
            Assert.Equal(2, lines.Length);
            Assert.Contains("Enable site analytics, site:" + site + ", user:S-1-5-21-100,", lines[0]);
            Assert.EndsWith("result:Granted", lines[0]);
            Assert.Contains("Disable site analytics (4 hour/s), site:" + site + ", user:S-1-5-21-200,", lines[1]);
            Assert.EndsWith("result:Denied", lines[1]);
        }
    }
}
