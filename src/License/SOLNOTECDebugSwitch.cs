/*
 * Decides whether debug output is on by combining four sources: the atStart argument, the alsoOn
 * callback, and two file flags built from "License" with either the assembly name or "debug". Any
 * one source being true turns debug on. handle recomputes the combined state under a lock whenever
 * a flag changes or the polled alsoOn result flips, and raises onChanged only on a real change.
 * Turning on starts Logger and routes its display output to the console, prefixed with the module.
 * The constructor only covers atStart; Start sets up the flags and the poll, and alsoOn must be
 * assigned before Start for it to be polled.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public class SOLNOTECDebugSwitch : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        public Func<bool> alsoOn;

        public SOLNOTECLogger Logger { get; private set; } = new SOLNOTECLogger();
        public bool isOn { get; private set; }
        public string driverVersion { get; private set; } = "v1.0.0";

        readonly object key = new object();

        Assembly assembly;
        string module;
        /// <summary>
        /// Set from atStart and never cleared, so debug started this way stays on through every
        /// handle call.
        /// </summary>
        bool justOn;

        SOLNOTECFileFlag driverFlag, debugFlag;
        SOLNOTECPolling poll;
        bool hasAlsoOn;
        bool disposed;

        
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            this.assembly = assembly;
            this.module = module;
            this.justOn = atStart;

            isOn = atStart;
            if (isOn) { start(); }
        }


        public void Dispose()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECDebugSwitch)} is disposing");

            // Set first so that callbacks still in flight return without doing any work.
            disposed = true;

            poll?.Dispose();
            driverFlag?.Dispose();
            debugFlag?.Dispose();

            Logger?.Stop();
        }

        public void Start()
        {
            // Read the driver version resource
            var driver = assembly.GetName().Name;
            driverVersion = SOLNOTECLicenseFiles.driverVersion(assembly);
            // An empty version resource falls back to the default.
            if(driverVersion == string.Empty) { driverVersion = "v1.0.0"; }

            onConsole?.Invoke($"Initializing file flag watcher for {driver}");
            if (justOn) CrestronConsole.PrintLine($"{module} {driverVersion} with debg on");


            // Watch for a .lic file for driver or "debug.lic"
            driverFlag = new SOLNOTECFileFlag("License", driver);
            debugFlag = new SOLNOTECFileFlag("License", "debug");
            foreach(var f in new SOLNOTECFileFlag[] { driverFlag, debugFlag })
            {
                // Both flags report through the private handle overloads: errors go to
                // onException, and changes trigger a full recompute.
                f.onException = this.handle;
                f.onChanged = this.handle;
                f.Start();
            }

            // Monitor other debug switch
            if (alsoOn == null) return;
            poll = new SOLNOTECPolling();
            poll.lowPriority = false;
            poll.onException = this.handlePollException;
            poll.onTimedout = this.checkAlsoOn;
            poll.Start(30);
            // Checked once right away so the result applies without waiting for the first poll
            // interval.
            checkAlsoOn();
        }

        void checkAlsoOn()
        {
            // Poll callbacks that arrive after Dispose are dropped.
            if (disposed) return;

            bool on = false;
            try
            {
                on = alsoOn?.Invoke() ?? false;
            }
            catch(Exception ex)
            {
                // A callback that throws counts as off.
                onException?.Invoke("SOLNOTECDebugSwitch:alsoOn", ex);
            }

            // Only a change in the callback result triggers handle.
            if (on == hasAlsoOn) return;
            hasAlsoOn = on;
            handle();
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        void handle()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECDebugSwitch)}:handle()");
            if (disposed) return;

            bool on;
            // The lock keeps the read of all sources and the update of isOn together when
            // callbacks arrive from both the flags and the poller. onChanged is raised after the
            // lock is released.
            lock (key)
            {
                on = (justOn || hasAlsoOn || (driverFlag?.isSet ?? false) || (debugFlag?.isSet ?? false));
                if (on == isOn) return;

                CrestronConsole.PrintLine($"{module} {driverVersion} turning debug {(on ? "on" : "off")}");
                isOn = on;
                // Only turning on touches Logger. Turning off changes isOn and notifies, while
                // Logger keeps running until Dispose.
                if (on) start();
            }

            // Notify change
            onChanged?.Invoke(on);
        }

        void start()
        {
            Logger.Start();
            // A display handler already set by the caller is kept.
            if (Logger.displayMessage == null)
            {
                Logger.displayMessage = this.print;
            }
        }


        #region Events handler

        void handle(string message, Exception ex)
        {
            onException?.Invoke(message, ex);
        }

        void handle(bool found)
        {
            handle();
        }

        void handlePollException(string name, Exception ex)
        {
            onException?.Invoke(name, ex);
        }

        void print(string screen)
        {
            CrestronConsole.PrintLine($"{module} {screen}");
        }

        #endregion
    }
}
