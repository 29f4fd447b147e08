/*
 * Runs SOLNOTECDebugSwitch through its flag file. The switch named "Tests" is expected to follow
 * License/SOLNOTEC.Tests.lic, turning on when the file appears and off when it goes, and Log
 * writes the switch name and the text to Console.Out. A true third argument keeps a switch on
 * without any file, and alsoOn supplies another way to turn it on. driverVersion reads an
 * assembly's version text and gives an empty string for an assembly that has none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class DebugSwitchTests
    {
        [Fact]
        public void FlagFileTurnsDebugOnAndOff()
        {
            var flag = Path.Combine("License", "SOLNOTEC.Tests.lic");
            Directory.CreateDirectory("License");
            // Deleting first keeps a file left by an earlier failed run from starting the switch
            // on.
            File.Delete(flag);
            var output = new StringWriter();
            var console = Console.Out;
            // Log's output is waited for rather than read at once, so it may be written while the
            // test reads; the synchronized writer allows both.
            Console.SetOut(TextWriter.Synchronized(output));
            var changes = new List<bool>();
            using var plain = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "Tests", false);
            using var always = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "Always", true);
            try
            {
                // The list is locked because changes are raised from the switch's checks while the
                // test reads the list.
                plain.onChanged = on => { lock (changes) changes.Add(on); };
                plain.Start();
                always.Start();
                Assert.False(plain.isOn);

                File.WriteAllText(flag, string.Empty);
                // The switch sees the file only on a later check, so the test waits instead of
                // asserting.
                Network.waitFor(() => plain.isOn);
                plain.Log("hello");
                Network.waitFor(() => output.ToString().Contains("Tests hello"));

                File.Delete(flag);
                Network.waitFor(() => !plain.isOn);
                // Exactly one true and then one false: the Start with no file raised nothing.
                lock (changes) Assert.Equal(new[] { true, false }, changes);
                // always stays on even though its own flag file never exists.
                Assert.True(always.isOn);
            }
            finally
            {
                // Restores the console and removes the flag even when an assertion fails, so other
                // tests see neither.
                Console.SetOut(console);
                File.Delete(flag);
            }
        }

        [Fact]
        public void AlsoOnTurnsDebugOn()
        {
            using var debug = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "Tests", false);
            var changed = false;
            debug.onChanged = on => changed = on;
            debug.alsoOn = () => true;
            debug.Start();
            // Start turns the switch on at once and has already raised onChanged, which is why
            // onChanged is set before Start.
            Assert.True(debug.isOn);
            Assert.True(changed);
        }

        [Fact]
        public void DriverVersionComesFromTheAssembly()
        {
            Assert.Equal("v1.0.0", SOLNOTECLicenseFiles.driverVersion(typeof(SOLNOTECTekmar).Assembly));
            var bare = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Bare"), AssemblyBuilderAccess.Run);
            // A dynamic assembly defined with only a name yields an empty string rather than an
            // exception.
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.driverVersion(bare));
        }
    }
}
