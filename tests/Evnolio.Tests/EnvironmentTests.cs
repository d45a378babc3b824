/*
 * Checks how EvnolioConfigurationAliases.Resolve chooses between a canonical EVNOLIO_ variable and
 * its PARKSAFE_ alias, and which variables EvnolioProcessEnvironment.Harden removes or resets. The
 * tests change the process environment directly and do not restore it afterward.
 */
using System;
using System.IO;
using Xunit;

namespace Evnolio.Windows.Tests
{
    public class EnvironmentTests
    {
        [Fact]
        public void ResolvePrefersCanonicalAndRefusesConflicts()
        {
            // A value of a single space counts as unset, so the canonical "on" wins over the blank
            // alias here.
            Environment.SetEnvironmentVariable("EVNOLIO_TEST_MODE", "on");
            Environment.SetEnvironmentVariable("PARKSAFE_TEST_MODE", " ");
            Assert.Equal("on", EvnolioConfigurationAliases.Resolve("EVNOLIO_TEST_MODE", "PARKSAFE_TEST_MODE"));

            // With the canonical name blank, the alias value "legacy" is returned.
            Environment.SetEnvironmentVariable("EVNOLIO_TEST_MODE", " ");
            Environment.SetEnvironmentVariable("PARKSAFE_TEST_MODE", "legacy");
            Assert.Equal("legacy", EvnolioConfigurationAliases.Resolve("EVNOLIO_TEST_MODE", "PARKSAFE_TEST_MODE"));

            // "Legacy" and "legacy" differ only in case, yet Resolve throws, so two set values
            // must match exactly.
            Environment.SetEnvironmentVariable("EVNOLIO_TEST_MODE", "Legacy");
            Assert.Throws<InvalidOperationException>(() => EvnolioConfigurationAliases.Resolve("EVNOLIO_TEST_MODE", "PARKSAFE_TEST_MODE"));
            // A first name without the EVNOLIO_ prefix or a second name without the PARKSAFE_
            // prefix is rejected as an argument error.
            Assert.Throws<ArgumentException>(() => EvnolioConfigurationAliases.Resolve("TEST_MODE", "PARKSAFE_TEST_MODE"));
            Assert.Throws<ArgumentException>(() => EvnolioConfigurationAliases.Resolve("EVNOLIO_TEST_MODE", "TEST_MODE"));
        }

        // Harmless names only: a program the other tests start at the same time inherits them.
        [Fact]
        public void HardenClearsBlockedPrefixesInAnyCase()
        {
            Environment.SetEnvironmentVariable("cor_test_value", "1");
            Environment.SetEnvironmentVariable("AppDomain_Manager_Test", "manager");
            Environment.SetEnvironmentVariable("EVNOLIO_TEST_KEEP", "1");
            // PSModulePath is not removed like the prefixed names but reset, so the test only
            // checks that the value now ends in WindowsPowerShell\v1.0\Modules.
            Environment.SetEnvironmentVariable("PSModulePath", "injected");

            EvnolioProcessEnvironment.Harden();

            Assert.Null(Environment.GetEnvironmentVariable("cor_test_value"));
            Assert.Null(Environment.GetEnvironmentVariable("AppDomain_Manager_Test"));
            Assert.Equal("1", Environment.GetEnvironmentVariable("EVNOLIO_TEST_KEEP"));
            Assert.EndsWith(Path.Combine("WindowsPowerShell", "v1.0", "Modules"), Environment.GetEnvironmentVariable("PSModulePath"));
        }
    }
}
