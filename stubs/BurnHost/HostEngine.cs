// Stand-in for Burn, the WiX bundle engine: holds the variables, logs to the console and answers
// Detect, Plan and Apply by calling the application back for each package of the data file, on the
// engine's own thread as Burn does. Nothing is installed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnHost
{
    public class HostEngine : MarshalByRefObject, IBootstrapperEngine
    {
        private const int NotFound = unchecked((int)0x80070490);
        private const int MoreData = unchecked((int)0x800700EA);
        private const int NotImplemented = unchecked((int)0x80004001);
        private const int UserExit = unchecked((int)0x80070642);

        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>
        {
            ["WixBundleVersion"] = new Version(27, 0, 0, 0),
            ["WixBundleOriginalSource"] = typeof(HostEngine).Assembly.Location
        };
        private readonly string[] _packages;
        private readonly List<string> _planned = new List<string>();
        private int? _exitCode;

        public HostEngine(string dataFile)
        {
            XNamespace ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";
            _packages = XDocument.Load(dataFile).Root.Elements(ns + "WixPackageProperties")
                .Select(p => (string)p.Attribute("Package")).ToArray();
        }

        public IBootstrapperApplication Application { get; set; }

        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Runs the work that the application asks for, in order, until it quits.
        /// </summary>
        public int Run()
        {
            while (_exitCode == null)
            {
                _work.Take()();
            }

            Application.OnShutdown();
            return _exitCode.Value;
        }

        public void Detect(IntPtr hwndParent) => _work.Add(() =>
        {
            // Reports every package Absent without looking at the machine, unlike Burn, which
            // reports each package's detected state.
            Application.OnDetectBegin(false, _packages.Length);
            foreach (var id in _packages)
            {
                Application.OnDetectPackageBegin(id);
                Application.OnDetectPackageComplete(id, 0, PackageState.Absent);
            }

            Application.OnDetectComplete(0);
        });

        public void Plan(LaunchAction action) => _work.Add(() =>
        {
            Log(LogLevel.Standard, "Plan " + action);
            _planned.Clear();
            Application.OnPlanBegin(_packages.Length);
            foreach (var id in _packages)
            {
                var state = action == LaunchAction.Uninstall ? RequestState.Absent
                    : action == LaunchAction.Layout ? RequestState.Cache : RequestState.Present;
                Application.OnPlanPackageBegin(id, ref state);
                Application.OnPlanPackageComplete(id, 0, PackageState.Absent, state,
                    state == RequestState.Present ? ActionState.Install : ActionState.None, ActionState.None);
                if (state != RequestState.None)
                {
                    _planned.Add(id);
                }
            }

            Application.OnPlanComplete(0);
        });

        /// <summary>
        /// A progress callback that answers Cancel ends the apply with the user-exit status.
        /// </summary>
        public void Apply(IntPtr hwndParent) => _work.Add(() =>
        {
            // Nothing is downloaded or installed. Each planned package gets the cache and execute
            // callbacks and succeeds unless the application cancels, whereas Burn does the real
            // work and can report failures.
            var status = 0;
            Application.OnApplyBegin();
            for (var i = 0; i < _planned.Count && status == 0; i++)
            {
                var id = _planned[i];
                var overall = 100 * (i + 1) / _planned.Count;
                Application.OnCacheAcquireBegin(id, id, CacheOperation.Download, id);
                status = Application.OnCacheAcquireProgress(id, id, 1, 1, overall) == Result.Cancel ? UserExit : 0;
                Application.OnCacheAcquireComplete(id, id, status, 0);
                if (status == 0)
                {
                    Application.OnExecutePackageBegin(id, true);
                    status = Application.OnExecuteProgress(id, 100, overall) == Result.Cancel ? UserExit : 0;
                    Application.OnExecutePackageComplete(id, status, ApplyRestart.None, 0);
                }
            }

            Application.OnApplyComplete(status, ApplyRestart.None);
        });

        /// <summary>
        /// Only logs the download source, where Burn records the update for the bundle.
        /// </summary>
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) =>
            Log(LogLevel.Standard, "Update set to " + wzDownloadSource);

        public void Quit(int dwExitCode) => _work.Add(() => _exitCode = dwExitCode);

        public void Log(LogLevel level, string wzMessage) => Console.WriteLine("[" + level + "] " + wzMessage);

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            var found = _variables.TryGetValue(wzVariable, out var value);
            pllValue = found ? Convert.ToInt64(value) : 0;
            return found ? 0 : NotFound;
        }

        /// <summary>
        /// Writes the value and its terminating null into the caller's buffer, or asks for a larger
        /// buffer as Burn does.
        /// </summary>
        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            if (!_variables.TryGetValue(wzVariable, out var value))
            {
                return NotFound;
            }

            var text = value + "\0";
            if (text.Length > pcchValue)
            {
                pcchValue = text.Length;
                return MoreData;
            }

            Marshal.Copy(text.ToCharArray(), 0, wzValue, text.Length);
            return 0;
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            var found = _variables.TryGetValue(wzVariable, out var value);
            var version = found ? (Version)value : new Version(0, 0, 0, 0);
            pqwValue = ((long)version.Major << 48) | ((long)version.Minor << 32) | ((long)version.Build << 16) | (long)version.Revision;
            return found ? 0 : NotFound;
        }

        public void SetVariableNumeric(string wzVariable, long llValue) => _variables[wzVariable] = llValue;

        public void SetVariableString(string wzVariable, IntPtr wzValue) => _variables[wzVariable] = Marshal.PtrToStringUni(wzValue);

        public void SetVariableVersion(string wzVariable, long qwValue) => _variables[wzVariable] =
            new Version((int)(qwValue >> 48 & 0xFFFF), (int)(qwValue >> 32 & 0xFFFF), (int)(qwValue >> 16 & 0xFFFF), (int)(qwValue & 0xFFFF));

        // Burn's other services are not used by the application.
        public void CloseSplashScreen()
        {
        }

        /// <summary>
        /// Returns the not-implemented status, unlike Burn, which starts its elevated process.
        /// </summary>
        public int Elevate(IntPtr hwndParent) => NotImplemented;
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) => NotImplemented;
        /// <summary>
        /// Unlike Burn, which expands variable references, this returns the not-implemented status
        /// and leaves the buffer untouched.
        /// </summary>
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) => NotImplemented;
        /// <summary>
        /// Throws, where Burn evaluates the condition against its variables.
        /// </summary>
        public void EvaluateCondition(string wzCondition, out bool pf) => throw new NotSupportedException();
        public void GetPackageCount(out int pcPackages) => pcPackages = _packages.Length;
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) => throw new NotSupportedException();
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) => throw new NotSupportedException();
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) => throw new NotSupportedException();
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) => throw new NotSupportedException();
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) => throw new NotSupportedException();
    }
}
