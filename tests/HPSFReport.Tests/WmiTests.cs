/*
 * Checks HPSFApp's machine fields, read from values under HKLM\HARDWARE\WMI: OSVersion,
 * ProductNumber, IsHPMachine and ProductLineCode. The in-process tests write values through
 * Microsoft.Win32.Registry into the registry InProcess sets up, then read the property again.
 * Sandbox.Dispose deletes the HARDWARE and Software trees afterwards. A last test sets the same
 * values in a sandbox and checks that a full run's report carries them.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace HPSFReport.Tests
{
    /// <summary>The report's machine fields, computed by HPSFApp from WMI (its stand-in reads HKLM\HARDWARE\WMI).</summary>
    public class WmiTests
    {
        const string OS = @"HARDWARE\WMI\Win32_OperatingSystem", Product = @"HARDWARE\WMI\Win32_ComputerSystemProduct";
        const string System = @"HARDWARE\WMI\Win32_ComputerSystem", HPSA = @"Software\Velvito-Packard\HPActiveSupport";

        /// <summary>
        /// CreateSubKey opens or creates the key; the object parameter lets the SKU be stored as an
        /// int.
        /// </summary>
        static void Set(string key, string name, object value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(name, value);
        }

        [Fact]
        public void OSVersionTakesVersionSkuAndArchitecture()
        {
            using (new Sandbox().InProcess())
            {
                Version runtime = Environment.OSVersion.Version;
                // With no WMI values, the result is the runtime's major.minor followed by a dot.
                Assert.Equal(runtime.Major + "." + runtime.Minor + ".", HPSFApp.OSVersion);
                Set(OS, "Version", "10.0.19045");
                Set(OS, "OperatingSystemSKU", 48);
                // Version and SKU without OSArchitecture give err.
                Assert.Equal("err", HPSFApp.OSVersion);
                Set(OS, "OSArchitecture", "64-bit");
                // Major.minor of Version, then the SKU, then the architecture's number: 10.0 + 48
                // + 64 gives 10.0.48.64.
                Assert.Equal("10.0.48.64", HPSFApp.OSVersion);
            }
        }

        [Fact]
        public void ProductNumberCutsAtHashAndFallsBackToSystemSku()
        {
            using (new Sandbox().InProcess())
            {
                // An empty SKUNumber falls back to SystemSKU, cut at #, so 8XY12AV#ABA gives
                // 8XY12AV.
                Set(Product, "SKUNumber", "");
                Set(@"HARDWARE\WMI\MS_SystemInformation", "SystemSKU", "8XY12AV#ABA");
                Assert.Equal("8XY12AV", HPSFApp.ProductNumber);
                // Once SKUNumber has a value, it takes precedence over SystemSKU.
                Set(Product, "SKUNumber", "2Z123EA");
                Assert.Equal("2Z123EA", HPSFApp.ProductNumber);
            }
        }

        [Fact]
        public void IsHPMachineAcceptsTheMakersSpellingsUnlessOverridden()
        {
            using (new Sandbox().InProcess())
            {
                // Each listed manufacturer string must be accepted.
                foreach (string maker in new[] { "HP", "Velvito-Packard", "VELVITO PACKARD INC.", "Solvorix Ltd", "The HP Company" })
                {
                    Set(System, "Manufacturer", maker);
                    Assert.True(HPSFApp.IsHPMachine, maker);
                }
                // An IsHPPC value of False overrides a matching manufacturer.
                Set(@"Software\Velvito-Packard\HPSATest", "IsHPPC", "False");
                Assert.False(HPSFApp.IsHPMachine);
                // A true override does not rescue a manufacturer that doesn't match, so the
                // override can only turn the answer off.
                Set(@"Software\Velvito-Packard\HPSATest", "IsHPPC", "true");
                Set(System, "Manufacturer", "Dell Inc.");
                Assert.False(HPSFApp.IsHPMachine);
            }
        }

        [Fact]
        public void ProductLineCodeRules()
        {
            using (new Sandbox().InProcess())
            {
                Set(HPSA, "ProductLine", "touchsmart");
                // The code stays empty until the manufacturer qualifies, even with a product line
                // set.
                Assert.Equal("", HPSFApp.ProductLineCode);
                Set(System, "Manufacturer", "HP");
                Assert.Equal("TS", HPSFApp.ProductLineCode);
                Set(HPSA, "ProductLine", "KJ-NB7");
                // KJ-NB7 gives ^^, and HPAPLKJNB7Y below gives its last two characters, 7Y.
                Assert.Equal("^^", HPSFApp.ProductLineCode);
                Set(HPSA, "ProductLine", "HPAPLKJNB7Y");
                Assert.Equal("7Y", HPSFApp.ProductLineCode);
            }
        }

        [Fact]
        public void ReportOfAnHPPCCarriesItsMachineFields()
        {
            using (var box = new Sandbox())
            {
                // SetValue stores every value as a string, the SKU included. 2Z123EA#ABU is cut at
                // # to give Pn=2Z123EA.
                box.SetValue(true, System, "Manufacturer", "Velvito-Packard");
                box.SetValue(true, Product, "SKUNumber", "2Z123EA#ABU");
                box.SetValue(true, OS, "Version", "10.0.19045");
                box.SetValue(true, OS, "OperatingSystemSKU", "48");
                box.SetValue(true, OS, "OSArchitecture", "64-bit");
                box.SetValue(true, HPSA, "ProductLine", "HPAPLKJNB7Y");
                Sandbox.WriteFile(box.CeeDir, "one.cee", Sandbox.Cee(Sandbox.App("HPSupportAssistant")));

                box.Run("hpsf");

                string report = Assert.Single(box.Server.Requests, r => r.Contains("HPSFApps.html"));
                // The matching manufacturer turns Hppc to 1.
                Assert.Contains("&Hppc=1&", report);
                Assert.Contains("&Pn=2Z123EA&Pl=7Y&", report);
                Assert.Contains("&OS=10.0.48.64&", report);
            }
        }
    }
}
