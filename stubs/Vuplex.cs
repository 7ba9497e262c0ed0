/*
 * Stand-in for the Vuplex web view, a browser that is not rebuilt here: it runs no JavaScript. It
 * keeps each script it is given with its callback, in order, so the host's part can read what the
 * page was sent and answer as the page would, and it hands the page's messages to the game's screen
 * through MessageEmitted.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Vuplex.WebView
{
    public interface IWebView
    {
        void ExecuteJavaScript(string javaScript, Il2CppSystem.Action<string> callback);
    }

    public sealed class CanvasWebViewPrefab
    {
        public IWebView WebView { get; set; }
    }
}

namespace Vuplex.WebView.Internal
{
    public class BaseWebView : IWebView
    {
        /// <summary>What the game's screen hears from the page.</summary>
        public event System.Action<string> MessageEmitted;

        public List<(string Script, Il2CppSystem.Action<string> Callback)> Scripts { get; } = new();

        public void ExecuteJavaScript(string javaScript, Il2CppSystem.Action<string> callback) =>
            Scripts.Add((javaScript, callback));

        /// <summary>Where a message that the page posted arrives.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleMessageEmitted(string serializedMessage) => MessageEmitted?.Invoke(serializedMessage);
    }
}
