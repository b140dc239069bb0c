/*
 * Defines what every endpoint exposes (a type, an endpoint string and a handler delegate), and
 * holds static state that all endpoints share: an app reference and script utilities that Init
 * builds from a WebView2 control.
 */
using Microsoft.Web.WebView2.Wpf;
using System;

namespace Obvaro.Desktop.Companion.IPC
{
    public interface IEndPoint
    {
        static ScriptUtils? _scriptUtils = null;

        static void Init(WebView2 wv2)
        {
            _scriptUtils = new ScriptUtils(wv2);
        }

        static IApp App { get; set; } = null!;

        internal static ScriptUtils Utils
        {
            // Throws until Init has run, so Init must be called before any endpoint reads Utils.
            get => _scriptUtils ?? throw new InvalidOperationException("ScriptUtils not initialized. Call IEndPoint.Init() first.");
        }

        EndPointType Type { get; }
        string EndPoint { get; }

        Delegate Handler { get; }
        /// <summary>
        /// Defaults to false; an implementation can override it.
        /// </summary>
        public bool AllowAnonymous => false;
    }
}
