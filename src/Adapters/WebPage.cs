/*
 * Keeps the page script alive in the game's web UI. KeepInstalled is called with the current time.
 * It first runs any pending countdown-bar call, then asks ScriptKeeper whether to wait, probe or
 * install. A probe runs a short expression whose answer goes back to the keeper through a stored
 * delegate. An install sends the embedded script, followed by the last countdown call. Every run
 * goes through Run, which finds the web view afresh and reports failures once.
 */
using System;
using System.IO;
using FullQueue.Core;
using GameCore.HotUpdate.ReduxUI;
using Vuplex.WebView;

namespace FullQueue.Adapters
{
    // The page script is run in the game's web UI. Whether it is still there is
    // checked with a short probe, and the script is sent again only when the
    // probe finds it missing.
    internal sealed class WebPage
    {
        internal static readonly string[] Methods = { nameof(KeepInstalled), nameof(Install), nameof(Run) };

        private const string ScriptResource = "FullQueue.page.js";
        private readonly Action<string> _log;
        private readonly ScriptKeeper _keeper;
        private readonly Il2CppSystem.Action<string> _onProbeReply;
        private string _script;
        private bool _hasReportedInstall;
        private bool _hasReportedRunFailure;

        public WebPage(Action<string> log, long nowMs)
        {
            _log = log;
            _keeper = new ScriptKeeper(nowMs);
            // The managed delegate is converted to an Il2Cpp delegate once and kept, so each probe
            // reuses it.
            _onProbeReply = (Il2CppSystem.Action<string>)new Action<string>(_keeper.TakeReply);
        }

        public void KeepInstalled(long nowMs)
        {
            if (CountdownBar.TakePending(out string call))
                Run(call);

            switch (_keeper.Tick(nowMs))
            {
                case ScriptStep.Wait: return;
                case ScriptStep.Probe:
                    // The expression answers 'slfq:on' when window.__slfullqueue is set and
                    // 'slfq:off' otherwise. ProbeSent is told only when the run went through.
                    if (Run(ScriptKeeper.ProbeScript, _onProbeReply))
                        _keeper.ProbeSent();
                    return;
                case ScriptStep.Install: Install(); return;
            }
        }

        private void Install()
        {
            string call = CountdownBar.LastCall;
            // The last countdown call follows the script, after a newline and semicolon, so a page
            // that lost the script also gets the bar's latest state.
            string script = call == null ? Script() : Script() + "\n;" + call;
            // Only the first successful send is logged.
            if (!Run(script) || _hasReportedInstall) return;
            _hasReportedInstall = true;
            _log("page script sent to the web UI");
        }

        // False when the web UI is not up yet; the next check sends the script
        // again, and a rejected script is reported once since it says why.
        private bool Run(string javaScript, Il2CppSystem.Action<string> onReply = null)
        {
            IWebView view = GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer()
                ?.canvasWebViewPrefab?.WebView;
            if (view == null) return false;
            try
            {
                view.ExecuteJavaScript(javaScript, onReply);
                return true;
            }
            catch (Exception ex)
            {
                if (!_hasReportedRunFailure)
                    _log("could not run script in the web UI (reported once): " + ex.Message);
                _hasReportedRunFailure = true;
                return false;
            }
        }

        /// <summary>
        /// Reads the embedded script on first use and keeps it. A missing resource throws instead
        /// of sending an empty script.
        /// </summary>
        private string Script()
        {
            if (_script != null) return _script;
            using (Stream stream = typeof(WebPage).Assembly.GetManifestResourceStream(ScriptResource)
                ?? throw new InvalidOperationException($"{ScriptResource} is not embedded"))
            using (StreamReader reader = new StreamReader(stream))
                return _script = reader.ReadToEnd();
        }
    }
}
